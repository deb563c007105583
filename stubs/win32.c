/* Stand-in for Windows itself: the user32, kernel32 and gdi32 functions that the overlay calls on
 * a live run, done for Mono on Linux with an X server (Xvfb) as the screen. It is no part of the
 * product; TriggerPulseOverlay.exe.config maps those DLL names here for runs on this machine.
 * A window handle is an X window id; the foreground window is the top-level window that has the
 * input focus; there is one monitor, whose DPI is the X screen's resolution. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { uint8_t op, flags, constant_alpha, format; } BLEND;
typedef struct { void *bitmap; } DC; /* a memory DC holds the one object selected into it */
typedef struct { Window window; XImage *picture; } LAYER; /* what a layered window shows */
enum { NOSIZE = 0x1, NOMOVE = 0x2, NOZORDER = 0x4, SHOWWINDOW = 0x40, HIDEWINDOW = 0x80 };

/* libgdiplus: Mono's Bitmap.GetHbitmap hands over one of its images as the HBITMAP. */
typedef struct { int x, y, width, height; } GpRect;
int GdipGetImageWidth(void *image, unsigned *width);
int GdipGetImageHeight(void *image, unsigned *height);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned flags, int format, void *data);
int GdipBitmapUnlockBits(void *bitmap, void *data);
int GdipDisposeImage(void *image);

static Display *display;
static GC gc;
static LAYER layers[8];
static int (*previous)(Display *, XErrorEvent *);

/* Errors on this connection come from windows that have gone: they are ignored, not fatal. */
static int ignore(Display *d, XErrorEvent *e) { return d == display || !previous ? 0 : previous(d, e); }
static Display *X(void) {
    if (!display) {
        display = XOpenDisplay(NULL);
        previous = XSetErrorHandler(ignore);
        XGCValues values = { .subwindow_mode = IncludeInferiors };
        gc = XCreateGC(display, DefaultRootWindow(display), GCSubwindowMode, &values);
    }
    return display;
}
static Window top(Window w) {
    Window root, parent, *children; unsigned n;
    while (w && XQueryTree(X(), w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}
static Window handle(void *h) { return top((Window)(uintptr_t)h); }
static LAYER *layer(Window w, int create) {
    for (int i = 0; i < 8; i++) if (layers[i].window == w) return &layers[i];
    for (int i = 0; create && i < 8; i++) if (!layers[i].window) { layers[i].window = w; return &layers[i]; }
    return NULL;
}
static void paint(Window w) {
    LAYER *l = layer(w, 0);
    if (l && l->picture) XPutImage(X(), w, gc, l->picture, 0, 0, 0, 0, l->picture->width, l->picture->height);
}
static int wide(const char *s, WCHAR *out, int max) { /* UTF-8 to UTF-16, for the BMP */
    const unsigned char *p = (const unsigned char *)s; int n = 0;
    while (*p && n < max - 1) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) c = (c & 31) << 6 | (*p++ & 63);
        out[n++] = (WCHAR)c;
    }
    if (max > 0) out[n] = 0;
    return n;
}

