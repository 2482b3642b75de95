/*
 * Part of the serial scale stand-in (see terazi.py): lets Mono open the pseudo-terminal that
 * terazi.py feeds as if it were a serial port. Not a vendor's code.
 *
 * TeraziServis opens the port with DtrEnable/RtsEnable, so Mono's SerialPort sets the modem lines
 * (ioctl TIOCMGET/TIOCMSET). A pseudo-terminal has no modem lines: Linux answers ENOTTY, which
 * Mono 6.8 does not take for a pseudo-tty (mono/mono#21203), so Open fails with "Inappropriate
 * ioctl for device". Loaded with LD_PRELOAD, this library answers those calls for pseudo-terminal
 * slaves (/dev/pts/N) as a port with DTR, RTS, CTS, DSR and CD up; every other call and device goes
 * to the C library unchanged.
 *   LD_PRELOAD=<dir of CyvoDor.exe>/libterazipty.so mono CyvoDor.exe
 * Built beside the exe by stubs/Terazi/Terazi.targets.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int pty_ucu_mu(int fd)
{
    struct stat st;
    /* Unix98 pseudo-terminal slaves have majors 136..143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long istek, ...)
{
    static int (*gercek)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, istek);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!gercek) gercek = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int r = gercek(fd, istek, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL) && pty_ucu_mu(fd)) {
        switch (istek) {
        case TIOCMGET:
            if (arg) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
            errno = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            errno = 0;
            return 0;
        }
    }
    return r;
}
