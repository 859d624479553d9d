/* Shared by the device stand-ins: the inputs that a user or a test changes while the service
   runs, read at each call from the file that STUB_SETTINGS names, one Name=number a line. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The value of name in the settings file, 0 when it is absent. */
static int stub_setting(const char *name)
{
    char line[256];
    int value = 0;
    size_t length = strlen(name);
    const char *path = getenv("STUB_SETTINGS");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (file == NULL)
    {
        return 0;
    }
    while (fgets(line, sizeof line, file))
    {
        if (strncmp(line, name, length) == 0 && line[length] == '=')
        {
            value = atoi(line + length + 1);
        }
    }
    fclose(file);
    return value;
}

/* Writes one line to standard output at once. */
static void stub_print(const char *call, const char *state)
{
    printf("%s: %s\n", call, state);
    fflush(stdout);
}
