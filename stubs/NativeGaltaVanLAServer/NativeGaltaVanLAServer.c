/* Stand-in for the server's native port library NativeGaltaVanLAServer (part 021 calls it through
   DllImport): the RS485 bus cards and FTDI USB serial adapters that it drives are devices these
   machines lack. No RS485 card is there: opening one gives no handle (which the callers report as a
   failed open); the emulated instruments run on the project's own mock bus. An FTDI adapter is an
   entry of the working folder named FTDI<n> (a pseudo-terminal's link, made by an instrument's
   stand-in), listed as an RS-422/485 adapter with that name as its serial number and opened as a raw
   serial line. Its debug message queue, which only the ports fill, is empty. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static int dbgPrintEnabled;

int Debug_GetNextDebugMessage(unsigned char *destinationBuffer, int bufferSize, int *logLevel)
{
	(void)destinationBuffer; (void)bufferSize;
	*logLevel = 0;
	return -1; /* the queue is empty */
}

void Debug_SetDbgPrintEnabled(int enabled) { dbgPrintEnabled = enabled; }

/* The FTDI<n> entries of the working folder, sorted so that an index stays the same between calls. */
static int ListAdapters(char names[][65], int max)
{
	DIR *dir = opendir(".");
	struct dirent *e;
	int n = 0;
	if (dir == NULL)
		return 0;
	while (n < max && (e = readdir(dir)) != NULL)
		if (strncmp(e->d_name, "FTDI", 4) == 0 && strlen(e->d_name) < 65)
			strcpy(names[n++], e->d_name);
	closedir(dir);
	qsort(names, n, 65, (int (*)(const void *, const void *))strcmp);
	return n;
}

int FTDI232Implementation_GetNumDevices(void) { char names[16][65]; return ListAdapters(names, 16); }
int FTDI232Implementation_GetDeviceSN(int index, unsigned char *destBuffer)
{
	char names[16][65];
	if (index < 0 || index >= ListAdapters(names, 16))
		return -1;
	strcpy((char *)destBuffer, names[index]);
	return 0;
}
int FTDI232Implementation_GetDeviceDescription(int index, unsigned char *destBuffer)
{
	char names[16][65];
	if (index < 0 || index >= ListAdapters(names, 16))
		return -1;
	strcpy((char *)destBuffer, "USB TO RS-422/485 ADAPTER");
	return 0;
}

/* An open adapter: its line, and a pipe whose other end TerminatePort writes to end a wait. */
struct Port { int fd; int stop[2]; };

void *FTDI232Implementation_CreatePortInstance(unsigned char *sn, int baudrate, int databits, int stopBits, int parity, int xOnxOff)
{
	struct termios t;
	struct Port *port;
	int fd = open((char *)sn, O_RDWR | O_NOCTTY);
	(void)baudrate; (void)databits; (void)stopBits; (void)parity; (void)xOnxOff;
	if (fd < 0)
		return NULL;
	if (tcgetattr(fd, &t) == 0) {
		cfmakeraw(&t);
		tcsetattr(fd, TCSANOW, &t);
	}
	port = malloc(sizeof *port);
	port->fd = fd;
	if (pipe(port->stop) != 0) {
		close(fd);
		free(port);
		return NULL;
	}
	return port;
}
void FTDI232Implementation_DeletePortInstance(void *handle)
{
	struct Port *port = handle;
	close(port->fd);
	close(port->stop[0]);
	close(port->stop[1]);
	free(port);
}
void FTDI232Implementation_TerminatePort(void *handle) { (void)!write(((struct Port *)handle)->stop[1], "", 1); }
/* Waits until the line has bytes to read (1), or the port is terminated or its line fails (0). */
int FTDI232Implementation_WaitForPacket(void *handle)
{
	struct Port *port = handle;
	struct pollfd fds[2] = { { port->fd, POLLIN, 0 }, { port->stop[0], POLLIN, 0 } };
	int n;
	while ((n = poll(fds, 2, -1)) < 0 && errno == EINTR)
		; /* the runtime's signals (its collector stopping threads) interrupt the wait */
	if (n < 0 || fds[1].revents != 0)
		return 0;
	return (fds[0].revents & POLLIN) != 0;
}
int FTDI232Implementation_ReadPacket(void *handle, unsigned char *destinationBuffer, int bufferSize)
{
	return (int)read(((struct Port *)handle)->fd, destinationBuffer, bufferSize);
}
int FTDI232Implementation_SendPacket(void *handle, unsigned char *packetData, int size, int start)
{
	return write(((struct Port *)handle)->fd, packetData + start, size) == size ? 0 : -1;
}
/* The transmitter is done (the adapter drops RTS) once the line has sent what was written. */
int FTDI232Implementation_PollRTSDescent(void *handle) { return tcdrain(((struct Port *)handle)->fd) == 0; }

void *RS485Implementation_createRS485PortInstance(int comPort, int address, int server) { (void)comPort; (void)address; (void)server; return NULL; }
void RS485Implementation_deleteRS485PortInstance(void *handle) { (void)handle; }
void RS485Implementation_terminatePort(void *handle) { (void)handle; }
int RS485Implementation_waitForPacket(void *handle) { (void)handle; return 0; }
int RS485Implementation_readPacket(void *handle, unsigned char *destinationBuffer, int bufferSize, int *portOut)
{
	(void)handle; (void)destinationBuffer; (void)bufferSize;
	*portOut = 0;
	return -1;
}
void RS485Implementation_sendPacket(void *handle, unsigned char *packetData, int size, int start, int address, int port)
{
	(void)handle; (void)packetData; (void)size; (void)start; (void)address; (void)port;
}
