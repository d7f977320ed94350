/* Stand-in for Windows: the kernel32, user32 and dwmapi calls that the helper imports, plus
 * CreateStubWindow, DestroyWindow and GetStubPixels for the C10GUI.dll stand-in. It keeps its
 * own table of windows and one message queue. Each call that changes something writes one
 * line to stderr; that line is what Windows would show on screen. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef intptr_t (*WndProc)(intptr_t hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam);
typedef int (*EnumProc)(intptr_t hwnd, intptr_t lParam);
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int x, y; } Point;
typedef struct { intptr_t hwnd; unsigned message; uintptr_t wParam; intptr_t lParam; unsigned time; int x, y; } Msg;
typedef struct {
    intptr_t handle, parent, owner;
    int style, exStyle, x, y, width, height, cloaked;
    char className[64];
    long thread;
    WndProc proc;
    uint32_t *pixels;
} Window;

#define WS_CHILD 0x40000000
#define WS_VISIBLE 0x10000000
#define WS_DISABLED 0x08000000
#define MAX_WINDOWS 64
#define MAX_MESSAGES 256

static Window windows[MAX_WINDOWS];
static intptr_t nextHandle = 0x10010;
static Msg queue[MAX_MESSAGES];
static int queueHead, queueCount;
static char dllDirectory[4096];

/* libgdiplus, which Mono's System.Drawing already uses */
int GdipReleaseDC(void *graphics, void *hdc);
int GdipGetDC(void *graphics, void **hdc);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);

static Window *Find(intptr_t hwnd)
{
    int i;
    if (hwnd == 0) return NULL;
    for (i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].handle == hwnd) return &windows[i];
    return NULL;
}

static long ThreadId(void)
{
    return syscall(SYS_gettid);
}

/* Screen position of a window's client origin: its own place plus that of each known parent. */
static void Origin(intptr_t hwnd, int *x, int *y)
{
    Window *w;
    *x = 0; *y = 0;
    for (w = Find(hwnd); w != NULL; w = (w->style & WS_CHILD) ? Find(w->parent) : NULL)
    {
        *x += w->x; *y += w->y;
    }
}

static void Resize(Window *w, int width, int height)
{
    uint32_t *pixels;
    int y, row;
    if (w->pixels != NULL && w->width == width && w->height == height) return;
    pixels = calloc((size_t)width * height, 4);
    row = (width < w->width ? width : w->width) * 4;
    for (y = 0; y < height && y < w->height; y++)
        memcpy(pixels + y * width, w->pixels + y * w->width, row);
    free(w->pixels);
    w->pixels = pixels; w->width = width; w->height = height;
}

/* ---------- kernel32 ---------- */

int SetDllDirectoryW(const uint16_t *path)
{
    int i;
    for (i = 0; path[i] != 0 && i < (int)sizeof(dllDirectory) - 1; i++)
        dllDirectory[i] = (char)path[i];
    dllDirectory[i] = 0;
    return 1;
}

