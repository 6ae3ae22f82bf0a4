/*
 * Stand-in for the pinpad vendor's PclUtilities.dll on machines that have neither it nor a
 * pinpad: one USB pinpad, not active until activateUSBDevice is called with its port. Only the
 * functions that src/ calls.
 */
#include <stdio.h>
#include <string.h>

#define PORT "COM9"
#define NAME "Pinpad USB (stand-in)"

struct usb_companion_info {
    char szPort[7];
    int fActivated;
    char szName[248];
};

static int active = 0;

int getUSBDevices(struct usb_companion_info *companions, int *size, int *entries)
{
    *entries = 1;
    if (companions == NULL || *size < (int)sizeof *companions) {
        *size = sizeof *companions;
        return 2;
    }
    snprintf(companions->szPort, sizeof companions->szPort, "%s", PORT);
    companions->fActivated = active;
    snprintf(companions->szName, sizeof companions->szName, "%s", NAME);
    return 1;
}

int activateUSBDevice(const char *port)
{
    if (strcmp(port, PORT) != 0)
        return 0;
    active = 1;
    return 1;
}

int getActivatedDevice(char *name, int size, int *type)
{
    (void)type;
    if (!active)
        return 0;
    snprintf(name, size, "%s", PORT);
    return 1;
}
