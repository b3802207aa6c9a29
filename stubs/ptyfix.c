/*
 * Stand-in support, not part of the product: an LD_PRELOAD library that lets Mono's SerialPort
 * open the pseudo-terminal of the device stand-in (device.py).
 *
 * A pseudo-terminal has no modem lines and keeps no parity bit: TIOCMGET/TIOCMSET fail there with
 * ENOTTY, and tcsetattr reports EINVAL when PARENB does not stick. Mono turns both into
 * exceptions. This library answers TIOCMGET with 0 and accepts TIOCMSET where the real call fails
 * with ENOTTY, and clears PARENB before every tcsetattr.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios copy = *settings;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    copy.c_cflag &= ~PARENB;
    return real_tcsetattr(fd, actions, &copy);
}
