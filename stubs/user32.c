/*
 * Stand-in for Windows' user32.dll, for running under Mono off Windows. It holds only the
 * device-notification call that DeviceMonitor makes; the csproj builds it into libuser32.dll.so
 * beside the exe, where Mono looks first. Linux sends no WM_DEVICECHANGE, so the handle it
 * returns is never used: it is only not null, as a successful registration is.
 */
void *RegisterDeviceNotificationW(void *recipient, void *notificationFilter, unsigned int flags)
{
    (void)notificationFilter;
    (void)flags;
    return recipient != 0 ? recipient : (void *)1;
}
