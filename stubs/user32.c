/*
 * Stands in for Windows' user32.dll under Mono, built into libuser32.so beside setup.exe. It does
 * no window work: each call writes one line to stderr naming itself and its arguments, and
 * reports success.
 */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void)
{
    fprintf(stderr, "user32: ReleaseCapture()\n");
    return 1;
}

intptr_t SendMessage(intptr_t hWnd, int msg, int wParam, int lParam)
{
    fprintf(stderr, "user32: SendMessage(0x%lx, 0x%X, %d, %d)\n", (long)hWnd, msg, wParam, lParam);
    return 0;
}

int SetProcessDpiAwarenessContext(intptr_t value)
{
    fprintf(stderr, "user32: SetProcessDpiAwarenessContext(%ld)\n", (long)value);
    return 1;
}

int SetProcessDPIAware(void)
{
    fprintf(stderr, "user32: SetProcessDPIAware()\n");
    return 1;
}
