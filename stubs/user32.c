/* Stand-in for Windows' user32.dll under Mono: only GetLastInputInfo, which the program calls to
   know how long the user has been away. Answered from the X server's idle time (XScreenSaver
   extension). Built to libuser32.so by stubs/preparar. */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

/* dwTime is the tick count (ms) of the last input, on the clock that Mono's Environment.TickCount
   reads: CLOCK_MONOTONIC_COARSE. The program subtracts it from that tick count as unsigned numbers;
   CLOCK_MONOTONIC can stand a few ms ahead of it, and the difference would wrap to ~49 days. */
int GetLastInputInfo(LASTINPUTINFO *lii)
{
    static Display *pantalla;
    struct timespec t;
    XScreenSaverInfo *info;
    if (!pantalla && !(pantalla = XOpenDisplay(NULL))) return 0;
    info = XScreenSaverAllocInfo();
    if (!info) return 0;
    if (!XScreenSaverQueryInfo(pantalla, DefaultRootWindow(pantalla), info)) { XFree(info); return 0; }
    clock_gettime(CLOCK_MONOTONIC_COARSE, &t);
    lii->dwTime = (uint32_t)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000 - info->idle);
    XFree(info);
    return 1;
}
