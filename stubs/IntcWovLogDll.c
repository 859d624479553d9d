/* Stand-in for IntcWovLogDll.dll, the service's log, which is not on this machine:
   each line goes to standard output at once. */
#include <stdio.h>

void Log(const char *line)
{
    puts(line);
    fflush(stdout);
}
