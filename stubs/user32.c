/* Stand-in for user32's EnableWindow, built as libuser32.so: the calling program's main window
 * exists only on Windows, so the call is printed to stderr and reported as done. */
#include <stdint.h>
#include <stdio.h>

int EnableWindow(intptr_t hwnd, int enable)
{
    fprintf(stderr, "EnableWindow(%ld, %d)\n", (long)hwnd, enable);
    fflush(stderr);
    return 1;
}
