/*
 * Stand-in for the global hot key part of Windows' user32.dll, loaded by Mono as libuser32.so:
 * RegisterHotKey and UnregisterHotKey, done as key grabs on the X root window. A thread of its
 * own watches the grabbed presses and posts WM_HOTKEY (wParam = the hot key's id) to the window
 * the key was registered for, as the ClientMessage that Mono's X11 driver turns into a posted
 * message. A combination that another client holds is refused, as Windows refuses it.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

#define MOD_ALT 0x0001u
#define MOD_CONTROL 0x0002u
#define MOD_SHIFT 0x0004u
#define MOD_WIN 0x0008u
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 64
#define MODIFIER_MASKS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

typedef struct
{
    Window hwnd;
    int id;
    unsigned int modifiers;
    unsigned int vk;
    KeyCode keycode;
    unsigned int mask;
} HotKey;

/* Caps Lock and Num Lock must not change whether a combination matches. */
static const unsigned int LOCK_MASKS[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static Atom postMessageAtom;
static HotKey hotkeys[MAX_HOTKEYS];
static int hotkeyCount;
static int grabFailed;
static int (*monoErrorHandler)(Display *, XErrorEvent *);

/* The X keysym for a Windows virtual-key code, or NoSymbol. */
static KeySym keysym_for(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x7B)
        return XK_F1 + (vk - 0x70);
    switch (vk)
    {
        case 0x09: return XK_Tab;
        case 0x0D: return XK_Return;
        case 0x1B: return XK_Escape;
        case 0x20: return XK_space;
        default: return NoSymbol;
    }
}

static unsigned int x_mask_for(unsigned int modifiers)
{
    return (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0)
        | (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
}

static void post_hotkey(const HotKey *hotkey)
{
    XEvent message = { 0 };
    message.xclient.type = ClientMessage;
    message.xclient.window = hotkey->hwnd;
    message.xclient.message_type = postMessageAtom;
    message.xclient.format = 32;
    message.xclient.data.l[0] = hotkey->hwnd;
    message.xclient.data.l[1] = WM_HOTKEY;
    message.xclient.data.l[2] = hotkey->id;
    message.xclient.data.l[3] = (long)(hotkey->vk << 16 | hotkey->modifiers);
    XSendEvent(display, hotkey->hwnd, False, 0, &message);
    XFlush(display);
}

static void *event_thread(void *arg)
{
    struct pollfd connection = { ConnectionNumber(display), POLLIN, 0 };
    for (;;)
    {
        pthread_mutex_lock(&lock);
        while (XPending(display))
        {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress)
                continue;
            unsigned int mask = event.xkey.state & MODIFIER_MASKS;
            for (int i = 0; i < hotkeyCount; i++)
            {
                if (hotkeys[i].keycode == event.xkey.keycode && hotkeys[i].mask == mask)
                    post_hotkey(&hotkeys[i]);
            }
        }
        pthread_mutex_unlock(&lock);
        poll(&connection, 1, 100);
    }
    return NULL;
}

/* Opens the stand-in's own display connection and starts its thread, once. */
static int open_display(void)
{
    if (display != NULL)
        return 1;
    XInitThreads();
    display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    postMessageAtom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    pthread_t thread;
    pthread_create(&thread, NULL, event_thread, NULL);
    pthread_detach(thread);
    return 1;
}

/* Errors on this connection mark the grab as failed; the rest go to Mono's handler. */
static int on_error(Display *errorDisplay, XErrorEvent *error)
{
    if (errorDisplay == display)
    {
        grabFailed = 1;
        return 0;
    }
    return monoErrorHandler != NULL ? monoErrorHandler(errorDisplay, error) : 0;
}

static void grab(const HotKey *hotkey, int take)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++)
    {
        if (take)
            XGrabKey(display, hotkey->keycode, hotkey->mask | LOCK_MASKS[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(display, hotkey->keycode, hotkey->mask | LOCK_MASKS[i], root);
    }
}

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    pthread_mutex_lock(&lock);
    int registered = 0;
    KeySym keysym = keysym_for(vk);
    if (keysym != NoSymbol && hotkeyCount < MAX_HOTKEYS && open_display())
    {
        HotKey hotkey = { (Window)(uintptr_t)hwnd, id, modifiers & 0x0F, vk,
            XKeysymToKeycode(display, keysym), x_mask_for(modifiers) };
        int taken = hotkey.keycode == 0;
        for (int i = 0; i < hotkeyCount; i++)
            taken |= hotkeys[i].keycode == hotkey.keycode && hotkeys[i].mask == hotkey.mask;
        if (!taken)
        {
            XSync(display, False);
            grabFailed = 0;
            monoErrorHandler = XSetErrorHandler(on_error);
            grab(&hotkey, 1);
            XSync(display, False);
            if (grabFailed)
            {
                grab(&hotkey, 0);
                XSync(display, False);
            }
            XSetErrorHandler(monoErrorHandler);
            registered = !grabFailed;
            if (registered)
                hotkeys[hotkeyCount++] = hotkey;
        }
    }
    pthread_mutex_unlock(&lock);
    return registered;
}

int UnregisterHotKey(void *hwnd, int id)
{
    pthread_mutex_lock(&lock);
    int found = 0;
    for (int i = 0; i < hotkeyCount; i++)
    {
        if (hotkeys[i].hwnd == (Window)(uintptr_t)hwnd && hotkeys[i].id == id)
        {
            grab(&hotkeys[i], 0);
            XSync(display, False);
            hotkeys[i--] = hotkeys[--hotkeyCount];
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}
