/* Stand-in for the USB data logger's driver library (PicoHRDL) that the TAM Air calorimeter reads
 * its channels through; these machines have neither the logger nor its driver. One 16 channel
 * logger (variant "24") is attached: each channel measures a voltage that this library computes,
 * in the range its channel is set to, as ADC counts between the minimum and maximum counts that
 * it reports. The calorimeter channels' differential signals drift slowly around zero (a few
 * microvolts), the heat sink sensors and the reference resistor hold steady voltages;
 * HRDLEmulationSetVoltage sets a channel's input. The driver functions answer 1 for success. */
#include <math.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define CHANNELS 16
#define MAX_COUNT 1000000

static const double ranges[] = { 2.5, 1.25, 0.625, 0.313, 0.156, 0.078, 0.039 };
static int opened;
static short channelRange[CHANNELS + 1];
static short channelEnabled[CHANNELS + 1];
static int hasInput[CHANNELS + 1];
static double input[CHANNELS + 1];
static short pendingChannel, pendingRange;

static double now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec + ts.tv_nsec * 1e-9;
}

/* The voltage on a channel (numbered from 1). */
static double voltage(int channel)
{
	if (channel >= 1 && channel <= CHANNELS && hasInput[channel])
		return input[channel];
	switch (channel) {
	case 13: case 14: return 1.2;   /* heat sink bottom and top sensors */
	case 15: return 1.0;            /* reference resistor */
	default: return 5e-6 * sin(now() / 600.0 + channel);
	}
}

static double fullScale(short range)
{
	return range >= 0 && range < 7 ? ranges[range] : 2.5;
}

/* The counts for a voltage in a range: 0 at -full scale, MAX_COUNT at +full scale. */
static int counts(int channel, short range, short *overflow)
{
	double full = fullScale(range), u = voltage(channel);
	*overflow = 0;
	if (u > full) { u = full; *overflow = 1; }
	if (u < -full) { u = -full; *overflow = 1; }
	return (int)lround((u / full / 2 + 0.5) * MAX_COUNT);
}

void HRDLEmulationSetVoltage(short channel, double volts)
{
	if (channel >= 1 && channel <= CHANNELS) {
		input[channel] = volts;
		hasInput[channel] = 1;
	}
}

short HRDLOpenUnit(void)
{
	if (opened)
		return 0;
	opened = 1;
	return 1;
}

short HRDLOpenUnitAsync(void) { return 1; }

short HRDLOpenUnitProgress(short *handle, short *progress)
{
	*handle = HRDLOpenUnit();
	*progress = 100;
	return 1;
}

short HRDLCloseUnit(short handle) { opened = 0; return 1; }

short HRDLGetUnitInfo(short handle, char *str, short length, short info)
{
	static const char *infos[] = { "1.0", "2.0", "1", "24", "EMU/0001", "01Jan20", "1.0", "0", "0" };
	const char *text = info >= 0 && info < 9 ? infos[info] : "";
	short n = (short)strlen(text);
	if (n > length)
		n = length;
	memcpy(str, text, n);
	return n;
}

short HRDLGetMinMaxAdcCounts(short handle, int *minAdc, int *maxAdc, short channel)
{
	*minAdc = 0;
	*maxAdc = MAX_COUNT;
	return 1;
}

short HRDLSetAnalogInChannel(short handle, short channel, short enabled, short range, short singleEnded)
{
	if (channel < 1 || channel > CHANNELS)
		return 0;
	channelEnabled[channel] = enabled;
	channelRange[channel] = range;
	return 1;
}

short HRDLSetDigitalIOChannel(short handle, short directionOut, short digitalOutPinState, short enabledDigitalIn) { return 1; }
short HRDLSetInterval(short handle, int sampleInterval_ms, short conversionTime) { return 1; }
short HRDLRun(short handle, int nValues, short method) { return 1; }
short HRDLReady(short handle) { return 1; }
short HRDLStop(short handle) { return 1; }
short HRDLSetMains(short handle, short sixtyHertz) { return 1; }

short HRDLGetNumberOfEnabledChannels(short handle, short *nEnabledChannels)
{
	short n = 0;
	for (int c = 1; c <= CHANNELS; c++)
		n += channelEnabled[c] != 0;
	*nEnabledChannels = n;
	return 1;
}

/* One sample of each enabled channel, in channel order, per value asked for. */
int HRDLGetValues(short handle, int *values, short *overflow, int noOfValues)
{
	int k = 0;
	short over;
	*overflow = 0;
	for (int v = 0; v < noOfValues; v++)
		for (int c = 1; c <= CHANNELS; c++)
			if (channelEnabled[c]) {
				values[k++] = counts(c, channelRange[c], &over);
				*overflow |= over << (c - 1);
			}
	return noOfValues;
}

int HRDLGetTimesAndValues(short handle, int *times, int *values, short *overflow, int noOfValues)
{
	for (int v = 0; v < noOfValues; v++)
		times[v] = (int)(now() * 1000);
	return HRDLGetValues(handle, values, overflow, noOfValues);
}

short HRDLGetSingleValue(short handle, short channel, short range, short conversionTime, short singleEnded, short *overflow, int *value)
{
	*value = counts(channel, range, overflow);
	return 1;
}

short HRDLCollectSingleValueAsync(short handle, short channel, short range, short conversionTime, short singleEnded)
{
	pendingChannel = channel;
	pendingRange = range;
	return 1;
}

short HRDLGetSingleValueAsync(short handle, int *value, short *overflow)
{
	*value = counts(pendingChannel, pendingRange, overflow);
	return 1;
}
