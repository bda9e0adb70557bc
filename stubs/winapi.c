/*
 * Stand-in for the user32.dll and kernel32.dll functions that src/Native.cs imports, so that the
 * program runs under Mono on Linux with X11 (stubs/Autoclicker.exe.config maps both names here).
 * Windows never loads it. Input goes through XTest, key and pointer state, windows and focus through
 * Xlib, process ids through the X-Resource extension, hotkeys through XGrabKey on a connection of its
 * own that posts WM_HOTKEY into Mono's WinForms queue, and a waitable timer is a Mono EventWaitHandle
 * that a thread of this file sets when it is due. Linked against X11 only: the running mono exports
 * the embedding functions.
 */
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <mono/jit/jit.h>
#include <mono/metadata/threads.h>

typedef struct { int x, y; } POINT;

/* Windows' INPUT: 40 bytes on 64-bit, the union after 4 bytes of padding. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mouse;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } keyboard;
    };
} INPUT;

typedef struct { Window window; int id; unsigned modifiers; KeyCode code; long param; } Hotkey;

typedef struct Timer {
    void *handle;
    uint32_t event, opened;
    struct timespec due;
    int armed;
    struct Timer *next;
} Timer;

static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *query;  /* the calls' connection */
static Display *grabs;  /* the hotkeys' connection, read by hotkey_thread */
static Atom post_message;
static XErrorHandler previous;
static int grab_failed;
static Hotkey hotkeys[16];
static pthread_once_t timer_once = PTHREAD_ONCE_INIT;
static pthread_cond_t timer_wake;
static Timer *timers;
static unsigned timer_count;

/* Set while grabbing: a grab another client holds fails with BadAccess; other errors go on to Mono. */
static int on_error(Display *display, XErrorEvent *error)
{
    if (display == grabs) grab_failed = 1;
    else if (previous) return previous(display, error);
    return 0;
}

static void *hotkey_thread(void *unused)
{
    struct pollfd input = { ConnectionNumber(grabs), POLLIN, 0 };
    for (;;) {
        poll(&input, 1, 50);
        pthread_mutex_lock(&lock);
        while (XPending(grabs)) {
            XEvent event;
            XNextEvent(grabs, &event);
            unsigned state = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
            for (int i = 0; event.type == KeyPress && i < 16; i++) {
                Hotkey *hotkey = &hotkeys[i];
                if (!hotkey->window || hotkey->code != event.xkey.keycode || hotkey->modifiers != state) continue;
                XEvent message = { .xclient = { .type = ClientMessage, .window = hotkey->window,
                    .message_type = post_message, .format = 32 } };
                message.xclient.data.l[0] = hotkey->window;
                message.xclient.data.l[1] = 0x0312;  /* WM_HOTKEY */
                message.xclient.data.l[2] = hotkey->id;
                message.xclient.data.l[3] = hotkey->param;
                XSendEvent(grabs, hotkey->window, False, NoEventMask, &message);
            }
        }
        XFlush(grabs);
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

static void connect_display(void)
{
    pthread_t thread;
    query = XOpenDisplay(NULL);
    grabs = XOpenDisplay(NULL);
    if (!query || !grabs) return;
    post_message = XInternAtom(grabs, "_SWF_PostMessageAtom", False);
    pthread_create(&thread, NULL, hotkey_thread, NULL);
    pthread_detach(thread);
}

static int connected(void)
{
    pthread_once(&once, connect_display);
    return query && grabs;
}

/* The X keysym of a Windows virtual-key code. */
static KeySym keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    default: return NoSymbol;
    }
}

/* XKeysymToKeycode would give a key without symbols for NoSymbol. */
static KeyCode keycode(Display *display, unsigned vk)
{
    KeySym symbol = keysym(vk);
    return symbol == NoSymbol ? 0 : XKeysymToKeycode(display, symbol);
}

/* A Windows hotkey ignores Caps Lock and Num Lock, so each is grabbed with and without them. */
static int grab(Hotkey *hotkey, int on)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    Window root = DefaultRootWindow(grabs);
    previous = XSetErrorHandler(on_error);
    grab_failed = 0;
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(grabs, hotkey->code, hotkey->modifiers | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(grabs, hotkey->code, hotkey->modifiers | locks[i], root);
    }
    XSync(grabs, False);
    XSetErrorHandler(previous);
    return !grab_failed;
}

