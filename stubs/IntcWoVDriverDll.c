/* Stand-in for IntcWoVDriverDll.dll, the wake listener's driver, which is not on this machine:
   LPAL, HPAL and the key-phrase callback are held in memory, LPAL support is LPALAvailabilityCheck
   in the settings file (settings.h), and the speech application is looked for in /proc. */
#define _GNU_SOURCE
#include <dirent.h>
#include <spawn.h>
#include <sys/wait.h>
#include <unistd.h>
#include "settings.h"

static int lpalOn;
static int hpalOn;
static int callbackRegistered;

/* path without the quotes around it */
static void unquote(const char *path, char *out, size_t size)
{
    size_t length;
    snprintf(out, size, "%s", path + (path[0] == '"'));
    length = strlen(out);
    if (length > 0 && out[length - 1] == '"')
    {
        out[length - 1] = 0;
    }
}

/* the program's name in path: directory, quotes and ".exe" left off */
static void program_name(const char *path, char *name, size_t size)
{
    char program[1024];
    const char *start = program;
    const char *p;
    size_t length;
    unquote(path, program, sizeof program);
    for (p = program; *p; p++)
    {
        if (*p == '/' || *p == '\\')
        {
            start = p + 1;
        }
    }
    snprintf(name, size, "%s", start);
    length = strlen(name);
    if (length > 4 && strcmp(name + length - 4, ".exe") == 0)
    {
        name[length - 4] = 0;
    }
}

int UpdateDriver(void)
{
    stub_print("UpdateDriver", "driver updated");
    return 0;
}

int LPALEnable(void)
{
    lpalOn = 1;
    stub_print("LPALEnable", "LPAL on");
    return 0;
}

int LPALDisable(void)
{
    lpalOn = 0;
    stub_print("LPALDisable", "LPAL off");
    return 0;
}

int LPALAvailabilityCheck(void)
{
    return stub_setting("LPALAvailabilityCheck");
}

int LPALEnablementCheck(void)
{
    return lpalOn;
}

int CallbackRegistration(void)
{
    callbackRegistered = 1;
    stub_print("CallbackRegistration", "callback registered");
    return 0;
}

int CallbackUnregistration(void)
{
    callbackRegistered = 0;
    stub_print("CallbackUnregistration", "callback unregistered");
    return 0;
}

void HPALEnable(int ConnectedStandbyNotificationRegistered)
{
    hpalOn = 1;
    stub_print("HPALEnable", "HPAL on");
}

void HPALDisable(void)
{
    hpalOn = 0;
    stub_print("HPALDisable", "HPAL off");
}

void HPALTerminate(void)
{
    hpalOn = 0;
    stub_print("HPALTerminate", "HPAL off");
}

int IsSpeechMasterApplicationRunning(const char *sApplicationPath)
{
    char wanted[256];
    char command[1024];
    char program[256];
    char file[300];
    int running = 0;
    struct dirent *entry;
    DIR *proc = opendir("/proc");
    program_name(sApplicationPath, wanted, sizeof wanted);
    while (!running && proc != NULL && (entry = readdir(proc)) != NULL)
    {
        FILE *cmdline;
        snprintf(file, sizeof file, "/proc/%s/cmdline", entry->d_name);
        if (entry->d_name[0] < '0' || entry->d_name[0] > '9' || (cmdline = fopen(file, "r")) == NULL)
        {
            continue;
        }
        if (fgets(command, sizeof command, cmdline) != NULL)
        {
            program_name(command, program, sizeof program);
            running = strcmp(program, wanted) == 0;
        }
        fclose(cmdline);
    }
    if (proc != NULL)
    {
        closedir(proc);
    }
    return running;
}

/* Starts the program detached, in a session of its own, and says whether it started. */
int LaunchConsoleApp(const char *sApplicationPath, int HPAL)
{
    char program[1024];
    int status = 1;
    pid_t child;
    unquote(sApplicationPath, program, sizeof program);
    child = fork();
    if (child == 0)
    {
        char *argv[] = { program, NULL };
        pid_t application;
        setsid();
        _exit(posix_spawn(&application, program, NULL, NULL, argv, environ) == 0 ? 0 : 1);
    }
    if (child > 0)
    {
        waitpid(child, &status, 0);
    }
    stub_print("LaunchConsoleApp", status == 0 ? "application started" : "application not started");
    return status == 0;
}
