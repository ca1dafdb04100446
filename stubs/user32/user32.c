/* Stands in for the Windows user32.dll functions the code calls: there is no window manager here,
   so raising, showing or finding a window succeeds without doing anything. */
#include <stdint.h>

int SetForegroundWindow(intptr_t hwnd) { return hwnd != 0; }
int ShowWindow(intptr_t hwnd, int nCmdShow) { return 0; }
intptr_t GetActiveWindow(void) { return 0; }