void *LoadLibraryA(const char *path)
{
    char full[8192];
    void *module = dlopen(path, RTLD_NOW);
    if (module == NULL && strchr(path, '/') == NULL && dllDirectory[0] != 0)
    {
        snprintf(full, sizeof full, "%s/%s", dllDirectory, path);
        module = dlopen(full, RTLD_NOW);
    }
    fprintf(stderr, "win32: LoadLibraryA(%s) -> %p%s%s\n", path, module,
            module ? "" : " ", module ? "" : dlerror());
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

unsigned GetCurrentThreadId(void)
{
    return (unsigned)ThreadId();
}

/* The helper's pipe handle is the Unix socket's file descriptor. As on Windows, the peek fails
 * once the other end is closed and nothing is left to read. */
int PeekNamedPipe(intptr_t pipe, void *buffer, int size, int *read, int *available, int *left)
{
    char c;
    if (ioctl((int)pipe, FIONREAD, available) != 0) return 0;
    return *available > 0 || recv((int)pipe, &c, 1, MSG_PEEK | MSG_DONTWAIT) != 0;
}

/* ---------- window table ---------- */

intptr_t CreateStubWindow(const char *className, int style, int x, int y, int width, int height,
                          intptr_t parent, WndProc proc)
{
    int i;
    Window *w = NULL;
    for (i = 0; i < MAX_WINDOWS && w == NULL; i++)
        if (windows[i].handle == 0) w = &windows[i];
    if (w == NULL) return 0;
    memset(w, 0, sizeof *w);
    w->handle = nextHandle; nextHandle += 4;
    /* As in CreateWindowEx, the given window is the parent of a child and the owner of the rest. */
    if (style & WS_CHILD) w->parent = parent; else w->owner = parent;
    w->style = style; w->x = x; w->y = y;
    snprintf(w->className, sizeof w->className, "%s", className);
    w->thread = ThreadId();
    w->proc = proc;
    Resize(w, width, height);
    fprintf(stderr, "win32: CreateWindow(%s, 0x%08X, %d, %d, %d, %d, 0x%lX) -> 0x%lX\n",
            className, style, x, y, width, height, (long)parent, (long)w->handle);
    return w->handle;
}

/* Destroys the window with its children and the windows it owns, as Windows does. */
int DestroyWindow(intptr_t hwnd)
{
    Window *w = Find(hwnd);
    int i;
    if (w == NULL) return 0;
    fprintf(stderr, "win32: DestroyWindow(0x%lX)\n", (long)hwnd);
    w->handle = 0;
    for (i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].handle != 0 && (windows[i].parent == hwnd || windows[i].owner == hwnd))
            DestroyWindow(windows[i].handle);
    free(w->pixels);
    w->pixels = NULL;
    return 1;
}

uint32_t *GetStubPixels(intptr_t hwnd, int *width, int *height)
{
    Window *w = Find(hwnd);
    if (w == NULL) return NULL;
    *width = w->width; *height = w->height;
    return w->pixels;
}

/* ---------- user32 ---------- */

int IsWindow(intptr_t hwnd)
{
    return Find(hwnd) != NULL;
}

/* Visible when the window and each known parent have WS_VISIBLE. */
int IsWindowVisible(intptr_t hwnd)
{
    Window *w = Find(hwnd);
    if (w == NULL) return 0;
    for (; w != NULL; w = (w->style & WS_CHILD) ? Find(w->parent) : NULL)
        if (!(w->style & WS_VISIBLE)) return 0;
    return 1;
}

int ShowWindow(intptr_t hwnd, int command)
{
    Window *w = Find(hwnd);
    int was = w != NULL && (w->style & WS_VISIBLE) != 0;
    fprintf(stderr, "win32: ShowWindow(0x%lX, %d)%s\n", (long)hwnd, command, w ? "" : " failed");
    if (w != NULL)
    {
        if (command == 0) w->style &= ~WS_VISIBLE; else w->style |= WS_VISIBLE;
    }
    return was;
}

intptr_t SetParent(intptr_t child, intptr_t parent)
{
    Window *w = Find(child);
    intptr_t old = w ? w->parent : 0;
    fprintf(stderr, "win32: SetParent(0x%lX, 0x%lX)%s\n", (long)child, (long)parent, w ? "" : " failed");
    if (w != NULL) w->parent = parent;
    return old;
}

/* Windows answers the parent of a child window and the owner of any other. */
intptr_t GetParent(intptr_t hwnd)
{
    Window *w = Find(hwnd);
    if (w == NULL) return 0;
    return (w->style & WS_CHILD) ? w->parent : w->owner;
}

