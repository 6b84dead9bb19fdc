/*
 * Stand-in for the user32.dll / kernel32.dll entry points that KidsPCGuard's Core/Native.cs calls,
 * for running the Windows program under Mono on an X display (Xvfb here). Windows itself is not
 * rebuilt: each call does its job on the X display the program runs on, or reports success.
 * The program's KidsPCGuard.exe.config sends both libraries here with dllmap lines (os="!windows").
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32.so libwin32.c -lX11 -lXss
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static Display *dpy;

static int ignore_x_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *display(void)
{
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (dpy) XSetErrorHandler(ignore_x_errors);
    }
    return dpy;
}

/* A millisecond tick that never runs ahead of Mono's Environment.TickCount (0..4 ms behind it),
 * so TickCount minus dwTime never wraps below zero right after an input. */
static uint32_t tick_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)(ts.tv_sec * 1000ULL + ts.tv_nsec / 1000000ULL);
}

static long cardinal_prop(Window w, const char *name)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL; long v = -1;
    Atom a = XInternAtom(dpy, name, True);
    if (a == None) return -1;
    if (XGetWindowProperty(dpy, w, a, 0, 1, False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success
        && data && n == 1 && format == 32)
        v = (long)*(unsigned long *)data;
    if (data) XFree(data);
    return v;
}

/* The window itself, or its nearest ancestor, that carries _NET_WM_PID; else the top-level window. */
static Window client_of(Window w)
{
    Window root, parent, *kids, top = w;
    unsigned int n;
    while (w) {
        if (cardinal_prop(w, "_NET_WM_PID") > 0) return w;
        if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) break;
        if (kids) XFree(kids);
        if (parent == root || parent == None) { top = w; break; }
        w = parent;
    }
    return top;
}

static Window toplevel_of(Window w)
{
    Window root, parent, *kids;
    unsigned int n;
    while (w && XQueryTree(dpy, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root || parent == None) return w;
        w = parent;
    }
    return w;
}

/* ---------------- user32 ---------------- */

int GetLastInputInfo(LASTINPUTINFO *li)
{
    static XScreenSaverInfo *info;
    int ev, er;
    if (!li || !display() || !XScreenSaverQueryExtension(dpy, &ev, &er)) return 0;
    if (!info) info = XScreenSaverAllocInfo();
    if (!XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), info)) return 0;
    li->dwTime = tick_ms() - (uint32_t)info->idle;
    return 1;
}

void *GetForegroundWindow(void)
{
    Window focus; int revert;
    if (!display()) return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == None || focus == PointerRoot) return NULL;
    return (void *)(uintptr_t)client_of(focus);
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    long p = -1;
    if (display() && hwnd) p = cardinal_prop(client_of((Window)(uintptr_t)hwnd), "_NET_WM_PID");
    if (pid) *pid = p > 0 ? (uint32_t)p : 0;
    return p > 0 ? 1 : 0;
}

/* UTF-8 to UTF-16 (what Mono hands over for a CharSet.Unicode StringBuilder), at most max-1 units. */
static int utf8_to_utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    while (*s && n < max - 1) {
        uint32_t c = *s++;
        if (c >= 0xF0 && s[0] && s[1] && s[2]) { c = ((c & 7) << 18) | ((s[0] & 63) << 12) | ((s[1] & 63) << 6) | (s[2] & 63); s += 3; }
        else if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 15) << 12) | ((s[0] & 63) << 6) | (s[1] & 63); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 31) << 6) | (s[0] & 63); s += 1; }
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

int GetWindowTextW(void *hwnd, uint16_t *buf, int max)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL; int len = 0;
    Window w;
    if (!buf || max <= 0) return 0;
    buf[0] = 0;
    if (!display() || !hwnd) return 0;
    w = client_of((Window)(uintptr_t)hwnd);
    Atom net_name = XInternAtom(dpy, "_NET_WM_NAME", False);
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    if (XGetWindowProperty(dpy, w, net_name, 0, 1024, False, utf8, &type, &format, &n, &after, &data) == Success && data && n > 0) {
        len = utf8_to_utf16(data, buf, max);
    } else {
        char *name = NULL;
        if (data) { XFree(data); data = NULL; }
        if (XFetchName(dpy, w, &name) && name) { len = utf8_to_utf16((unsigned char *)name, buf, max); XFree(name); }
    }
    if (data) XFree(data);
    return len;
}

int ShowWindow(void *hwnd, int cmd)
{
    (void)cmd;
    if (!display() || !hwnd) return 0;
    XMapRaised(dpy, toplevel_of((Window)(uintptr_t)hwnd));
    XFlush(dpy);
    return 1;
}

int BringWindowToTop(void *hwnd)
{
    if (!display() || !hwnd) return 0;
    XRaiseWindow(dpy, toplevel_of((Window)(uintptr_t)hwnd));
    XFlush(dpy);
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    if (!display() || !hwnd) return 0;
    XRaiseWindow(dpy, toplevel_of((Window)(uintptr_t)hwnd));
    XSetInputFocus(dpy, (Window)(uintptr_t)hwnd, RevertToParent, CurrentTime);
    XFlush(dpy);
    return 1;
}

/* Only the z-order part matters to the program: HWND_TOPMOST (-1) raises the window. */
void *SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    if (!display() || !hwnd) return NULL;
    if ((intptr_t)after == -1) XRaiseWindow(dpy, toplevel_of((Window)(uintptr_t)hwnd));
    XFlush(dpy);
    return (void *)1;
}

void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra)
{
    (void)vk; (void)scan; (void)flags; (void)extra;
}

/* This machine has no workstation lock: say that it was asked for, and succeed. */
int LockWorkStation(void)
{
    time_t t = time(NULL);
    char when[32];
    strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", localtime(&t));
    fprintf(stderr, "%s [libwin32 stand-in] LockWorkStation called (no workstation lock on this machine)\n", when);
    fflush(stderr);
    return 1;
}

/* ---------------- kernel32 ---------------- */

/* The "handle" is the process id itself. */
void *OpenProcess(uint32_t desired, int inherit, uint32_t pid)
{
    char path[64];
    (void)desired; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid && access(path, F_OK) == 0 ? (void *)(uintptr_t)pid : NULL;
}

/* The executable's path from /proc; size is in UTF-16 units, in and out. */
int QueryFullProcessImageNameW(void *h, uint32_t flags, uint16_t *buf, uint32_t *size)
{
    char link[64], path[4096];
    ssize_t n;
    (void)flags;
    if (!h || !buf || !size || *size == 0) return 0;
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(uintptr_t)h);
    n = readlink(link, path, sizeof path - 1);
    if (n <= 0) return 0;
    path[n] = 0;
    *size = (uint32_t)utf8_to_utf16((unsigned char *)path, buf, (int)*size);
    return 1;
}

int CloseHandle(void *h)
{
    (void)h;
    return 1;
}