int SetProcessDPIAware(void)
{
    return 1;
}

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned vk)
{
    int registered = 0;
    if (!window || !connected()) return 0;
    pthread_mutex_lock(&lock);
    KeyCode code = keycode(grabs, vk);
    for (int i = 0; code && i < 16; i++) {
        if (hotkeys[i].window) continue;
        hotkeys[i] = (Hotkey) { (Window)window, id,
            (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0),
            code, (long)(modifiers | vk << 16) };
        registered = grab(&hotkeys[i], 1);
        if (!registered) {
            grab(&hotkeys[i], 0);
            hotkeys[i].window = 0;
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    return registered;
}

int UnregisterHotKey(void *window, int id)
{
    int found = 0;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 16; i++) {
        if (hotkeys[i].window != (Window)window || hotkeys[i].id != id) continue;
        grab(&hotkeys[i], 0);
        hotkeys[i].window = 0;
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The focused window; PointerRoot and None count as none. */
void *GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    if (connected()) XGetInputFocus(query, &focus, &revert);
    return focus == PointerRoot ? NULL : (void *)focus;
}

/* The process of the client that made the window; the thread id is not known, so it is that too. */
unsigned GetWindowThreadProcessId(void *window, unsigned *process)
{
    XResClientIdSpec spec = { (XID)window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    *process = 0;
    if (window && connected() && XResQueryClientIds(query, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count; i++) {
            pid_t pid = XResGetClientPid(&ids[i]);
            if (pid > 0) *process = (unsigned)pid;
        }
        XResClientIdsDestroy(count, ids);
    }
    return *process;
}

int GetCursorPos(POINT *point)
{
    Window root, child;
    int x, y;
    unsigned mask;
    return connected() && XQueryPointer(query, DefaultRootWindow(query), &root, &child, &point->x, &point->y, &x, &y, &mask);
}

/* The deepest window under the point, found down from the root. */
void *WindowFromPoint(POINT point)
{
    if (!connected()) return NULL;
    Window root = DefaultRootWindow(query), window = root, child = root;
    int x, y;
    while (child != None) {
        window = child;
        if (!XTranslateCoordinates(query, root, window, point.x, point.y, &x, &y, &child)) break;
    }
    return (void *)window;
}

static int key_held(const char *keys, unsigned vk)
{
    KeyCode code = keycode(query, vk);
    return code && (keys[code / 8] >> (code % 8)) & 1;
}

/* The mouse buttons from the pointer's state; VK_SHIFT, VK_CONTROL and VK_MENU mean either side. */
short GetAsyncKeyState(int vk)
{
    Window root, child;
    int x, y, held;
    unsigned mask;
    char keys[32];
    if (!connected()) return 0;
    if (vk == 0x01 || vk == 0x02 || vk == 0x04) {
        XQueryPointer(query, DefaultRootWindow(query), &root, &child, &x, &y, &x, &y, &mask);
        held = (mask & (vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask)) != 0;
    } else {
        XQueryKeymap(query, keys);
        held = vk >= 0x10 && vk <= 0x12
            ? key_held(keys, 0xA0 + 2 * (vk - 0x10)) || key_held(keys, 0xA1 + 2 * (vk - 0x10))
            : key_held(keys, vk);
    }
    return held ? (short)0x8000 : 0;
}

/* Key and button presses and releases through XTest; returns how many were sent. */
unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    unsigned sent = 0;
    if (size != sizeof(INPUT) || !connected()) return 0;
    for (; sent < count; sent++) {
        INPUT *input = &inputs[sent];
        if (input->type == 1) {
            KeyCode code = keycode(query, input->keyboard.vk);
            if (!code || !XTestFakeKeyEvent(query, code, !(input->keyboard.flags & 0x0002), CurrentTime)) break;
        } else {
            /* LEFTDOWN 0x02, LEFTUP 0x04, RIGHTDOWN 0x08, RIGHTUP 0x10, MIDDLEDOWN 0x20, MIDDLEUP 0x40 */
            unsigned flags = input->mouse.flags;
            unsigned button = flags & 0x06 ? 1 : flags & 0x18 ? 3 : flags & 0x60 ? 2 : 0;
            if (!button || !XTestFakeButtonEvent(query, button, (flags & 0x2A) != 0, CurrentTime)) break;
        }
    }
    XFlush(query);
    return sent;
}

unsigned GetCurrentProcessId(void)
{
    return (unsigned)getpid();
}

static MonoClass *corlib_class(const char *name)
{
    return mono_class_from_name(mono_get_corlib(), "System.Threading", name);
}

static int later(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec > b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec > b->tv_nsec);
}

/* One thread sets the event of every timer that is due; a background thread, so Mono exits without it. */
static void *timer_thread(void *unused)
{
    mono_thread_attach(mono_get_root_domain());
    MonoClass *thread_class = corlib_class("Thread");
    MonoBoolean background = 1;
    void *argument = &background;
    MonoObject *current = mono_runtime_invoke(mono_class_get_method_from_name(thread_class, "get_CurrentThread", 0), NULL, NULL, NULL);
    mono_runtime_invoke(mono_class_get_method_from_name(thread_class, "set_IsBackground", 1), current, &argument, NULL);
    MonoMethod *set = mono_class_get_method_from_name(corlib_class("EventWaitHandle"), "Set", 0);
    pthread_mutex_lock(&lock);
    for (;;) {
        struct timespec now, *earliest = NULL;
        Timer *due = NULL;
        clock_gettime(CLOCK_MONOTONIC, &now);
        for (Timer *timer = timers; timer && !due; timer = timer->next) {
            if (!timer->armed) continue;
            if (!later(&timer->due, &now)) due = timer;
            else if (!earliest || later(earliest, &timer->due)) earliest = &timer->due;
        }
        if (due) {
            due->armed = 0;
            pthread_mutex_unlock(&lock);
            mono_runtime_invoke(set, mono_gchandle_get_target(due->event), NULL, NULL);
            pthread_mutex_lock(&lock);
        } else if (earliest) {
            pthread_cond_timedwait(&timer_wake, &lock, earliest);
        } else {
            pthread_cond_wait(&timer_wake, &lock);
        }
    }
    return unused;
}

static void start_timer_thread(void)
{
    pthread_condattr_t clock;
    pthread_t thread;
    pthread_condattr_init(&clock);
    pthread_condattr_setclock(&clock, CLOCK_MONOTONIC);
    pthread_cond_init(&timer_wake, &clock);
    pthread_create(&thread, NULL, timer_thread, NULL);
    pthread_detach(thread);
}

/*
 * The handle is that of a new Mono EventWaitHandle, so WaitHandle.WaitAny takes it. The caller's
 * SafeWaitHandle closes it, so the event is opened a second time by a unique name, and both stay
 * referenced here for good: a late Set never lands on a freed handle.
 */
void *CreateWaitableTimer(void *attributes, int manual_reset, const char *name)
{
    MonoDomain *domain = mono_get_root_domain();
    MonoClass *event_class = corlib_class("EventWaitHandle");
    MonoObject *event = mono_object_new(domain, event_class), *error = NULL;
    MonoBoolean signaled = 0;
    int32_t mode = manual_reset ? 1 : 0;
    char unique[64];

    pthread_once(&timer_once, start_timer_thread);
    pthread_mutex_lock(&lock);
    snprintf(unique, sizeof unique, "winapi-timer-%d-%u", (int)getpid(), ++timer_count);
    pthread_mutex_unlock(&lock);
    void *arguments[] = { &signaled, &mode, mono_string_new(domain, unique) };
    mono_runtime_invoke(mono_class_get_method_from_name(event_class, ".ctor", 3), event, arguments, &error);
    if (error) return NULL;
    MonoObject *opened = mono_runtime_invoke(mono_class_get_method_from_name(event_class, "OpenExisting", 1), NULL, arguments + 2, &error);
    if (error) return NULL;
    MonoObject *handle = mono_runtime_invoke(mono_class_get_method_from_name(corlib_class("WaitHandle"), "get_Handle", 0), event, NULL, &error);
    if (error) return NULL;

    Timer *timer = calloc(1, sizeof *timer);
    timer->handle = *(void **)mono_object_unbox(handle);
    timer->event = mono_gchandle_new(event, 0);
    timer->opened = mono_gchandle_new(opened, 0);
    pthread_mutex_lock(&lock);
    timer->next = timers;
    timers = timer;
    pthread_mutex_unlock(&lock);
    return timer->handle;
}

/* Only relative due times (negative, in 100-nanosecond units) are taken, and no period. */
int SetWaitableTimer(void *handle, const int64_t *due, int32_t period, void *completion, void *argument, int resume)
{
    Timer *timer;
    if (*due >= 0) return 0;
    pthread_mutex_lock(&lock);
    for (timer = timers; timer && timer->handle != handle; timer = timer->next) {
    }
    if (timer) {
        int64_t nanoseconds = -*due * 100;
        clock_gettime(CLOCK_MONOTONIC, &timer->due);
        nanoseconds += timer->due.tv_nsec;
        timer->due.tv_sec += nanoseconds / 1000000000;
        timer->due.tv_nsec = nanoseconds % 1000000000;
        timer->armed = 1;
        pthread_cond_signal(&timer_wake);
    }
    pthread_mutex_unlock(&lock);
    return timer != NULL;
}
