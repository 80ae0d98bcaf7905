/*
 * ptyshim - a stand-in for serial hardware, used only by the tests and the
 * stand-in device runs, loaded with LD_PRELOAD. Not part of the product.
 *
 * A socat pty pair replaces the serial cable in tests, but a pty has neither
 * modem lines nor a character format:
 *   - the modem-control ioctls TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC answer ENOTTY,
 *     so SerialPort.Open() with DtrEnable/RtsEnable throws IOException;
 *   - the pty driver forces CS8 and clears PARENB, and glibc's tcsetattr then
 *     returns EINVAL, so Parity.Even or 7 data bits throw ArgumentException.
 * This library plays the part of a real port's UART for such ttys: it keeps
 * the modem line state per file descriptor (TIOCMGET returns what was set) and
 * accepts the character format (CSIZE, PARENB, PARODD, CSTOPB), reporting it
 * back from tcgetattr. A call that works on the real fd is passed through.
 *
 * Wrapped: ioctl, tcsetattr, tcgetattr, close (the libc symbols that
 * libSystem.IO.Ports.Native.so imports). Build:
 *   gcc -shared -fPIC -O2 -Wall -Wextra -o libptyshim.so ptyshim.c -ldl
 * Use: LD_PRELOAD=/path/to/libptyshim.so dotnet test ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define FMT_BITS (CSIZE | PARENB | PARODD | CSTOPB)
#define MAX_FDS 64

struct fdstate { int fd, used, modem, has_fmt; tcflag_t fmt; };
static struct fdstate table[MAX_FDS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int (*real_ioctl)(int, unsigned long, ...);
static int (*real_tcsetattr)(int, int, const struct termios *);
static int (*real_tcgetattr)(int, struct termios *);
static int (*real_close)(int);

static void *next_sym(const char *name) { return dlsym(RTLD_NEXT, name); }
#define RESOLVE(var, name) do { if (!var) var = next_sym(name); } while (0)

/* Entry for fd (created when create != 0); call with lock held. */
static struct fdstate *find(int fd, int create)
{
    struct fdstate *free_slot = NULL;
    for (int i = 0; i < MAX_FDS; i++) {
        if (table[i].used && table[i].fd == fd) return &table[i];
        if (!table[i].used && !free_slot) free_slot = &table[i];
    }
    if (!create || !free_slot) return NULL;
    *free_slot = (struct fdstate){ .fd = fd, .used = 1 };
    return free_slot;
}

static int modem_ioctl(int fd, unsigned long req, int *arg)
{
    int rc = 0;
    pthread_mutex_lock(&lock);
    struct fdstate *s = find(fd, 1);
    if (!s) { rc = -1; errno = ENOMEM; }
    else if (req == TIOCMGET) *arg = s->modem;   /* lines start low */
    else if (req == TIOCMSET) s->modem = *arg;
    else if (req == TIOCMBIS) s->modem |= *arg;
    else s->modem &= ~*arg;                      /* TIOCMBIC */
    pthread_mutex_unlock(&lock);
    return rc;
}

int ioctl(int fd, unsigned long req, ...)
{
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    RESOLVE(real_ioctl, "ioctl");
    int rc = real_ioctl(fd, req, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL) && arg &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        int saved = errno;
        if (isatty(fd)) return modem_ioctl(fd, req, arg);
        errno = saved;
    }
    return rc;
}

/* Remember (or forget, when the tty holds it itself) the requested format. */
static void set_fmt(int fd, tcflag_t want, tcflag_t have)
{
    pthread_mutex_lock(&lock);
    struct fdstate *s = find(fd, want != have);
    if (s) { s->has_fmt = want != have; s->fmt = want; }
    pthread_mutex_unlock(&lock);
}

int tcsetattr(int fd, int act, const struct termios *t)
{
    RESOLVE(real_tcsetattr, "tcsetattr");
    RESOLVE(real_tcgetattr, "tcgetattr");
    int rc = real_tcsetattr(fd, act, t);
    if (!t || (rc == -1 && errno != EINVAL) || !isatty(fd)) return rc;
    struct termios cur;
    if (real_tcgetattr(fd, &cur) != 0) return rc;
    tcflag_t want = t->c_cflag & FMT_BITS, have = cur.c_cflag & FMT_BITS;
    if (rc == -1) {
        if (want == have) { errno = EINVAL; return -1; }  /* refused something else */
        struct termios retry = *t;                 /* ask for what the tty keeps */
        retry.c_cflag = (t->c_cflag & ~FMT_BITS) | have;
        if (real_tcsetattr(fd, act, &retry) != 0) return -1;
    }
    set_fmt(fd, want, have);
    return 0;
}

int tcgetattr(int fd, struct termios *t)
{
    RESOLVE(real_tcgetattr, "tcgetattr");
    int rc = real_tcgetattr(fd, t);
    if (rc != 0) return rc;
    pthread_mutex_lock(&lock);
    struct fdstate *s = find(fd, 0);
    if (s && s->has_fmt) t->c_cflag = (t->c_cflag & ~FMT_BITS) | s->fmt;
    pthread_mutex_unlock(&lock);
    return rc;
}

int close(int fd)
{
    RESOLVE(real_close, "close");
    pthread_mutex_lock(&lock);
    struct fdstate *s = find(fd, 0);
    if (s) s->used = 0;
    pthread_mutex_unlock(&lock);
    return real_close(fd);
}
