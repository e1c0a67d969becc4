/* Stands in for the modem-control lines of a real serial port (the security module's RS-232 line).
 * A pseudo-terminal (socat pty) refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, and Mono's SerialPort
 * will not open a port without them; a rate outside the termios list also needs TIOCGSERIAL and
 * TIOCSSERIAL (custom divisor). Loaded with LD_PRELOAD, this answers those six from a kept value,
 * and only when the real ioctl fails. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

static int kept = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == 0 || arg == 0)
        return rc;
    switch (request) {
    case TIOCMGET: *(int *)arg = kept; return 0;
    case TIOCMSET: kept = *(int *)arg; return 0;
    case TIOCMBIS: kept |= *(int *)arg; return 0;
    case TIOCMBIC: kept &= ~*(int *)arg; return 0;
    case TIOCGSERIAL: memset(arg, 0, sizeof(struct serial_struct));
        ((struct serial_struct *)arg)->baud_base = 115200; return 0;
    case TIOCSSERIAL: return 0;
    }
    return rc;
}
