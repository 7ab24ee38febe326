/*
 * Wraps the ADC1632 native driver for a PicoADC16 unit on one serial port: the static OpenUnit
 * opens the unit through the private constructor, and channel setup and reads then go through
 * P/Invoke calls keyed by the stored port. Every driver call that returns a short status is passed
 * to VerifySuccess, which throws PicoException on any value other than 1. Close, Dispose and the
 * finalizer all lead to Close, whose isOpen flag lets the driver's close run only for an open
 * unit.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;


namespace GaltaVan.LabAssistant.Devices.Protocols.PicoADC16
{
	/// <summary>
	/// Maps the ADC (analog digital converter) dll to the simpler C# calls
	/// required here. The setups are constants for this application, etc.
	/// </summary>
	public class PicoADC16Interface : IDisposable
	{
		// Driver dll
		[DllImport("ADC1632", EntryPoint = "adc16_get_driver_version")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_get_driver_version();

		[DllImport("ADC1632", EntryPoint = "adc16_poll")]
		[SuppressUnmanagedCodeSecurity]
		private static extern void adc16_poll();

		[DllImport("ADC1632", EntryPoint = "adc16_open_unit")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_open_unit(ushort port);

		[DllImport("ADC1632", EntryPoint = "adc16_close_unit")]
		[SuppressUnmanagedCodeSecurity]
		private static extern void adc16_close_unit(ushort port);

		[DllImport("ADC1632", EntryPoint = "adc16_set_channel")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_set_channel(ushort port, ushort channel,
			ushort resolution, ushort single_ended, ushort filter_factor);

		[DllImport("ADC1632", EntryPoint = "adc16_get_value")]
		[SuppressUnmanagedCodeSecurity]
        private static extern short adc16_get_value(out int value, ushort port, ushort channel);

		[DllImport("ADC1632", EntryPoint = "adc16_get_filtered_value")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_get_filtered_value(out int value, ushort port, ushort channel);

		[DllImport("ADC1632", EntryPoint = "adc16_get_version")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_get_version(out ushort version, ushort port);

		[DllImport("ADC1632", EntryPoint = "adc16_update_filters")]
		[SuppressUnmanagedCodeSecurity]
		private static extern void adc16_update_filters();

		[DllImport("ADC1632", EntryPoint = "adc16_get_cycle")]
		[SuppressUnmanagedCodeSecurity]
		private static extern short adc16_get_cycle(out int cycle, ushort port);

		// The following port is used and inc added, could just as well have used 0 both places in interface.
		private ushort port;
		private bool isOpen;

		private PicoADC16Interface(int comPort)
		{
			if (comPort < 0 || comPort >= 256) throw new ArgumentException("comPort");
			// The argument is zero-based and the driver port one-based, so comPort 0 becomes port
			// 1; the 0–255 range check keeps the result within ushort.
			port = (ushort)(comPort + 1);

			int success = adc16_open_unit(port);
			if (success != 1)
			{
				// The message shows the one-based port, so a failure for comPort 2 reports COM3.
				throw new IOException(string.Format("Failed to open COM{0}", port));
			}
			isOpen = true;
		}

		~PicoADC16Interface()
		{
			Close();
		}

		public static PicoADC16Interface OpenUnit(int comPort)
		{
			return new PicoADC16Interface(comPort);
		}

		public void Close()
		{
			if (isOpen)
			{
				// Clearing the flag before the native close makes any repeat call, such as the
				// finalizer after Close, do nothing.
				isOpen = false;
				adc16_close_unit(port);
			}
		}

		public void Dispose()
		{
			Close();
			// Once closed explicitly, the finalizer has no work left, so finalization is skipped.
			GC.SuppressFinalize(this);
		}

		private void VerifySuccess(short returnValue)
		{
			if (returnValue != 1) throw new PicoException();
		}

		public void SetAnalogInChannel(int channel, ADC16Resolution resolution,
			HRDLSingleEndedSetting singleEnded, int filterFactor)
		{
			if (channel < 1 || channel > 8) throw new ArgumentException("channel");
			// Differential mode is allowed only on odd channels: channel 3 passes, channel 2 is
			// rejected.
			if ((singleEnded == HRDLSingleEndedSetting.Differential) && (channel & 1) == 0)
			{
				throw new ArgumentException("Can only measure differentially on odd channels");
			}
			if (filterFactor < 1 || filterFactor > 100) throw new ArgumentException("filterFactor");
			// Rejects enum values cast from arbitrary integers before they are narrowed to ushort
			// for the driver.
			if (!Enum.IsDefined(typeof(ADC16Resolution), resolution)) throw new ArgumentException("resolution");

			VerifySuccess(adc16_set_channel(port, (ushort)channel, (ushort)resolution, (ushort)singleEnded, (ushort)filterFactor));
		}

		public int GetSingleValue(int channel)
		{
			if (channel < 1 || channel > 8) throw new ArgumentException("channel");

			int value;
			// Reads the channel with whatever setup it last received; the overload below sets it
			// up first.
			VerifySuccess(adc16_get_value(out value, port, (ushort)channel));
			return value;
		}

		public int GetSingleValue(int channel, ADC16Resolution resolution, HRDLSingleEndedSetting singleEnded)
		{
			// A factor of 1 is the lowest the 1–100 range in SetAnalogInChannel accepts.
			int filterFactor = 1;
			SetAnalogInChannel(channel, resolution, singleEnded, filterFactor);
			return GetSingleValue(channel);
		}

		public int GetSingleFilteredValue(int channel)
		{
			if (channel < 1 || channel > 8) throw new ArgumentException("channel");

			int value;
			VerifySuccess(adc16_get_filtered_value(out value, port, (ushort)channel));
			return value;
		}

		public int Version
		{
			get
			{
				ushort v;
				VerifySuccess(adc16_get_version(out v, port));
				return v;
			}
		}

		public void UpdateFilters()
		{
			// This driver call returns no status, so nothing is verified here.
			adc16_update_filters();
		}

		public int GetCycle()
		{
			int cycle;
			VerifySuccess(adc16_get_cycle(out cycle, port));
			return cycle;
		}
	}
}
