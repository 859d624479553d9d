/* Stand-in for IntcWoVRegistryDll.dll, which reads the service's registry values, not on this
   machine: each value is read from the settings file (settings.h), 0 when it is absent. */
#include <uchar.h>
#include "settings.h"

int queryRegistryDWORD(const char16_t *lpValueName)
{
    char name[128];
    size_t i;
    for (i = 0; lpValueName[i] != 0 && i < sizeof name - 1; i++)
    {
        name[i] = (char)lpValueName[i];
    }
    name[i] = 0;
    return stub_setting(name);
}