/* user32 */
void *GetForegroundWindow(void) { Window focus; int revert; XGetInputFocus(X(), &focus, &revert); return (void *)(uintptr_t)top(focus); }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) {
    XResClientIdSpec spec = { (XID)(uintptr_t)h, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *ids = NULL; long n = 0;
    *pid = 0;
    if (h && XResQueryClientIds(X(), 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n; i++) if (XResGetClientPid(&ids[i]) > 0) *pid = (uint32_t)XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    return *pid;
}
int GetClassNameW(void *h, WCHAR *name, int max) {
    XClassHint hint = { 0 }; int n = 0;
    if (XGetClassHint(X(), (Window)(uintptr_t)h, &hint)) { n = wide(hint.res_class ? hint.res_class : "", name, max); XFree(hint.res_name); XFree(hint.res_class); }
    else if (max > 0) name[0] = 0;
    return n;
}
int GetClientRect(void *h, RECT *rect) {
    XWindowAttributes a;
    if (!XGetWindowAttributes(X(), (Window)(uintptr_t)h, &a)) return 0;
    *rect = (RECT){ 0, 0, a.width, a.height };
    return 1;
}
int ClientToScreen(void *h, POINT *point) {
    Window child; int x, y;
    if (!XTranslateCoordinates(X(), (Window)(uintptr_t)h, DefaultRootWindow(X()), point->x, point->y, &x, &y, &child)) return 0;
    point->x = x; point->y = y;
    return 1;
}
int IsWindowVisible(void *h) { XWindowAttributes a; Window w = handle(h); return w && XGetWindowAttributes(X(), w, &a) && a.map_state == IsViewable; }
int IsIconic(void *h) {
    Atom state = XInternAtom(X(), "WM_STATE", False), type; int format; unsigned long n, left; unsigned char *data = NULL; int iconic = 0;
    if (XGetWindowProperty(X(), handle(h), state, 0, 2, False, state, &type, &format, &n, &left, &data) == Success && data) {
        iconic = n > 0 && ((long *)data)[0] == IconicState;
        XFree(data);
    }
    return iconic;
}
void *MonitorFromPoint(POINT point, uint32_t flags) { return (void *)1; }
uint32_t GetDpiForWindow(void *h) { Screen *s = DefaultScreenOfDisplay(X()); return (uint32_t)(WidthOfScreen(s) * 25.4 / WidthMMOfScreen(s) + 0.5); }
int SetProcessDpiAwarenessContext(void *context) { return 1; }
/* Moves, raises, shows or hides the top-level window, and draws a layered window's picture again
 * whenever it is positioned: X keeps no picture of its own for it. */
int SetWindowPos(void *h, void *after, int x, int y, int width, int height, uint32_t flags) {
    Window w = handle(h);
    if (!w) return 0;
    if (!(flags & NOMOVE) && !(flags & NOSIZE)) XMoveResizeWindow(X(), w, x, y, width, height);
    else if (!(flags & NOMOVE)) XMoveWindow(X(), w, x, y);
    else if (!(flags & NOSIZE)) XResizeWindow(X(), w, width, height);
    if (!(flags & NOZORDER)) XRaiseWindow(X(), w);
    if (flags & HIDEWINDOW) XUnmapWindow(X(), w);
    else {
        if (flags & SHOWWINDOW) XMapWindow(X(), w);
        paint(w);
    }
    XFlush(X());
    return 1;
}
void *GetDC(void *h) { return (void *)1; }
int ReleaseDC(void *h, void *dc) { return 1; }
/* Keeps the source DC's picture for the window, with the constant alpha applied over black,
 * places the window at the given point and size, and draws it. */
int UpdateLayeredWindow(void *h, void *screen, POINT *at, SIZE *size, DC *source, POINT *from, uint32_t key, BLEND *blend, uint32_t flags) {
    Window w = handle(h); unsigned width, height; GpRect all = { 0 };
    struct { unsigned width, height; int stride, format; unsigned char *scan0; char rest[256]; } bits;
    LAYER *l;
    if (!w || !source || !source->bitmap || !(l = layer(w, 1))) return 0;
    GdipGetImageWidth(source->bitmap, &width); GdipGetImageHeight(source->bitmap, &height);
    all.width = (int)width; all.height = (int)height;
    /* 1 is ImageLockModeRead and 0xE200B is PixelFormat32bppPARGB. */
    if (GdipBitmapLockBits(source->bitmap, &all, 1, 0xE200B, &bits) != 0) return 0;
    if (l->picture) XDestroyImage(l->picture);
    l->picture = XCreateImage(X(), DefaultVisual(X(), DefaultScreen(X())), DefaultDepth(X(), DefaultScreen(X())), ZPixmap, 0, malloc((size_t)width * height * 4), width, height, 32, 0);
    unsigned a = blend ? blend->constant_alpha : 255;
    for (unsigned row = 0; row < height; row++)
        for (unsigned column = 0; column < width; column++) {
            unsigned char *p = bits.scan0 + (size_t)row * bits.stride + column * 4; /* B, G, R, A */
            XPutPixel(l->picture, column, row, (p[2] * a / 255) << 16 | (p[1] * a / 255) << 8 | (p[0] * a / 255));
        }
    GdipBitmapUnlockBits(source->bitmap, &bits);
    if (at && size) XMoveResizeWindow(X(), w, at->x, at->y, size->cx, size->cy);
    paint(w);
    XFlush(X());
    return 1;
}

/* gdi32 */
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
void *SelectObject(DC *dc, void *item) { void *old = dc->bitmap; dc->bitmap = item; return old; }
int DeleteObject(void *item) { return item && GdipDisposeImage(item) == 0; }
int DeleteDC(DC *dc) { free(dc); return 1; }

/* kernel32: a process handle is its pid; its image and times come from /proc. */
void *OpenProcess(uint32_t rights, int inherit, int pid) { char path[64]; snprintf(path, sizeof path, "/proc/%d", pid); return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL; }
int CloseHandle(void *h) { return 1; }
/* A Mono process reports the .exe that it runs, as Windows reports a .NET exe. */
int QueryFullProcessImageNameW(void *h, uint32_t flags, WCHAR *name, int *size) {
    char link[64], image[4096] = "", cwd[4096] = "", args[8192], full[8300]; const char *chosen = image; ssize_t n; FILE *f;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    if ((n = readlink(link, image, sizeof image - 1)) <= 0) return 0;
    image[n] = 0;
    const char *base = strrchr(image, '/');
    if (!strncmp(base ? base + 1 : image, "mono", 4)) {
        snprintf(link, sizeof link, "/proc/%d/cmdline", (int)(intptr_t)h);
        if (!(f = fopen(link, "rb"))) return 0;
        n = (ssize_t)fread(args, 1, sizeof args - 1, f); fclose(f); args[n > 0 ? n : 0] = 0;
        for (char *arg = args + strlen(args) + 1; arg < args + n; arg += strlen(arg) + 1) {
            size_t length = strlen(arg);
            if (length > 4 && !strcasecmp(arg + length - 4, ".exe")) {
                snprintf(link, sizeof link, "/proc/%d/cwd", (int)(intptr_t)h);
                ssize_t c = readlink(link, cwd, sizeof cwd - 1); cwd[c > 0 ? c : 0] = 0;
                snprintf(full, sizeof full, "%s%s%s", arg[0] == '/' ? "" : cwd, arg[0] == '/' ? "" : "/", arg);
                chosen = full;
                break;
            }
        }
    }
    *size = wide(chosen, name, *size);
    return 1;
}
/* The creation time as a FILETIME: 100 ns units since 1601, from the boot time and the start
 * time in clock ticks. */
int GetProcessTimes(void *h, int64_t *creation, int64_t *exited, int64_t *kernel, int64_t *user) {
    char path[64], line[1024]; long long boot = -1, start = -1; FILE *f;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)(intptr_t)h);
    if (!(f = fopen(path, "r"))) return 0;
    char *end = fgets(line, sizeof line, f) ? strrchr(line, ')') : NULL; fclose(f);
    /* After the ')' that closes the name, the start time is the 20th field. */
    if (!end || sscanf(end + 1, " %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %lld", &start) != 1) return 0;
    if (!(f = fopen("/proc/stat", "r"))) return 0;
    while (fgets(line, sizeof line, f)) if (sscanf(line, "btime %lld", &boot) == 1) break;
    fclose(f);
    if (boot < 0) return 0;
    long ticks = sysconf(_SC_CLK_TCK);
    *creation = (boot + 11644473600LL) * 10000000LL + start * (10000000LL / ticks);
    *exited = *kernel = *user = 0;
    return 1;
}
