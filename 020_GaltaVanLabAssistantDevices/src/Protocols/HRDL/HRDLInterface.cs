/*
 * Wraps the native PicoHRDL data-logger driver for one opened unit, identified by the short handle
 * the driver returns. OpenUnit or OpenUnitProgress creates an instance. Its constructor disables
 * digital I/O and every analog channel, caches the unit's identity strings and derives the variant
 * and channel count from them. Later calls configure channels, the sampling interval and the mains
 * filter, start block runs and fetch values. Many of them turn a driver result other than 1 into a
 * PicoException carrying the unit's settings-error text. Two locks guard the calls: syncRoot per
 * instance and s_syncRoot shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL
{
	public class HRDLInterface
	{
	    /// <summary>
	    /// Per-instance lock; in explicitly nested lock blocks it is taken before s_syncRoot.
	    /// </summary>
	    private readonly object syncRoot = new object();
        private readonly HRDLVariant variant;
        private readonly string driverVersion;
		private readonly string usbVersion;
		private readonly string hardwareVersion;
		private readonly string batchAndSerial;
		private readonly string kernelDriverVersion;
        private readonly AbsTime calDate;

        /// <summary>
        /// Full-scale span in volts for each HRDLRange, filled once by the static constructor; e.g.
        /// _313mV maps to 0.313.
        /// </summary>
        private static Dictionary<HRDLRange, double> rangeTable = new Dictionary<HRDLRange, double>();

		private readonly int nChannels;
		/// <summary>
		/// Set by SetDigitalIOChannel. When true, GetTimesAndValues expects one extra value per
		/// sample.
		/// </summary>
		private bool hasAnyDigitalInputs;

		/// <summary>
		/// Shared across all instances; it serializes the driver calls it surrounds, whichever unit
		/// they target.
		/// </summary>
		private static readonly Object s_syncRoot = new Object();

		static HRDLInterface()
		{
            rangeTable.Add(HRDLRange._39mV, 39.0/1000.0);
            rangeTable.Add(HRDLRange._78mV, 78.0/1000.0);
            rangeTable.Add(HRDLRange._156mV, 156.0/1000.0);
            rangeTable.Add(HRDLRange._313mV, 313.0/1000.0);
            rangeTable.Add(HRDLRange._625mV, 625.0/1000.0);
            rangeTable.Add(HRDLRange._1250mV, 1250.0 / 1000.0);
            rangeTable.Add(HRDLRange._2500mV, 2500.0 / 1000.0);
        }
	    public static double GetRange(HRDLRange range)
	    {
	        // Throws KeyNotFoundException for a range missing from the table.
	        return rangeTable[range];
	    }

        /// <summary>
        /// Expects the day as the first two characters, the year as the last two and the month name
        /// in between. Two-digit years above 90 get 1900 added and all others 2000, so 90 itself
        /// lands in the 2000s.
        /// </summary>
        private static AbsTime ParseDate(string strDate)
		{
            try
            {
                string dayStr = strDate.Substring(0, 2);
                string yearStr = strDate.Substring(strDate.Length-2);
                string monthStr = strDate.Substring(2, strDate.Length - 2 - 2);

                monthStr = monthStr.ToLower();

                int day = Int32.Parse(dayStr);
                int year = Int32.Parse(yearStr);
                if (year > 90)
                    year += 1900;
                else
                    year += 2000;
                int month = 0;

                // Each prefix is just long enough to tell months apart: "mar"/"may" and
                // "jun"/"jul" need three letters, while "o" alone selects October. An unmatched
                // name leaves month 0, which makes the DateTime constructor throw.
                if (monthStr.StartsWith("ja"))
                {
                    month = 1;
                }
                else if (monthStr.StartsWith("fe"))
                {
                    month = 2;
                }
                else if (monthStr.StartsWith("mar"))
                {
                    month = 3;
                }
                else if (monthStr.StartsWith("ap"))
                {
                    month = 4;
                }
                else if (monthStr.StartsWith("may"))
                {
                    month = 5;
                }
                else if (monthStr.StartsWith("jun"))
                {
                    month = 6;
                }
                else if (monthStr.StartsWith("jul"))
                {
                    month = 7;
                }
                else if (monthStr.StartsWith("au"))
                {
                    month = 8;
                }
                else if (monthStr.StartsWith("se"))
                {
                    month = 9;
                }
                else if (monthStr.StartsWith("o"))
                {
                    month = 10;
                }
                else if (monthStr.StartsWith("no"))
                {
                    month = 11;
                }
                else if (monthStr.StartsWith("de"))
                {
                    month = 12;
                }

                DateTime date = new DateTime(year, month, day);
                AbsTime time = AbsTime.FromDateTime(date);
                return time;
            }
			catch (Exception)
			{
                // Any failure, including a string too short for the substrings, non-digit day or
                // year, or an invalid month or day, becomes an ArgumentException quoting the
                // input.
                throw new ArgumentException("Failed to parse date: \"" + strDate + "\"");
            }
		}

        public HRDLVariant Variant
        {
            get
            {
                return variant;
            }
        }

		public string DriverVersion
		{
			get
			{
				return driverVersion;
			}
		}

		public string USBVersion
		{
			get
			{
				return usbVersion;
			}
		}

		public string HardwareVersion
		{
			get
			{
				return hardwareVersion;
			}
		}

		public string BatchAndSerial
		{
			get
			{
				return batchAndSerial;
			}
		}

		public string KernelDriverVersion
		{
			get
			{
				return kernelDriverVersion;
			}
		}

        public int NumChannels
        {
            get
            {
                return nChannels;
            }
        }

        /// <summary>
        /// Positive while open, because OpenUnit and OpenUnitProgress build instances only for
        /// positive handles; Close sets it to 0.
        /// </summary>
        private short handle;

		private HRDLInterface(short handle)
		{
			this.handle = handle;

            // Digital I/O is disabled before any query, which also clears hasAnyDigitalInputs.
            SetDigitalIOChannel(HRDLDigitalIoChannel.None, HRDLDigitalIoChannel.None, HRDLDigitalIoChannel.None);
			this.driverVersion = GetUnitInfo(HRDLInfo.DriverVersion);
			this.usbVersion = GetUnitInfo(HRDLInfo.USBVersion);
			this.hardwareVersion = GetUnitInfo(HRDLInfo.HardwareVersion);
			this.batchAndSerial = GetUnitInfo(HRDLInfo.BatchAndSerial);
			this.kernelDriverVersion = GetUnitInfo(HRDLInfo.KernelDriverVersion);
			
			string vinfo = GetUnitInfo(HRDLInfo.VariantInfo);
			
			// The variant text fixes the channel count: "20" gives 8 and "24" gives 16, and any
			// other text aborts construction.
			if (vinfo == "20")
			{
				variant = HRDLVariant.ADC20;
				nChannels = 8;
			}
			else if (vinfo == "24")
			{
				variant = HRDLVariant.ADC24;
				nChannels = 16;
			}
			else
			{
				throw new Exception("Unknown HRDL variant");
			}

		    string strCalDate = GetUnitInfo(HRDLInfo.CalDate);
			this.calDate = ParseDate(strCalDate);

			// Channels are numbered from 1. Each is disabled at the 1250 mV range, single-ended,
			// so nothing is sampled until a caller enables channels.
			for (int i = 0; i < NumChannels; i++)
			{
                SetAnalogInChannel(i + 1, false, HRDLRange._1250mV, HRDLSingleEndedSetting.SingleEnded);
            }

            SetDigitalIOChannel(HRDLDigitalIoChannel.None, HRDLDigitalIoChannel.None, HRDLDigitalIoChannel.None);

		}

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLOpenUnit();

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLOpenUnitAsync();

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLOpenUnitProgress(out short handle, out short progress);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLGetUnitInfo(short handle, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Byte[] str, short strLength, short info);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLCloseUnit(short handle);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLGetMinMaxAdcCounts(short handle, out int minAdc, out int maxAdc, short channel);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLSetAnalogInChannel(short handle, short channel, short enabled, short range, short singleEnded);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLSetDigitalIOChannel(short handle, short directionOut,
																  short digitalOutPinState,
																  short enabledDigitalIn);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLSetInterval(short handle, int sampleInterval_ms, short conversionTime);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLRun(short handle, int nValues, short method);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLReady(short handle);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLStop(short handle);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static unsafe extern int HRDLGetValues(short handle, int *values, out short overflow, int no_of_values);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern int HRDLGetTimesAndValues(short handle, [Out] int[] times, [Out] int[] values, out short overflow, int noOfValues);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLGetSingleValue(short handle, short channel, short range, short conversionTime,
                                                       short singleEnded, out short overflow, out int value);
        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLCollectSingleValueAsync(short handle, short channel, short range, short conversionTime,
																 short singleEnded);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLGetSingleValueAsync(short handle, out int value, out short overflow);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLSetMains(short handle, short sixtyHertz);

        [DllImport("PicoHRDL")]
        [SuppressUnmanagedCodeSecurity]
        private static extern short HRDLGetNumberOfEnabledChannels(short handle, out short nEnabledChannels);

        private void VerifySuccess(short returnValue)
        {
            // Any result other than 1 counts as failure. The exception message is the unit's
            // SettingsError text, read through GetUnitInfo, which takes both locks.
            if (returnValue != 1)
            {
                Console.WriteLine("Getting usit info( SettingsError )");
                string err = GetUnitInfo(HRDLInfo.SettingsError);
                Console.WriteLine("Got unit info: \"" + err + "\"");
                throw new PicoException(err);
            }
        }

        public static HRDLInterface OpenUnit()
		{
            short handle;
			lock(s_syncRoot)
			{
				// Blocking open under the shared lock. A negative handle throws, 0 returns null,
				// and a positive one runs the constructor's setup.
				handle = HRDLOpenUnit();
			}
			if (handle < 0)
				throw new PicoException("Failed to open unit");
			
			if (handle == 0)
				return null;

            return new HRDLInterface(handle);
		}
        public static void OpenUnitAsync()
        {
            // A zero result is reported as an open already in progress; completion is polled with
            // OpenUnitProgress.
            int retval = HRDLOpenUnitAsync();
			if (retval == 0)
				throw new PicoException("Open operation already in progress");
		}

        public static HRDLInterface OpenUnitProgress(out int progress)
        {
            short progr, handle;
            // progress is copied out before any check, so the caller gets it even when null is
            // returned. A zero driver result or a zero handle yields null.
            int retval = HRDLOpenUnitProgress(out handle, out progr);
			progress = progr;
			if (retval == 0)
				return null;
			if (handle < 0)
				throw new PicoException("Failed to open unit");
			
            if (handle == 0)
                return null;

            return new HRDLInterface(handle);
        }

        public string GetUnitInfo(HRDLInfo info)
		{
			lock(this.syncRoot)
			{
				lock(s_syncRoot)
				{
					// Fixed 256-byte buffer. The return value is taken as the number of bytes to
					// copy, and each byte becomes the char with the same code.
					Byte[] bytes = new Byte[256];
		
					int returnValue = HRDLGetUnitInfo(handle, bytes, (short)bytes.Length, (short)info);
		
					char[] result = new char[returnValue];
		
					for (int i = 0; i < returnValue; i++)
					{
						result[i] = (char)bytes[i];
					}
		
					return new String(result);
				}
			}
		}
		
        public void Close()
		{
            // Waits up to 5 s for each lock. If either lock cannot be taken, the driver is not
            // called, handle stays unchanged and no error is reported.
            if(Monitor.TryEnter(this.syncRoot, TimeSpan.FromSeconds(5)))
			{
				if(Monitor.TryEnter(s_syncRoot, TimeSpan.FromSeconds(5)))
				{
					HRDLCloseUnit(handle);
					handle = 0;
					Monitor.Exit(s_syncRoot);
				}
				Monitor.Exit(this.syncRoot);
			}
		}

        public void GetMinMaxAdcCounts(out int minAdc, out int maxAdc, int channel)
		{
			lock(s_syncRoot)
			{
				// Holds only the shared lock, not syncRoot.
				VerifySuccess(HRDLGetMinMaxAdcCounts(handle, out minAdc, out maxAdc, (short)channel));
			}
		}

        public void SetAnalogInChannel(int channel, bool enabled, HRDLRange range, HRDLSingleEndedSetting singleEnded)
		{
			lock(this.syncRoot)
			{
				lock(s_syncRoot)
				{
					VerifySuccess(HRDLSetAnalogInChannel(handle, (short)channel, enabled ? (short)1 : (short)0, (short)range, (short)singleEnded));
				}
			}
		}

        public void SetDigitalIOChannel(HRDLDigitalIoChannel directionOut, 
                                             HRDLDigitalIoChannel digitalOutPinState,
                                             HRDLDigitalIoChannel enabledDigitalIn)
		{
			lock(this.syncRoot)
			{
				lock(s_syncRoot)
				{
					VerifySuccess(HRDLSetDigitalIOChannel(handle, 
						(short)directionOut,
						(short)digitalOutPinState,
						(short)enabledDigitalIn));
					// Recorded only after success, because VerifySuccess throws first on failure.
					this.hasAnyDigitalInputs = enabledDigitalIn != HRDLDigitalIoChannel.None;
				}
			}
		}

        public void SetInterval(TimeSpan sampleInterval, HRDLConversionTime conversionTime)
		{
			// TotalMilliseconds is truncated to int: 0.61 s becomes 610 ms and 1.5 ms becomes 1.
			// No lock is taken here.
			VerifySuccess(HRDLSetInterval(handle, (int)sampleInterval.TotalMilliseconds, (short)conversionTime));
		}

        public void Run(int nValues, HRDLBlockMethod method)
		{
			VerifySuccess(HRDLRun(handle, nValues, (short)method));
		}

        public bool Ready
		{
			get
			{
				int ready;
				lock(s_syncRoot)
				{
					// True only when the driver returns exactly 1.
					ready = HRDLReady(handle);
					return ready == 1;
				}
			}
		}

        public void WaitTillReady()
		{
			// Polls Ready with waits of 1, 2, 4 … 128 ms, then 200 ms each, and never times out.
			// Monitor.Wait releases s_syncRoot during each pause and can return early if pulsed,
			// while syncRoot stays held. Error and SettingsError are read each round and their
			// text discarded.
			int waitTime = 1;
			lock(this.syncRoot)
			lock(s_syncRoot)
			{
				while(!this.Ready)
				{
					this.GetUnitInfo(HRDLInfo.Error);
					this.GetUnitInfo(HRDLInfo.SettingsError);
					Monitor.Wait(s_syncRoot, waitTime);
					waitTime *= 2;
					if (waitTime > 200)
						waitTime = 200;
									
				}
			}
		}

        public bool WaitTillReady(TimeSpan timeout)
		{
			int waitTime = 1;
			// The budget is reduced by each nominal wait, not by measured time, and is checked
			// only before the next wait. A zero timeout therefore still waits 1 ms once. A budget
			// of 5000 ms allows 1 + 2 + … + 128 = 255 ms, then 200 ms steps until it turns
			// negative.
			int timeLeft = (int)timeout.TotalMilliseconds;
			lock(this.syncRoot)
			lock(s_syncRoot)
			{
				while(!this.Ready)
				{
					if (timeLeft < 0)
						return false;
					this.GetUnitInfo(HRDLInfo.Error);
					this.GetUnitInfo(HRDLInfo.SettingsError);
					Monitor.Wait(s_syncRoot, waitTime);
					timeLeft -= waitTime;
					waitTime *= 2;
					if (waitTime > 200)
						waitTime = 200;
				}
			}
			return true;
		}

        public void Stop()
		{
			lock(this.syncRoot)
			{
				VerifySuccess(HRDLStop(handle));
			}
		}

        public int GetTimesAndValues(int [] times, int [] values, out short overflow, int noOfValues)
		{
            int ret;
			lock(this.syncRoot)
			{
                // E.g. 4 enabled channels plus digital inputs and 10 samples need 5 * 10 = 50
                // slots in both arrays. NumEnabledChannels queries the driver for this check.
                int totalRequiredValues = (this.NumEnabledChannels + (this.hasAnyDigitalInputs ? 1 : 0)) * noOfValues;
			    if (totalRequiredValues > values.Length ||
			        totalRequiredValues > times.Length)
			    {
			        throw new ArgumentException("Length of array not sufficient to receive the requested number of data");
			    }

				// Returns the driver's result unchanged; no VerifySuccess check.
				ret = HRDLGetTimesAndValues(
					handle, 
					times,
				    values,
					out overflow,
					noOfValues);
			}
			return ret;
		}

        public int GetSingleValue(int channel, HRDLRange range, 
                                       HRDLConversionTime conversionTime, HRDLSingleEndedSetting singleEnded, 
                                       out short overflow)
		{
			int val;
			int retVal;
			lock(this.syncRoot)
			{
				retVal = HRDLGetSingleValue(handle, (short)channel, (short)range, (short)conversionTime,
																(short)singleEnded, out overflow, out val);
				// A zero result is failure here. Error info is read and discarded, and
				// PicoException is thrown without a message. Only syncRoot is held around this
				// driver call.
				if (retVal == 0)
				{
				    this.GetUnitInfo(HRDLInfo.Error);
				    throw new PicoException();
				}
			}
			return val;
		}
        /// <summary>
        /// Starts a conversion only; fetch the result with GetSingleValueAsync once Ready is true.
        /// </summary>
        public void CollectSingleValueAsync(int channel, HRDLRange range, 
            HRDLConversionTime conversionTime, HRDLSingleEndedSetting singleEnded)
        {
			lock(s_syncRoot)
			{
				VerifySuccess(HRDLCollectSingleValueAsync(handle, (short)channel, (short)range, (short)conversionTime,
     				(short)singleEnded));
			}
        }
        public int GetSingleValueAsync(out short overflow)
        {
			int val;
			lock(s_syncRoot)
			{
				VerifySuccess(HRDLGetSingleValueAsync(handle, out val, out overflow));
			}
			return val;

            
        }

        public int? GetSingleValueCareful(int channel, HRDLRange range, 
                            HRDLConversionTime conversionTime, HRDLSingleEndedSetting singleEnded, out short overflow)
        {
            // The conversion is started before the locks are taken. The wait and the fetch then
            // run with both locks held. On a 5 s timeout it returns null with overflow 0.
            this.CollectSingleValueAsync(channel, range, conversionTime, singleEnded);
            lock(this.syncRoot)
            lock(s_syncRoot)
            {
            if (!this.WaitTillReady(TimeSpan.FromSeconds(5)))
            {
                overflow = 0;
                return null;
            }
            int val = GetSingleValueAsync(out overflow);
                return val;
            }
        }

        /// <summary>
        /// Write-only; each assignment is sent to the driver and checked.
        /// </summary>
        public HRDLMainsFrequency Mains
        {
            set
            {
				lock(s_syncRoot)
				{
                	VerifySuccess(HRDLSetMains(handle, (short)value));
            	}
            }
        }

        public int NumEnabledChannels
        {
            get
            {
                // Queried from the driver on each access, not cached.
                short val;
				lock(this.syncRoot)
				{
					lock(s_syncRoot)
					{
						VerifySuccess(HRDLGetNumberOfEnabledChannels(handle, out val));
						return val;
					}
				}
            }
        }

        internal static void Test3()
        {
            try
            {
                // Raw open and close bypassing the wrapper; prints the handle and closes it only
                // when it is positive.
                short handle = HRDLOpenUnit();
                Console.WriteLine("Handle: " + handle);
                if (handle >= 1)
                    HRDLCloseUnit(handle);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        static void Beh()
        {
            while (true) ;
        }

        internal static void Test2()
        {
            try
            {
                ThreadEx Beh2 = new ThreadEx(Beh);
				Beh2.Priority = ThreadPriority.Highest;
                Beh2.Start();

                // Nothing is opened until a line is entered on the console.
                Console.ReadLine();

                Console.WriteLine("Open unit");
                HRDLInterface unit = HRDLInterface.OpenUnit();
                if (unit != null)
                {
                    Console.WriteLine("Found unit!");
                    Console.WriteLine("Setting mains frequency");
                    unit.Mains = HRDLMainsFrequency._50Hz;
                    // Enables channels 1 to 8 and disables the rest, then runs 100 rounds of
                    // blocking single readings, printing the elapsed seconds and the eight raw
                    // values per round.
                    int enabledChannels = 8;
                    for (int i = 0; i < enabledChannels; i++)
                    {
                        Console.WriteLine("Setting up channel " + (i + 1));
                        unit.SetAnalogInChannel(i + 1, true, HRDLRange._1250mV, 
                            HRDLSingleEndedSetting.SingleEnded);
                    }
                    int numChannels = unit.NumChannels;
                    for (int i = enabledChannels; i < numChannels; i++)
                    {
                       Console.WriteLine("Setting up channel " + (i + 1) );
						unit.SetAnalogInChannel(i + 1, false, HRDLRange._1250mV, 
                            HRDLSingleEndedSetting.SingleEnded);
                    }
                    Console.WriteLine("Getting number of enabled channels");
                    int channels = unit.NumEnabledChannels;
                    Console.WriteLine("NumEnabledChannels: " + channels);
                    Console.WriteLine("Setting interval");
                    unit.SetInterval(
                        TimeSpan.FromSeconds(0.61), 
                        HRDLConversionTime._60ms);

                    AbsTime start = AbsTime.Now;
                    for (int i = 100; i > 0; i--)
                    {
                        Console.WriteLine("Getting values");
                        short overflow;
                        int[] vals = new int[enabledChannels];
                        for (int cno = 0; cno < enabledChannels; cno++)
                        {
                            vals[cno] = unit.GetSingleValue(cno + 1, HRDLRange._1250mV,
                                HRDLConversionTime._60ms, HRDLSingleEndedSetting.SingleEnded, out overflow);
                        }
                        AbsTime now = AbsTime.Now;
                        Console.Write("(" + (now-start).TotalSeconds + "):");
                        for (int cno = 0; cno < enabledChannels; cno++)
                        {
                            if (cno != 0)
                                Console.Write(",");
                            Console.Write(vals[cno]);
                        }
                        Console.WriteLine("");
                    }

                    Console.WriteLine("Closing");
                    unit.Close();
                    Console.WriteLine("Done");
                }
                else
                {
                    Console.WriteLine("Found no unit");
                }
            }
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			
			}
        }
        internal static void Test()
	{
	}
    }
}
