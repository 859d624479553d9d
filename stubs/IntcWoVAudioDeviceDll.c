/* Stand-in for IntcWoVAudioDeviceDll.dll, the audio device, which is not on this machine: the
   default microphone is MicJack in the settings file (settings.h), and the notification client
   is held in memory. */
#include "settings.h"

struct NotificationClient
{
    int registered;
};

int getMicJack(void)
{
    return stub_setting("MicJack");
}

void *NotificationCreate(void)
{
    stub_print("NotificationCreate", "notification client created");
    return calloc(1, sizeof(struct NotificationClient));
}

int NotificationRegistration(struct NotificationClient *client)
{
    client->registered = 1;
    stub_print("NotificationRegistration", "notification client registered");
    return 0;
}

int NotificationUnregistration(struct NotificationClient *client)
{
    client->registered = 0;
    stub_print("NotificationUnregistration", "notification client unregistered");
    return 0;
}

void NotificationDelete(struct NotificationClient *client)
{
    free(client);
    stub_print("NotificationDelete", "notification client deleted");
}
