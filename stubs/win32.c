/*
 * Stand-in for Windows: the user32, kernel32 and winmm functions that Native declares, built as
 * libuser32.so with libkernel32.so and libwinmm.so linked to it, which Mono loads from
 * LD_LIBRARY_PATH. The host's input comes from the file or FIFO named by WIN32_INPUT, one event a
 * line, which an input thread plays to the low-level hooks:
 *   front PID L T R B            the window of process PID is in front with that rectangle (front 0: none)
 *   key VK down|up               a key by virtual-key code (0x41 or 65)
 *   button left|right|middle|x1|x2 down|up
 *   wheel N                      N notches, positive away from the user
 *   move DX DY                   relative motion: a raw input record and WM_INPUT to the registered window
 * For each event it prints the line and what the hooks made of it ("passed" or "swallowed") to stderr.
 * The cursor and the screen are the real ones of the X display.
 */
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, intptr_t lParam);
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;
typedef struct { uint16_t usage_page, usage; uint32_t flags; uintptr_t target; } RAWINPUTDEVICE;
typedef struct { uint32_t type, size; uintptr_t device, wparam; } RAWINPUTHEADER;
typedef struct { uint16_t flags; uint32_t buttons, raw_buttons; int32_t last_x, last_y; uint32_t extra; } RAWMOUSE;
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_INPUT = 0xFF, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101,
       WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, WM_MOUSEMOVE = 0x200, WM_MOUSEWHEEL = 0x20A,
       WM_XBUTTONDOWN = 0x20B, RID_INPUT = 0x10000003, RIDEV_REMOVE = 1, RECORDS = 256 };
#define FRONT_HWND ((void *)0x10010)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static HookProc kb_hook, ms_hook;
static uintptr_t raw_target;
static POINT raw[RECORDS];
static unsigned raw_seq;
static int front_pid;
static RECT front_rect;

/* The caller holds lock. */
static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static POINT cursor(void)
{
    POINT p = {0, 0};
    Window root, child;
    int wx, wy;
    unsigned mask;
    pthread_mutex_lock(&lock);
    if (display()) XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &p.x, &p.y, &wx, &wy, &mask);
    pthread_mutex_unlock(&lock);
    return p;
}

static intptr_t key_event(unsigned vk, int down)
{
    static int alt;
    KBDLLHOOKSTRUCT k = {vk, 0, down ? 0 : 0x80, 0, 0};
    int is_alt = vk == 0x12 || vk == 0xA4 || vk == 0xA5;
    int msg = alt || is_alt ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP) : (down ? WM_KEYDOWN : WM_KEYUP);
    if (is_alt) alt = down;
    return kb_hook ? kb_hook(0, msg, (intptr_t)&k) : 0;
}

static intptr_t mouse_event(int msg, uint32_t data)
{
    MSLLHOOKSTRUCT m = {cursor(), data, 0, 0, 0};
    return ms_hook ? ms_hook(0, msg, (intptr_t)&m) : 0;
}

/* Keeps the motion as a raw input record and posts WM_INPUT to the registered window the way
   Mono's Windows Forms takes a posted message: a ClientMessage of type _SWF_PostMessageAtom. */
