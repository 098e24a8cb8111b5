/*
 * STAND-IN DESKTOP, not Windows. On a non-Windows host the build compiles this file into
 * user32.dll.so, gdi32.dll.so and kernel32.dll.so beside the program, so that Ixveren.Mcp's own
 * Win32 code (NativeMethods) runs against a plain, fixed desktop:
 *   - a virtual screen of two 1280x800 monitors at 96 DPI, the second left of the primary;
 *   - a small table of top-level windows, one hidden, one minimized and one maximized;
 *   - a foreground window that ShowWindow changes, and SetForegroundWindow only when called from
 *     the thread that owns it or from a thread attached to that thread's input;
 *   - a screen DC whose BitBlt leaves the bitmap as it is (a blank screen);
 *   - a cursor position and an input queue that accepts whatever is sent.
 * It exports only what NativeMethods declares. On Windows it is not built.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stddef.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*EnumWindowsProc)(HWND, intptr_t);

typedef struct {
    intptr_t handle;
    const char *title;
    RECT rect;
    int visible;
    int minimized;
    uint32_t thread;
    RECT normal;   /* where a maximized window is restored to; empty when it is not maximized */
} Window;

static Window windows[] = {
    { 0x10010, "Inbox - Mail", { 0, 0, 1280, 800 }, 1, 0, 4101, { 100, 80, 900, 700 } },
    { 0x10020, "Calculator", { 940, 120, 1260, 620 }, 1, 0, 4102 },
    { 0x10030, "Quarterly report.txt - Editor", { 200, 150, 1000, 750 }, 1, 1, 4103 },
    { 0x10040, "Background Sync Helper", { 0, 0, 200, 100 }, 0, 0, 4104 },
};
static const int window_count = sizeof windows / sizeof windows[0];
static intptr_t foreground = 0x10010;
static uint32_t attached_from, attached_to;   /* the one input attachment in force */
static int cursor_x, cursor_y;

static Window *find(HWND hwnd)
{
    for (int i = 0; i < window_count; i++)
        if (windows[i].handle == (intptr_t)hwnd) return &windows[i];
    return NULL;
}

static int title_length(const char *title)
{
    int n = 0;
    while (title[n]) n++;
    return n;
}

/* ---- windows ---- */

HWND GetForegroundWindow(void) { return (HWND)foreground; }

int GetWindowTextLengthW(HWND hwnd)
{
    Window *w = find(hwnd);
    return w ? title_length(w->title) : 0;
}

/* The titles are ASCII, so each byte is one UTF-16 unit. */
int GetWindowTextW(HWND hwnd, uint16_t *buffer, int max)
{
    Window *w = find(hwnd);
    if (!w || max <= 0) return 0;
    int n = 0;
    for (; w->title[n] && n < max - 1; n++) buffer[n] = (uint16_t)w->title[n];
    buffer[n] = 0;
    return n;
}

BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    *rect = w->rect;
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    Window *w = find(hwnd);
    if (pid) *pid = w ? (uint32_t)getpid() : 0;
    return w ? w->thread : 0;
}

BOOL IsIconic(HWND hwnd) { Window *w = find(hwnd); return w && w->minimized; }

BOOL IsWindowVisible(HWND hwnd) { Window *w = find(hwnd); return w && w->visible; }

BOOL EnumWindows(EnumWindowsProc callback, intptr_t param)
{
    for (int i = 0; i < window_count; i++)
        if (!callback((HWND)windows[i].handle, param)) break;
    return 1;
}

/* SW_HIDE hides, the minimize commands minimize, everything else shows and un-minimizes;
 * SW_SHOWNORMAL and SW_RESTORE also bring a maximized window back to its normal rect. */
BOOL ShowWindow(HWND hwnd, int command)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    BOOL was_visible = w->visible;
    if ((command == 1 || command == 9) && !w->minimized && w->normal.right > w->normal.left) {
        w->rect = w->normal;
        w->normal = (RECT){ 0 };
    }
    w->visible = command != 0;
    w->minimized = command == 2 || command == 6 || command == 7 || command == 11;
    if (!w->visible || w->minimized) {
        if (foreground == w->handle) foreground = 0;
    }
    return was_visible;
}

BOOL AttachThreadInput(uint32_t attach, uint32_t attach_to, BOOL on)
{
    if (attach == attach_to) return 0;
    attached_from = on ? attach : 0;
    attached_to = on ? attach_to : 0;
    return 1;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)gettid(); }

BOOL BringWindowToTop(HWND hwnd) { return find(hwnd) != NULL; }

BOOL SetForegroundWindow(HWND hwnd)
{
    Window *w = find(hwnd);
    if (!w || !w->visible) return 0;
    Window *owner = find((HWND)foreground);
    uint32_t caller = GetCurrentThreadId();
    if (owner && caller != owner->thread && !(attached_from == caller && attached_to == owner->thread))
        return 0;
    foreground = w->handle;
    return 1;
}

/* ---- display ---- */

BOOL SetProcessDpiAwarenessContext(intptr_t context) { return 1; }

int GetSystemMetrics(int index)
{
    switch (index) {
    case 0: return 1280;   /* SM_CXSCREEN */
    case 1: return 800;    /* SM_CYSCREEN */
    case 76: return -1280; /* SM_XVIRTUALSCREEN */
    case 77: return 0;     /* SM_YVIRTUALSCREEN */
    case 78: return 2560;  /* SM_CXVIRTUALSCREEN */
    case 79: return 800;   /* SM_CYVIRTUALSCREEN */
    default: return 0;
    }
}

uint32_t GetDpiForSystem(void) { return 96; }

uint32_t GetDpiForWindow(HWND hwnd) { return find(hwnd) ? 96 : 0; }

void *GetDC(HWND hwnd) { return (void *)0x2D0; }

int ReleaseDC(HWND hwnd, void *dc) { return dc != NULL; }

BOOL BitBlt(void *dest, int x, int y, int cx, int cy, void *src, int x1, int y1, uint32_t rop)
{
    return dest != NULL && src != NULL;
}

/* ---- input ---- */

BOOL SetCursorPos(int x, int y)
{
    cursor_x = x;
    cursor_y = y;
    return 1;
}

/* Takes every event; nothing on this desktop reacts to them. */
uint32_t SendInput(uint32_t count, const void *inputs, int size)
{
    return inputs != NULL && size > 0 ? count : 0;
}