/* GWL_STYLE, GWL_EXSTYLE and GWLP_HWNDPARENT (the owner) */
int GetWindowLong(intptr_t hwnd, int index)
{
    Window *w = Find(hwnd);
    if (w == NULL) return 0;
    if (index == -16) return w->style;
    if (index == -20) return w->exStyle;
    if (index == -8) return (int)w->owner;
    return 0;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    Window *w = Find(hwnd);
    int old = GetWindowLong(hwnd, index);
    fprintf(stderr, "win32: SetWindowLong(0x%lX, %d, 0x%08X)%s\n", (long)hwnd, index, value, w ? "" : " failed");
    if (w == NULL) return 0;
    if (index == -16) w->style = value;
    if (index == -20) w->exStyle = value;
    if (index == -8) w->owner = value;
    return old;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int width, int height, unsigned flags)
{
    Window *w = Find(hwnd);
    fprintf(stderr, "win32: SetWindowPos(0x%lX, %ld, %d, %d, %d, %d, 0x%X)%s\n",
            (long)hwnd, (long)after, x, y, width, height, flags, w ? "" : " failed");
    if (w == NULL) return 0;
    if (!(flags & 0x0002)) { w->x = x; w->y = y; }            /* SWP_NOMOVE */
    if (!(flags & 0x0001)) Resize(w, width, height);          /* SWP_NOSIZE */
    if (flags & 0x0040) w->style |= WS_VISIBLE;               /* SWP_SHOWWINDOW */
    if (flags & 0x0080) w->style &= ~WS_VISIBLE;              /* SWP_HIDEWINDOW */
    return 1;
}

int MoveWindow(intptr_t hwnd, int x, int y, int width, int height, int repaint)
{
    Window *w = Find(hwnd);
    fprintf(stderr, "win32: MoveWindow(0x%lX, %d, %d, %d, %d, %d)%s\n",
            (long)hwnd, x, y, width, height, repaint, w ? "" : " failed");
    if (w == NULL) return 0;
    w->x = x; w->y = y;
    Resize(w, width, height);
    return 1;
}

int GetWindowRect(intptr_t hwnd, Rect *rect)
{
    Window *w = Find(hwnd);
    if (w == NULL) return 0;
    Origin(hwnd, &rect->left, &rect->top);
    rect->right = rect->left + w->width;
    rect->bottom = rect->top + w->height;
    return 1;
}

int GetClientRect(intptr_t hwnd, Rect *rect)
{
    Window *w = Find(hwnd);
    if (w == NULL) return 0;
    rect->left = 0; rect->top = 0; rect->right = w->width; rect->bottom = w->height;
    return 1;
}

int GetClassName(intptr_t hwnd, char *name, int size)
{
    Window *w = Find(hwnd);
    if (w == NULL || size <= 0) return 0;
    snprintf(name, size, "%s", w->className);
    return (int)strlen(name);
}

/* Copies the window's pixels to x, y of the picture, then its visible children over them. */
static void Compose(Window *w, uint32_t *picture, int width, int height, int x, int y)
{
    int i, row, col;
    for (row = 0; row < w->height; row++)
        for (col = 0; col < w->width; col++)
            if (x + col >= 0 && x + col < width && y + row >= 0 && y + row < height)
                picture[(y + row) * width + x + col] = w->pixels[row * w->width + col];
    for (i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].handle != 0 && windows[i].parent == w->handle
            && (windows[i].style & (WS_CHILD | WS_VISIBLE)) == (WS_CHILD | WS_VISIBLE))
            Compose(&windows[i], picture, width, height, x + windows[i].x, y + windows[i].y);
}

/* hdc is the GDI+ graphics of the helper's bitmap (Mono's GetHdc); it is busy while the HDC
 * is out, so it is released for the drawing and taken again for the helper's ReleaseHdc. */
int PrintWindow(intptr_t hwnd, void *hdc, unsigned flags)
{
    Window *w = Find(hwnd);
    uint32_t *picture;
    void *bitmap = NULL, *again = NULL;
    if (w == NULL) return 0;
    picture = calloc((size_t)w->width * w->height, 4);
    Compose(w, picture, w->width, w->height, 0, 0);
    GdipReleaseDC(hdc, hdc);
    GdipCreateBitmapFromScan0(w->width, w->height, w->width * 4, 0x22009, picture, &bitmap);
    GdipDrawImageI(hdc, bitmap, 0, 0);
    GdipDisposeImage(bitmap);
    GdipGetDC(hdc, &again);
    free(picture);
    return 1;
}

