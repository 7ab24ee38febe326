/* Stand-in for the server's native port library NativeGaltaVanLAServer (part 021 calls it through
   DllImport): the RS485 bus cards and FTDI USB serial adapters that it drives are devices these
   machines lack. It answers as a machine with none attached: no FTDI device is listed, opening a
   port gives no handle (which the callers report as a failed open), and its debug message queue,
   which only the ports fill, is empty. The emulated instruments run on the project's own mock bus. */
#include <stddef.h>

static int dbgPrintEnabled;

int Debug_GetNextDebugMessage(unsigned char *destinationBuffer, int bufferSize, int *logLevel)
{
	(void)destinationBuffer; (void)bufferSize;
	*logLevel = 0;
	return -1; /* the queue is empty */
}

void Debug_SetDbgPrintEnabled(int enabled) { dbgPrintEnabled = enabled; }

int FTDI232Implementation_GetNumDevices(void) { return 0; }
int FTDI232Implementation_GetDeviceSN(int index, unsigned char *destBuffer) { (void)index; (void)destBuffer; return -1; }
int FTDI232Implementation_GetDeviceDescription(int index, unsigned char *destBuffer) { (void)index; (void)destBuffer; return -1; }
void *FTDI232Implementation_CreatePortInstance(unsigned char *sn, int baudrate, int databits, int stopBits, int parity, int xOnxOff)
{
	(void)sn; (void)baudrate; (void)databits; (void)stopBits; (void)parity; (void)xOnxOff;
	return NULL;
}
void FTDI232Implementation_DeletePortInstance(void *handle) { (void)handle; }
void FTDI232Implementation_TerminatePort(void *handle) { (void)handle; }
int FTDI232Implementation_WaitForPacket(void *handle) { (void)handle; return 0; }
int FTDI232Implementation_ReadPacket(void *handle, unsigned char *destinationBuffer, int bufferSize) { (void)handle; (void)destinationBuffer; (void)bufferSize; return -1; }
int FTDI232Implementation_SendPacket(void *handle, unsigned char *packetData, int size, int start) { (void)handle; (void)packetData; (void)size; (void)start; return -1; }
int FTDI232Implementation_PollRTSDescent(void *handle) { (void)handle; return 0; }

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
