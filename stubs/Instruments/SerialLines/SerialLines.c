/* Stand-in for the modem lines of a serial port: the serial instruments' stand-ins
 * (stubs/SerialInstruments) answer on pseudo-terminals, which have no modem lines, and Mono's
 * SerialPort fails to open a port whose DTR and RTS lines it cannot set. Preloaded into the server
 * (LD_PRELOAD), this answers the modem line requests on a pseudo-terminal as a port with every line
 * up; every other request goes to the C library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, void *);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!next)
		next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	result = next(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
		return 0;
	}
	return result;
}