/* The direct child under the point, the parent itself where there is none, 0 outside it. */
intptr_t ChildWindowFromPointEx(intptr_t parent, Point point, unsigned flags)
{
    Window *p = Find(parent), *c;
    int i;
    if (p == NULL || point.x < 0 || point.y < 0 || point.x >= p->width || point.y >= p->height)
        return 0;
    for (i = 0; i < MAX_WINDOWS; i++)
    {
        c = &windows[i];
        if (c->handle == 0 || c->parent != parent || !(c->style & WS_CHILD)) continue;
        if ((flags & 1) && !(c->style & WS_VISIBLE)) continue;   /* CWP_SKIPINVISIBLE */
        if ((flags & 2) && (c->style & WS_DISABLED)) continue;   /* CWP_SKIPDISABLED */
        if (point.x >= c->x && point.x < c->x + c->width && point.y >= c->y && point.y < c->y + c->height)
            return c->handle;
    }
    return parent;
}

int MapWindowPoints(intptr_t from, intptr_t to, Point *points, unsigned count)
{
    int fx, fy, tx, ty, dx, dy;
    unsigned i;
    Origin(from, &fx, &fy);
    Origin(to, &tx, &ty);
    dx = fx - tx; dy = fy - ty;
    for (i = 0; i < count; i++) { points[i].x += dx; points[i].y += dy; }
    return (dx & 0xFFFF) | (dy << 16);
}

int PostMessage(intptr_t hwnd, unsigned message, uintptr_t wParam, intptr_t lParam)
{
    Msg *m;
    int ok = Find(hwnd) != NULL && queueCount < MAX_MESSAGES;
    fprintf(stderr, "win32: PostMessage(0x%lX, 0x%04X, 0x%lX, 0x%lX)%s\n",
            (long)hwnd, message, (unsigned long)wParam, (long)lParam, ok ? "" : " failed");
    if (!ok) return 0;
    m = &queue[(queueHead + queueCount++) % MAX_MESSAGES];
    memset(m, 0, sizeof *m);
    m->hwnd = hwnd; m->message = message; m->wParam = wParam; m->lParam = lParam;
    return 1;
}

int PeekMessage(Msg *msg, intptr_t hwnd, unsigned min, unsigned max, unsigned remove)
{
    if (queueCount == 0) return 0;
    *msg = queue[queueHead];
    if (remove & 1) { queueHead = (queueHead + 1) % MAX_MESSAGES; queueCount--; }
    return 1;
}

int TranslateMessage(const Msg *msg)
{
    return 0;
}

intptr_t DispatchMessage(const Msg *msg)
{
    Window *w = Find(msg->hwnd);
    if (w == NULL || w->proc == NULL) return 0;
    return w->proc(msg->hwnd, msg->message, msg->wParam, msg->lParam);
}

/* The thread's own windows that are not children, listed before the callback runs, since it may
 * create or destroy windows. */
int EnumThreadWindows(unsigned thread, EnumProc proc, intptr_t lParam)
{
    intptr_t list[MAX_WINDOWS];
    int i, n = 0;
    for (i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].handle != 0 && windows[i].thread == (long)thread && !(windows[i].style & WS_CHILD))
            list[n++] = windows[i].handle;
    for (i = 0; i < n; i++)
        if (Find(list[i]) != NULL && !proc(list[i], lParam)) break;
    return 1;
}

static int Descendants(intptr_t parent, intptr_t *list, int n)
{
    int i;
    for (i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].handle != 0 && windows[i].parent == parent && (windows[i].style & WS_CHILD))
        {
            list[n++] = windows[i].handle;
            n = Descendants(windows[i].handle, list, n);
        }
    return n;
}

int EnumChildWindows(intptr_t parent, EnumProc proc, intptr_t lParam)
{
    intptr_t list[MAX_WINDOWS];
    int i, n = Descendants(parent, list, 0);
    for (i = 0; i < n; i++)
        if (Find(list[i]) != NULL && !proc(list[i], lParam)) break;
    return 1;
}

/* ---------- dwmapi ---------- */

int DwmSetWindowAttribute(intptr_t hwnd, int attribute, const int *value, int size)
{
    Window *w = Find(hwnd);
    fprintf(stderr, "win32: DwmSetWindowAttribute(0x%lX, %d, %d)%s\n",
            (long)hwnd, attribute, *value, w ? "" : " failed");
    if (w == NULL) return (int)0x80070006;   /* E_HANDLE */
    if (attribute == 13) w->cloaked = *value; /* DWMWA_CLOAK */
    return 0;
}
