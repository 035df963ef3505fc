/*
 * Device stand-in: an LD_PRELOAD library that lets Mono's SerialPort open a pty as if it were a
 * serial port. A pty has no modem lines and keeps no parity or character size, so on /dev/pts
 * devices only, the modem-line ioctls succeed (reporting no lines) and a tcsetattr refused over
 * parity or size is retried with 8 bits and no parity. Everything else passes through.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int is_pts(int fd)
{
    char path[64], target[64];
    ssize_t n;
    snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
    n = readlink(path, target, sizeof target - 1);
    if (n <= 0)
        return 0;
    target[n] = 0;
    return strncmp(target, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pts(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios raw;
    int rc;

    if (!real_tcsetattr)
        real_tcsetattr = dlsym(RTLD_NEXT, "tcsetattr");
    rc = real_tcsetattr(fd, action, t);
    if (rc == 0 || errno != EINVAL || !is_pts(fd))
        return rc;
    raw = *t;
    raw.c_cflag &= ~(CSIZE | PARENB | PARODD);
    raw.c_cflag |= CS8;
    return real_tcsetattr(fd, action, &raw);
}
