/* Stand-in for user32.dll's window calls, which Mono on Linux lacks: frmKeyboard calls them to
   drag its borderless window. Built with gcc into libuser32.so beside the exe; both do nothing,
   so a click on the keyboard's background no longer throws, and the window is not dragged. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t hWnd, unsigned int Msg, int wParam, int lParam)
{
    return 0;
}
