/*
 * Stand-in for the Windows system DLLs the program P/Invokes (kernel32.dll, user32.dll,
 * cfgmgr32.dll). Built by gcc into libfenlariowin.so; the program's .exe.config maps the three
 * DLL names to it with Mono dllmaps. Each export answers as Windows does when nothing goes
 * wrong: a console to attach to, the idle timer reset, no driver installs pending, handles
 * that are not null, menu calls that succeed, and device notifications kept for their windows.
 */
#include <stddef.h>
#include <stdint.h>

/* kernel32: attaching to the parent's console always succeeds (non-zero BOOL). */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

/* kernel32: returns the flags of the previous call (0 before the first), as Windows does. */
unsigned int SetThreadExecutionState(unsigned int flags)
{
    static unsigned int previous = 0;
    unsigned int result = previous;
    previous = flags;
    return result;
}

/* cfgmgr32: WAIT_OBJECT_0, no device installs pending. */
int CMP_WaitNoPendingInstallEvents(int timeout)
{
    (void)timeout;
    return 0;
}

/* user32: remembers the windows registered for device notifications, as Windows does, so that
 * the simulated bus (stubs/SimulatedUsb.cs) can send them WM_DEVICECHANGE. The handle returned
 * is the registration's slot; unregistering frees it. */
#define MAX_REGISTRATIONS 64
static void *registrations[MAX_REGISTRATIONS];

void *RegisterDeviceNotification(void *recipient, void *filter, unsigned int flags)
{
    (void)filter; (void)flags;
    for (int i = 0; i < MAX_REGISTRATIONS; i++)
    {
        if (__sync_bool_compare_and_swap(&registrations[i], NULL, recipient))
        {
            return &registrations[i];
        }
    }
    return NULL;
}

int UnregisterDeviceNotification(void *handle)
{
    void **slot = handle;
    if (slot < registrations || slot >= registrations + MAX_REGISTRATIONS || *slot == NULL)
    {
        return 0;
    }
    *slot = NULL;
    return 1;
}

/* Not a Windows export: copies the registered windows into windows (at most max) and returns
 * how many there are, for the simulated bus. */
int GetDeviceNotificationWindows(void **windows, int max)
{
    int count = 0;
    for (int i = 0; i < MAX_REGISTRATIONS && count < max; i++)
    {
        void *window = registrations[i];
        if (window != NULL)
        {
            windows[count++] = window;
        }
    }
    return count;
}

/* user32: one system menu handle per window handle is not needed here; any non-null handle
 * serves, since the menu calls below only report success. */
void *GetSystemMenu(void *hwnd, int revert)
{
    static int menu;
    (void)hwnd;
    return revert ? NULL : (void *)&menu;
}

int AppendMenuW(void *menu, unsigned int flags, uintptr_t id, const void *text)
{
    (void)flags; (void)id; (void)text;
    return menu != NULL;
}

int AppendMenu(void *menu, unsigned int flags, uintptr_t id, const void *text)
{
    return AppendMenuW(menu, flags, id, text);
}

int ModifyMenuW(void *menu, unsigned int position, unsigned int flags, uintptr_t id, const void *text)
{
    (void)position; (void)flags; (void)id; (void)text;
    return menu != NULL;
}

int ModifyMenu(void *menu, unsigned int position, unsigned int flags, uintptr_t id, const void *text)
{
    return ModifyMenuW(menu, position, flags, id, text);
}
