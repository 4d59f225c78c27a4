/* Stand-in for user32.dll on Linux, loaded by Mono as libuser32.so: the low-level keyboard hook
   (SetWindowsHookEx WH_KEYBOARD_LL, UnhookWindowsHookEx, CallNextHookEx, GetAsyncKeyState) fed by the key
   presses and releases of the X display in DISPLAY, seen through the RECORD extension and mapped to Windows
   virtual-key codes; and SetWindowText, which answers FALSE: it cannot retitle another program's window. */
#include <X11/keysym.h>
#include <X11/Xlib.h>
#include <X11/Xproto.h>
#include <X11/extensions/record.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef intptr_t (*HookProc)(int code, uintptr_t message, KBDLLHOOKSTRUCT *data);

typedef struct
{
    HookProc proc;
    Display *control, *data;
    XRecordContext context;
    pthread_t thread;
    volatile int stop;
} Hook;

enum { WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105 };
enum { VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LSHIFT = 0xA0, VK_RSHIFT, VK_LCONTROL, VK_RCONTROL, VK_LMENU, VK_RMENU };

static volatile unsigned char s_Held[256];

/* X keysym to virtual key, for keys that are not letters, digits or F keys. */
static const unsigned short s_Keys[][2] = {
    { XK_space, 0x20 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D }, { XK_Escape, 0x1B }, { XK_BackSpace, 0x08 },
    { XK_Tab, 0x09 }, { XK_ISO_Left_Tab, 0x09 }, { XK_Delete, 0x2E }, { XK_Insert, 0x2D }, { XK_Home, 0x24 },
    { XK_End, 0x23 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 },
    { XK_Down, 0x28 }, { XK_Pause, 0x13 }, { XK_Print, 0x2C }, { XK_Caps_Lock, 0x14 }, { XK_Num_Lock, 0x90 },
    { XK_Scroll_Lock, 0x91 }, { XK_Menu, 0x5D }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C },
    { XK_Shift_L, VK_LSHIFT }, { XK_Shift_R, VK_RSHIFT }, { XK_Control_L, VK_LCONTROL }, { XK_Control_R, VK_RCONTROL },
    { XK_Alt_L, VK_LMENU }, { XK_Alt_R, VK_RMENU }, { XK_ISO_Level3_Shift, VK_RMENU }, { XK_Meta_L, VK_LMENU },
    { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B }, { XK_KP_Separator, 0x6C }, { XK_KP_Subtract, 0x6D },
    { XK_KP_Decimal, 0x6E }, { XK_KP_Divide, 0x6F }, { XK_semicolon, 0xBA }, { XK_equal, 0xBB }, { XK_comma, 0xBC },
    { XK_minus, 0xBD }, { XK_period, 0xBE }, { XK_slash, 0xBF }, { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB },
    { XK_backslash, 0xDC }, { XK_bracketright, 0xDD }, { XK_apostrophe, 0xDE }, { XK_less, 0xE2 },
};

static unsigned vk_of(KeySym sym)
{
    if (sym >= XK_a && sym <= XK_z)
        return sym - XK_a + 'A';
    if ((sym >= XK_A && sym <= XK_Z) || (sym >= XK_0 && sym <= XK_9))
        return sym;
    if (sym >= XK_F1 && sym <= XK_F24)
        return sym - XK_F1 + 0x70;
    if (sym >= XK_KP_0 && sym <= XK_KP_9)
        return sym - XK_KP_0 + 0x60;
    for (size_t i = 0; i < sizeof s_Keys / sizeof s_Keys[0]; i++)
        if (s_Keys[i][0] == sym)
            return s_Keys[i][1];
    return 0;
}

/* The keypad keys are named by their NumLock level (KP_7 rather than KP_Home), everything else by level 0. */
static unsigned vk_of_keycode(Display *display, unsigned keycode)
{
    int count = 0;
    KeySym *syms = XGetKeyboardMapping(display, (KeyCode)keycode, 1, &count);
    unsigned vk = 0;
    if (syms && count > 1 && syms[1] >= XK_KP_Multiply && syms[1] <= XK_KP_9)
        vk = vk_of(syms[1]);
    if (syms && !vk && count > 0)
        vk = vk_of(syms[0]);
    if (syms)
        XFree(syms);
    return vk;
}

