/* Stand-in for Windows' user32 (the calls of WindowForeground), built as libuser32.so, where Mono
   looks for "user32.dll": SetForegroundWindow records the window handle, GetForegroundWindow
   returns the last one recorded, keybd_event does nothing. */
#include <stdint.h>

static intptr_t foreground = 0;

int SetForegroundWindow(intptr_t hwnd)
{
    foreground = hwnd;
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, int extraInfo)
{
}