static void raw_motion(int dx, int dy)
{
    pthread_mutex_lock(&lock);
    if (raw_target && display())
    {
        unsigned seq = ++raw_seq;
        raw[seq % RECORDS].x = dx;
        raw[seq % RECORDS].y = dy;
        XEvent ev;
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = raw_target;
        ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = raw_target;
        ev.xclient.data.l[1] = WM_INPUT;
        ev.xclient.data.l[2] = front_pid != getpid();   /* RIM_INPUTSINK while another window is in front */
        ev.xclient.data.l[3] = seq;
        XSendEvent(dpy, raw_target, False, NoEventMask, &ev);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
}

static intptr_t play(const char *line)
{
    static const char *buttons[] = {"left", "right", "middle", "x1", "x2"};
    static const int button_msgs[] = {0x201, 0x204, 0x207, WM_XBUTTONDOWN, WM_XBUTTONDOWN};
    char word[16], state[8];
    int a, b;
    RECT r;
    if (sscanf(line, "front %d %d %d %d %d", &a, &r.l, &r.t, &r.r, &r.b) >= 1)
    {
        front_rect = r;
        front_pid = a;
        return 0;
    }
    if (sscanf(line, "key %i %7s", &a, state) == 2)
        return key_event(a, strcmp(state, "down") == 0);
    if (sscanf(line, "button %15s %7s", word, state) == 2)
        for (int i = 0; i < 5; i++)
            if (strcmp(word, buttons[i]) == 0)
                return mouse_event(button_msgs[i] + (strcmp(state, "down") != 0), i < 3 ? 0 : (uint32_t)(i - 2) << 16);
    if (sscanf(line, "wheel %d", &a) == 1)
    {
        intptr_t res = 0;
        for (int i = 0; i < abs(a); i++)
            res |= mouse_event(WM_MOUSEWHEEL, (uint32_t)(uint16_t)(a > 0 ? 120 : -120) << 16);
        return res;
    }
    if (sscanf(line, "move %d %d", &a, &b) == 2)
    {
        raw_motion(a, b);
        intptr_t res = mouse_event(WM_MOUSEMOVE, 0);
        pthread_mutex_lock(&lock);
        if (!res && display()) { XWarpPointer(dpy, None, None, 0, 0, 0, 0, a, b); XFlush(dpy); }
        pthread_mutex_unlock(&lock);
        return res;
    }
    return 0;
}

static void *input_thread(void *path)
{
    /* Opened for writing too, so a FIFO never reads end-of-file when a writer closes it. */
    FILE *in = fdopen(open(path, O_RDWR), "r");
    char line[128];
    while (in && fgets(line, sizeof line, in))
    {
        line[strcspn(line, "\n")] = 0;
        intptr_t res = play(line);
        fprintf(stderr, "%s -> %s\n", line, res ? "swallowed" : "passed");
    }
    return NULL;
}

static void start_input(void)
{
    pthread_t t;
    if (getenv("WIN32_INPUT")) pthread_create(&t, NULL, input_thread, getenv("WIN32_INPUT"));
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    if (id == WH_KEYBOARD_LL) kb_hook = proc;
    else if (id == WH_MOUSE_LL) ms_hook = proc;
    else return NULL;
    pthread_once(&once, start_input);
    return (void *)(intptr_t)id;
}

int UnhookWindowsHookEx(void *hook)
{
    if ((intptr_t)hook == WH_KEYBOARD_LL) kb_hook = NULL;
    else if ((intptr_t)hook == WH_MOUSE_LL) ms_hook = NULL;
    else return 0;
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

int RegisterRawInputDevices(RAWINPUTDEVICE *devices, unsigned count, unsigned size)
{
    if (size != sizeof(RAWINPUTDEVICE)) return 0;
    for (unsigned i = 0; i < count; i++)
        if (devices[i].usage_page == 1 && devices[i].usage == 2)
            raw_target = devices[i].flags & RIDEV_REMOVE ? 0 : devices[i].target;
    return 1;
}

unsigned GetRawInputData(void *handle, unsigned command, void *data, unsigned *size, unsigned header_size)
{
    unsigned need = sizeof(RAWINPUTHEADER) + sizeof(RAWMOUSE);
    if (command != RID_INPUT || header_size != sizeof(RAWINPUTHEADER)) return (unsigned)-1;
    if (!data) { *size = need; return 0; }
    if (*size < need) return (unsigned)-1;
    RAWINPUTHEADER h = {0, need, 1, 0};
    RAWMOUSE m = {0};
    pthread_mutex_lock(&lock);
    m.last_x = raw[(uintptr_t)handle % RECORDS].x;
    m.last_y = raw[(uintptr_t)handle % RECORDS].y;
    pthread_mutex_unlock(&lock);
    memcpy(data, &h, sizeof h);
    memcpy((char *)data + sizeof h, &m, sizeof m);
    return need;
}

void *GetForegroundWindow(void)
{
    return front_pid ? FRONT_HWND : NULL;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    *pid = hwnd == FRONT_HWND ? front_pid : 0;
    return *pid;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    if (hwnd != FRONT_HWND || !front_pid) return 0;
    *r = front_rect;
    return 1;
}

int GetCursorPos(POINT *p)
{
    *p = cursor();
    return dpy != NULL;
}

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    int ok = display() != NULL;
    if (ok) { XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y); XSync(dpy, False); }
    pthread_mutex_unlock(&lock);
    return ok;
}

void *MonitorFromWindow(void *hwnd, uint32_t flags)
{
    return (void *)1;
}

int GetMonitorInfo(void *monitor, MONITORINFO *info)
{
    if (info->size < sizeof(MONITORINFO)) return 0;
    pthread_mutex_lock(&lock);
    int ok = display() != NULL;
    if (ok)
    {
        RECT r = {0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy))};
        info->monitor = info->work = r;
        info->flags = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned timeBeginPeriod(unsigned period)
{
    return 0;
}

void *GetModuleHandle(const char *name)
{
    return name ? NULL : dlopen(NULL, RTLD_LAZY);
}

/* A process handle is its id. */
void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *name, int *size)
{
    char link[32], path[1024];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)process);
    ssize_t n = readlink(link, path, sizeof path);
    if (n <= 0 || n >= (ssize_t)sizeof path || *size <= 0) return 0;
    iconv_t cv = iconv_open("UTF-16LE", "UTF-8");
    char *in = path, *out = (char *)name;
    size_t inleft = n, outleft = (*size - 1) * 2;
    size_t res = iconv(cv, &in, &inleft, &out, &outleft);
    iconv_close(cv);
    if (res == (size_t)-1) return 0;
    *size = (out - (char *)name) / 2;
    name[*size] = 0;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}