static void on_record(XPointer arg, XRecordInterceptData *record)
{
    Hook *hook = (Hook *)arg;
    const unsigned char *event = record->data;
    if (record->category == XRecordFromServer && (event[0] & 0x7F) >= KeyPress && (event[0] & 0x7F) <= KeyRelease)
    {
        int down = (event[0] & 0x7F) == KeyPress;
        unsigned vk = vk_of_keycode(hook->control, event[1]);
        int isAlt = vk == VK_LMENU || vk == VK_RMENU;
        int altHeld = s_Held[VK_LMENU] || s_Held[VK_RMENU];
        KBDLLHOOKSTRUCT data = { vk, event[1] > 8 ? event[1] - 8u : 0u, 0, ((xEvent *)record->data)->u.keyButtonPointer.time, 0 };
        if (down ? altHeld || isAlt : altHeld && !isAlt)
            data.flags |= 0x20;
        if (!down)
            data.flags |= 0x80;
        /* As on Windows, the hook runs before the key state changes, so a modifier's own press is not yet held. */
        if (vk)
            hook->proc(0, down ? (data.flags & 0x20 ? WM_SYSKEYDOWN : WM_KEYDOWN) : (data.flags & 0x20 ? WM_SYSKEYUP : WM_KEYUP), &data);
        if (vk)
            s_Held[vk] = (unsigned char)down;
    }
    XRecordFreeData(record);
}

static void *run(void *arg)
{
    Hook *hook = arg;
    struct pollfd fd = { ConnectionNumber(hook->data), POLLIN, 0 };
    while (!hook->stop)
    {
        XRecordProcessReplies(hook->data);
        poll(&fd, 1, 100);
    }
    XRecordDisableContext(hook->control, hook->context);
    XSync(hook->control, False);
    XCloseDisplay(hook->data);
    XRecordFreeContext(hook->control, hook->context);
    XCloseDisplay(hook->control);
    if (hook->stop == 2)
        free(hook);
    return NULL;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t threadId)
{
    int major, minor;
    XRecordClientSpec clients = XRecordAllClients;
    XRecordRange *range = NULL;
    Hook *hook = calloc(1, sizeof *hook);
    errno = EINVAL;
    if (id != WH_KEYBOARD_LL || !proc)
        goto fail;
    hook->proc = proc;
    errno = ECONNREFUSED;
    if (!(hook->control = XOpenDisplay(NULL)) || !(hook->data = XOpenDisplay(NULL)))
        goto fail;
    errno = ENOSYS;
    if (!XRecordQueryVersion(hook->control, &major, &minor) || !(range = XRecordAllocRange()))
        goto fail;
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    hook->context = XRecordCreateContext(hook->control, 0, &clients, 1, &range, 1);
    XFree(range);
    if (!hook->context)
        goto fail;
    XSync(hook->control, False);
    if (!XRecordEnableContextAsync(hook->data, hook->context, on_record, (XPointer)hook))
    {
        XRecordFreeContext(hook->control, hook->context);
        goto fail;
    }
    pthread_create(&hook->thread, NULL, run, hook);
    return hook;
fail:
    if (hook->data)
        XCloseDisplay(hook->data);
    if (hook->control)
        XCloseDisplay(hook->control);
    free(hook);
    return NULL;
}

void *SetWindowsHookExW(int id, HookProc proc, void *module, uint32_t threadId) { return SetWindowsHookEx(id, proc, module, threadId); }

int UnhookWindowsHookEx(Hook *hook)
{
    if (!hook)
        return 0;
    /* Unhooked from inside the hook, the thread frees the hook itself on its way out. */
    if (pthread_equal(pthread_self(), hook->thread))
    {
        hook->stop = 2;
        pthread_detach(hook->thread);
        return 1;
    }
    hook->stop = 1;
    pthread_join(hook->thread, NULL);
    free(hook);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t message, void *data) { return 0; }

short GetAsyncKeyState(int vk)
{
    int held = vk >= 0 && vk < 256 && s_Held[vk];
    if (vk == VK_SHIFT || vk == VK_CONTROL || vk == VK_MENU)
        held = s_Held[VK_LSHIFT + 2 * (vk - VK_SHIFT)] || s_Held[VK_RSHIFT + 2 * (vk - VK_SHIFT)];
    return held ? (short)0x8000 : 0;
}

int SetWindowText(void *window, const void *title) { return 0; }
