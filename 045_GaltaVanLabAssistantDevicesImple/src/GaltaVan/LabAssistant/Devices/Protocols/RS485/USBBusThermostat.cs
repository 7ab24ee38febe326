/*
 * Talks to a thermostat controller over a USB pipe interface. Each exchange opens the pipe, writes
 * a 20-byte little-endian header of five 32-bit words, reads a reply whose 32-bit status sits at
 * byte 8, and closes the pipe again, all under lock(this). Open probes the device with one
 * input-data read, loads saved settings from the device's paged flash into ControlSettings, sends
 * them back as one packet, sends a time-reset command and starts a background Poll loop that reads
 * measurements and raises the polled event. Setters change ControlSettings under controlLock, send
 * the whole settings packet, and then StoreSettings writes gzip-compressed DataSet XML into
 * consecutive 264-byte flash pages. Getters read only the cached ControlSettings, and
 * GetControlData returns a copy of the latest decoded measurements.
 */
using System;
using System.Text;
using System.Threading;
using TAM4USBDeviceControlLib;
using GaltaVan;
using GaltaVan.Util;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Globalization;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485
{
    /// <summary>
    /// Holds one device handle and one device name. The four pipe methods serialize on lock(this),
    /// and the Poll thread waits on that same monitor, so Close can wake it with Monitor.Pulse.
    /// controlSettings has its own controlLock. Every path in this class that needs both locks
    /// takes controlLock first and then lock(this) inside WriteControlSettings or WriteDataFlash,
    /// never the reverse order.
    /// </summary>
    public class USBBusThermostat
    {
        /// <summary>
        /// Command codes go into word 2 of the request header. Numbering starts at 1, so
        /// WRITE_STORAGE_PAGE is 1, READ_STORAGE_PAGE 2, GET_INPUT_DATA 5 and SET_CONTROL_SETTINGS
        /// 6, and SYNCH_ADCS is 7. This class sends only those four named codes.
        /// </summary>
        public enum Commands : uint
	    {
		    WRITE_STORAGE_PAGE = 1,
		    READ_STORAGE_PAGE,
		    VALIDATE_FLASH_DOWNLOAD,
		    START_FLASH_UPDATE,
		    GET_INPUT_DATA,
		    SET_CONTROL_SETTINGS,
            SYNCH_ADCS,
	    };//Commands;

        /// <summary>
        /// Values for ControlSettings.Command, which travels in the last 12 bytes of the settings
        /// packet. ResetTime is 1, and the setters send 0 in that slot.
        /// </summary>
        public enum TAMThermostatCommands : uint
        {
            ResetTime = 1,
        }

        /// <summary>
        /// Read back from bytes 8–11 of every reply. Only OkReturnStatus (0) lets a multi-step
        /// exchange continue. The other names count up from NAKReturnStatus = 1, so TempOutOfRange
        /// is 5. A device value outside this list still casts to the enum without an exception.
        /// </summary>
        public enum USBPacketStatus : uint
        {
            OkReturnStatus = 0,
            NAKReturnStatus = 1,
            USBErrorReturnStatus,
            FlashDownloadNotValidStatus,
            ControlMovingInWrongDirection,
            TempOutOfRange,
        }

        /// <summary>
        /// Payload bytes per flash page. WriteDataFlash sends this many bytes of the page and
        /// announces 12 + 264 = 276 in its header. It has to stay equal to DATA_FLASH_PAGE_SIZE,
        /// which sizes the buffers that fill and read those pages.
        /// </summary>
        public static UInt32 STORAGE_PAGE_SIZE = 264;

        /// <summary>
        /// Added to every page number passed to WriteDataFlash and ReadDataFlash. Settings page 0
        /// is device page 1024, page 1 is device page 1025, and so on.
        /// </summary>
        public static UInt32 FIRST_SETTINGS_STORAGE_PAGE = 1024;

        /// <summary>
        /// Placed in header word 1 of the input-data and control-settings requests. The setters
        /// that send a packet also copy it into ControlSettings.TAM_THERM_Sig.
        /// </summary>
        private const UInt32 TAM_THERMISTOR_SIGNATURE = 0x0f0ff0f0;

        /// <summary>
        /// Expected reply length for GET_INPUT_DATA: 12 header bytes, plus 27 doubles of 8 bytes
        /// (216), plus a 4-byte Error word, which gives 232. ReadCurrentData rejects a reply of any
        /// other length.
        /// </summary>
        private static UInt32 inputDataPacketSize = 232;


        /// <summary>
        /// Decoded measurements from one GET_INPUT_DATA reply, in reply order. AbsoluteTime is the
        /// exception, because it is computed locally. HeaterOutput, PumpDAC, BathBoxHeater,
        /// InnerCoolerOutput and OuterCoolerOutput are multiplied by 100 as they are decoded.
        /// </summary>
        public struct ControlData
        {
            /// <summary>
            /// Elapsed device time, taken as seconds when absTimeStart is anchored.
            /// </summary>
            internal double Time;
            internal double AbsoluteTime;
            //ADC values converted to temperature      
            internal double BathTop;
            internal double BathBottom;
            internal double RTSensor;
            //ADC values converted to temperature
            internal double Therm1;
            internal double Therm2;
            internal double Therm3;
            internal double Therm4;
            internal double Therm5;
            internal double BathBoxTemp;
            internal double CalBoxTemp;
            internal double AmbientTemp;
            //ADC values that are not converted to temperatures
            internal double ValvePosVoltage;
            internal double HeaterOutput;
            internal double PumpSpeed;
            internal double PumpDAC;
            internal double BathBoxHeater;
            //Other
            internal double CoolerFan1Speed;
            internal double CoolerFan2Speed;
            internal double ChassisFan1Speed;
            internal double ChassisFan2Speed;
            internal double InnerCoolerOutput;
            internal double OuterCoolerOutput;
            //Alternate thermistor readings
            internal double BathBottomFullRangeTherm;
            internal double BathBottomAltADCTherm1;
            internal double BathBottomAltADCTherm2;
            internal double BathBottomAltRangeTherm;
            //Error codes
            internal uint Error;
        }//ControlData;

		/// <summary>
		/// Names for the codes 0, 1 and 2, in declaration order. ControlData.Error holds the raw
		/// uint and is not cast to this type here.
		/// </summary>
		public enum ControlErrors_t:uint
		{
			eNoControlError,
			ePumpMotorError,
            eInvalidTemp
		}

        /// <summary>
        /// In-memory image of the settings packet, serialized by WriteControlSettings field by
        /// field in declaration order. Two 4-byte words sit at 0 and 4, then 29 doubles from 8 to
        /// 239, then eight Int32 flags from 240 to 271. Command, CommandParam1 and CommandParam2
        /// follow at 272, 276 and 280, for 284 bytes in total.
        /// </summary>
        internal struct ControlSettings
        {
            /// <summary>
            /// Its slot at offsets 0–3 is filled with zero bytes by WriteControlSettings rather
            /// than taken from this field.
            /// </summary>
            internal uint            Checksum;
            /// <summary>
            /// Sent at offsets 4–7. The packet-sending setters set it to TAM_THERMISTOR_SIGNATURE.
            /// It stays 0 until one of them or ResetTime runs, and that includes the settings write
            /// in Open, which comes before ResetTime.
            /// </summary>
            internal uint            TAM_THERM_Sig;
            //
            internal double          FineHeaterControl;
            internal double          CourseHeaterControl;
            internal double          InnerCoolerControl;
            internal double          OuterCoolerControl;
            internal double          ValveDAC;
            internal double          PumpDAC;
            internal double          BathBoxHeater;
            internal double          CalBoxHeater;
            //HEATER
            internal double          HeaterPID_SetPoint;
            //Low
            internal double          HeaterPID_Low_P;
            internal double          HeaterPID_Low_I;
            internal double          HeaterPID_Low_D;
            //High
            internal double          HeaterPID_High_P;
            internal double          HeaterPID_High_I;
            internal double          HeaterPID_High_D;

            internal double          HeaterPID_LowThreshold;
            internal double          HeaterPID_HighThreshold;
            //PUMP
            internal double          PumpPID_SetPoint;
            internal double          PumpPID_P;
            internal double          PumpPID_I;
            internal double          PumpPID_D;
            //BathBox            
            internal double          BathBoxPID_SetPoint;
            internal double          BathBoxPID_P;
            internal double          BathBoxPID_I;
            internal double          BathBoxPID_D;
            //Coolers            
            internal double          CoolersPID_SetPoint;
            internal double          CoolersPID_P;
            internal double          CoolersPID_I;
            internal double          CoolersPID_D;
            //
            internal Int32           bManualHeaterControl;
            internal Int32           bOverflowPumpOn;
            internal Int32           bManualPumpControl;
            internal Int32           bCoolingFans;      
            internal Int32           bBuzzer;
            internal Int32           bUseAltADC;
            internal Int32           bManualCoolersControl;
            internal Int32           bEnableHighTempHeaterPIDSettings;
            /// <summary>
            /// Persists between writes, so every packet-sending setter resets it and both
            /// parameters to 0. Without that, a ResetTime command left here would go out again with
            /// the next packet.
            /// </summary>
            internal uint            Command;
            internal uint            CommandParam1;
            internal uint            CommandParam2;
        };
        #region Membership Data

        private const int NumUniqueSubsets = 21;
        /// <summary>
        /// The same 264 as STORAGE_PAGE_SIZE, but as a compile-time constant so the other constant
        /// sizes below can use it. It also sizes dataFlashPage and sets the page-fill limit in the
        /// flash writer and reader.
        /// </summary>
        private const int DATA_FLASH_PAGE_SIZE = 264;
        /// <summary>
        /// 276 bytes: the 12-byte reply header plus one page. ReadDataFlash requests exactly this
        /// reply length and requires it. WriteControlSettings also uses it as the CommandParam1
        /// offset.
        /// </summary>
        protected const uint ReadStoragePageDataPacketSize = DATA_FLASH_PAGE_SIZE + 12;
        /// <summary>
        /// First word of settings page 0. LoadSettingsFromFlash rejects the image when it differs.
        /// </summary>
        private const uint UNIQUE_FLASH_HEADER = 0x01011010;
        private const double GraphNull = -1.7976931348623157E+308;
        /// <summary>
        /// One row per setting, keyed by the pair (Section, Name), with the value stored as text.
        /// </summary>
        private const string settingsTableName = "tamThermSettingsTable";
        /// <summary>
        /// 284 bytes: the full settings packet. It is announced in the header's size word and used
        /// as the packet buffer length, and the last field ends at 280 + 4 = 284.
        /// </summary>
        private const uint WriteBufferSize = DATA_FLASH_PAGE_SIZE + 12 + 8;
        #endregion

        #region Events

        /// <summary>
        /// Raised on the Poll thread after each read that returns true with OkReturnStatus.
        /// Handlers run synchronously, so the next wait does not begin until they return.
        /// </summary>
        public event PolledEventHandler polled;
        public event LostConnectionEventHandler lostConnection;

        #endregion

        #region Private Members

        /// <summary>
        /// Passed to every OpenPipe call. Open sets it before its first exchange.
        /// </summary>
        private string deviceName = "";

        /// <summary>
        /// Driver object used for all pipe calls. OpenPipe, WritePipe and ReadPipe are treated as
        /// successful only when they return 0.
        /// </summary>
        private TAM4USBDeviceControlLib.ITAM4USBDevice device;

        /// <summary>
        /// Set from the OpenPipe result at the start of each exchange. That exchange's finally
        /// checks it to decide whether to call ClosePipe.
        /// </summary>
        private bool bPipeOpen;
        private int monitorCount;
        /// <summary>
        /// Set true by Open after a successful probe read, and set false when Poll's loop ends.
        /// LoadSettings and StoreSettings do nothing while it is false.
        /// </summary>
        private bool bConnected;
        /// <summary>
        /// Keeps Start from launching a second Poll thread. Close sets it false.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Set by Close, including when Poll itself calls Close after a failed read. Poll checks it
        /// before and after each wait and leaves its loop when it is set.
        /// </summary>
        private bool shouldTerminate;

        private GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4ThermostatServerDevice owner;

        /// <summary>
        /// The local moment that matches device Time 0. Null means the next successful
        /// ReadCurrentData computes it.
        /// </summary>
        private AbsTime? absTimeStart = null;

        /// <summary>
        /// The setters and getters guard it with controlLock. LoadSettings fills it without taking
        /// that lock, and WriteControlSettings reads every field to build the packet.
        /// </summary>
        internal ControlSettings controlSettings;
        private Object controlLock = new Object();

        /// <summary>
        /// Cursor for the paged flash writer. pageNumber is the settings page being filled, and
        /// currentIndexIntoFlashPage is the next free byte in dataFlashPage. InitializeFlash resets
        /// both.
        /// </summary>
        private UInt32 pageNumber;
        private UInt32 currentIndexIntoFlashPage;
        /// <summary>
        /// Used as the write buffer by SaveSettingsToFlash. While loading, it is replaced by each
        /// 264-byte page that ReadDataFlash returns.
        /// </summary>
        private byte[] dataFlashPage;
        /// <summary>
        /// Rebuilt by StoreSettings before each save and replaced by LoadSettingsFromFlash. While
        /// it is null, LoadValue returns its defaults.
        /// </summary>
        private DataSet settingsDataSet;
        private byte[] compressedBytes;
        /// <summary>
        /// Latest decoded measurements. ReadCurrentData writes it and GetControlData reads it, both
        /// under lock(this).
        /// </summary>
        private ControlData inputData;
        #endregion

        /// <summary>
        /// Returns a copy of the struct taken under lock(this), so a caller never sees a reading
        /// that is only half decoded. The call waits while any USB exchange holds the lock.
        /// </summary>
        public ControlData GetControlData() 
        {
            lock ( this ) 
            {
                System.Console.WriteLine("GetControlData: EnterLock");
                return inputData;
            }
        }
        /// <summary>
        /// Stores the owner and the device only. No I/O happens until Open.
        /// </summary>
        public USBBusThermostat(GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4ThermostatServerDevice owner, TAM4USBDeviceControlLib.ITAM4USBDevice device) 
        {
            this.owner = owner;
            this.device = device;
        }
        #region Public Methods

        /// <summary>
        /// Runs Poll on a new ThreadEx unless one is already running. Open calls it last, after the
        /// settings are written and the time is reset.
        /// </summary>
        internal void Start()
        {
            System.Console.WriteLine("USBBus.Start called");

            if (isRunning)
                return;

            isRunning = true;
            // Cleared before the thread starts, so a flag left by an earlier Close does not make
            // the new loop exit at once.
            shouldTerminate = false;
            ThreadEx test = new ThreadEx(new System.Threading.ThreadStart(Poll));
            test.Start();
            System.Console.WriteLine("USBBus.Start returned");
        }

        /// <summary>
        /// Stops polling without touching the USB device. The flag is set before the lock is taken,
        /// and Pulse wakes a Poll thread blocked in Monitor.Wait so it sees the flag at once
        /// instead of after its one-second timeout.
        /// </summary>
        public void Close()
        {
            shouldTerminate = true;
            lock ( this )
            {
                System.Console.WriteLine("Close: EnterLock");
                Monitor.Pulse( this );
                isRunning = false;
            }
            System.Console.WriteLine("Close: LeaveLock");
        }

        /// <summary>
        /// True from a successful Open until the Poll loop exits.
        /// </summary>
        public bool IsConnected()
        {
            return bConnected;
        }


        /// <summary>
        /// Connects in a fixed order: probe read, LoadSettings, WriteControlSettings to push the
        /// loaded values, ResetTime, then Start. If the settings write fails it returns early,
        /// without resetting time or polling, and bConnected stays true.
        /// </summary>
        public void Open(string deviceName)
        {

            try
            {
                this.deviceName = deviceName;

                bPipeOpen = false;


                Thread.Sleep( 1000 );

                USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

                // The probe has to succeed at the driver level and also return OkReturnStatus.
                // Either failure counts as no connection.
                if ( ReadCurrentData( ref Status ) && Status == USBPacketStatus.OkReturnStatus )
                {
                    bConnected = true;

                    // Must follow bConnected = true, because LoadSettings does nothing while
                    // bConnected is false. If the flash load fails, LoadValue falls back to the
                    // defaults written in LoadSettings.
                    LoadSettings(); // load from EEPROM on TAM

                    // Status is passed by value, so what the method reads into it never reaches
                    // this variable. Only the bool return decides here.
                    if ( !WriteControlSettings( Status ) )
                        return;

                    // Clears absTimeStart after a successful command write, so the first polled
                    // reading re-anchors AbsoluteTime to the device Time reported from then on.
                    ResetTime();

                    Start(); // Starts polling.
                }
                else
                {
                    // Unable to read data, connection not made.
                    System.Console.WriteLine("USBBus.Close being called from USBBus.Open");
                    // At this point Close only sets shouldTerminate and clears isRunning.
                    Close();
                }
            }
            finally
            {
                if ( bPipeOpen )
                    device.ClosePipe();
            }
        }


        /// <summary>
        /// Sets the alternate-ADC flag through the normal setter, which also sends the settings
        /// packet and rewrites the flash image. It then reads the cached flag back.
        /// </summary>
        public void Test()
        {
            bool test = false;
            SetUseAltADC(true);
            GetUseAltADC(out test);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Writes one settings page in two exchanges within one pipe session. First comes a header
        /// with WRITE_STORAGE_PAGE, size 276 and the device page, answered by a 12-byte status.
        /// Only if that status is OK does it send a 276-byte packet, a zero 12-byte header plus the
        /// first 264 bytes of pageData, answered by a second 12-byte status. The bool reflects
        /// driver errors only; a non-OK device status comes back through the status parameter.
        /// </summary>
        public bool WriteDataFlash(UInt32 pageAddress, Byte[] pageData, ref USBPacketStatus status)
        {
            // Example: pageAddress 2 becomes device page 1026.
            UInt32 deviceAddress = pageAddress + FIRST_SETTINGS_STORAGE_PAGE;
            // Header word 0 stays 0, and word 1 is set to 0 here. The input-data and settings
            // headers put the signature in word 1 instead.
            UInt32[] tempBuff = new UInt32[5];

            tempBuff[1] = 0;
            tempBuff[2] = (UInt32)Commands.WRITE_STORAGE_PAGE;
            // 276 = 12 header bytes + 264 page bytes, the length of the second write.
            tempBuff[3] = 12 + STORAGE_PAGE_SIZE; //size
            tempBuff[4] = deviceAddress;

            byte[] buff = Convert32To8Array( tempBuff );

            UInt32 driverError = 0;

            lock ( this )
            {
                System.Console.WriteLine("WriteDataFlash: EnterLock");
                bPipeOpen = device.OpenPipe( this.deviceName ) == 0;

                try 
                {
                    if ( bPipeOpen ) 
                    {
                        driverError = device.WritePipe( buff ); // PIPE 1: header

                        if ( driverError == 0 ) 
                        {
                            object receivedBuffer = null;

                            // 0x0C = 12 bytes: the reply header, whose third word is the status.
                            driverError = device.ReadPipe( 0x0C, ref receivedBuffer ); // READ HEADER

                            if ( driverError == 0 ) 
                            {
                                Array receivedArray = ( Array )receivedBuffer;

                                status = ( USBPacketStatus )BitConverter.ToUInt32( ( byte[] )receivedArray, 8 );

                                if ( status == USBPacketStatus.OkReturnStatus ) 
                                {
                                    // The second packet is three zero words, because
                                    // Convert32To8Array of a zeroed array gives 12 zero bytes,
                                    // followed by the page. pageData needs at least 264 bytes, or
                                    // CopyBytes throws inside the lock; the finally still closes
                                    // the pipe.
                                    buff = new byte[12 + STORAGE_PAGE_SIZE];
                                    tempBuff = new UInt32[3];
                                    tempBuff[1] = 0;
                                    CopyBytes( buff, Convert32To8Array( tempBuff ), 0, 12 );
                                    CopyBytes( buff, pageData, 12, STORAGE_PAGE_SIZE );

                                    driverError = device.WritePipe( buff ); // PIPE 2: page data

                                    if ( driverError == 0 ) 
                                    {
                                        driverError = device.ReadPipe( 0x0C, ref receivedBuffer ); // READ PAGE STATUS

                                        if ( driverError == 0 ) 
                                        {
                                            receivedArray = ( Array )receivedBuffer;
                                            status = ( USBPacketStatus )BitConverter.ToUInt32( ( byte[] )receivedArray, 8 );
                                        }
                                    }
                                    else 
                                    {
                                        driverError |= 0x01;
                                    }
                                }
                            }
                            else 
                            {
                                driverError |= 0x01;
                            }
                        }
                    }
                }
                finally 
                {
                    if ( bPipeOpen ) 
                    {
                        device.ClosePipe();
                    }
                }
            }
            System.Console.WriteLine("WriteDataFlash: LeaveLock");

            return driverError == 0;
        }

        /// <summary>
        /// Reads one settings page. It sends a READ_STORAGE_PAGE header with size 0 and the device
        /// page, then reads one 276-byte reply. With OK status and the exact length, it strips the
        /// 12-byte header and returns the 264 payload bytes in pageData. On every other path
        /// pageData stays null.
        /// </summary>
        public bool ReadDataFlash(UInt32 pageAddress, ref byte[] pageData, ref USBPacketStatus status)
        {
            pageData = null;

            UInt32 deviceAddress = pageAddress + FIRST_SETTINGS_STORAGE_PAGE;
            UInt32[] tempBuff = new UInt32[5];

            tempBuff[1] = 0;
            tempBuff[2] = (UInt32)Commands.READ_STORAGE_PAGE;
            tempBuff[3] = 0; // Size set to 0 because we are not transmitting data?
            tempBuff[4] = deviceAddress;

            byte[] buff = Convert32To8Array(tempBuff);
            UInt32 driverError = 0;

            lock (this)
            {
                System.Console.WriteLine("ReadDataFlash: EnterLock");
                bPipeOpen = device.OpenPipe(this.deviceName) == 0;

                try
                {
                    if (bPipeOpen)
                    {
                        driverError = device.WritePipe(buff);

                        if (driverError == 0)
                        {
                            Array receivedArray = null;

                            object receivedBuffer = null;

                            // One read returns header and page together, so there is no separate
                            // status exchange as in WriteDataFlash.
                            driverError = device.ReadPipe(ReadStoragePageDataPacketSize, ref receivedBuffer);   

                            if (driverError == 0)
                            {
                                receivedArray = (Array)receivedBuffer;
                                status = (USBPacketStatus)BitConverter.ToUInt32((byte[])receivedArray, 8);

                                // With a non-OK status the method still returns true, but pageData
                                // stays null. LoadSettingsFromFlash then fails on the null page,
                                // and its catch returns false.
                                if (status == USBPacketStatus.OkReturnStatus)
                                {
                                    // A reply of the wrong length is reported as a driver failure
                                    // by setting bit 0.
                                    if (receivedArray.Length == ReadStoragePageDataPacketSize)
                                    {
                                        byte[] receivedOutputBuffer = (byte[])receivedArray;
                                        pageData = new byte[receivedOutputBuffer.Length - 12];

                                        // Copies reply bytes 12..275 into pageData 0..263.
                                        for (int i = 0; i < receivedOutputBuffer.Length - 12; i++)
                                        {
                                            pageData[i] = receivedOutputBuffer[i + 12];
                                        }
                                    }
                                    else
                                    {
                                        driverError |= 0x01;
                                    }
                                }
                            }
                            else
                            {
                                driverError |= 0x01;
                            }
                        }
                    }
                }
                finally
                {
                    if (bPipeOpen)
                    {
                        device.ClosePipe();
                    }
                }

            }
            System.Console.WriteLine("ReadDataFlash: LeaveLock");

            return (driverError == 0);
        }

        #region Settings

        /// <summary>
        /// Starts a new settings image at page 0, byte 0. dataFlashPage itself is allocated by
        /// SaveSettingsToFlash.
        /// </summary>
        private void InitializeFlash()
        {
            pageNumber = 0;
            currentIndexIntoFlashPage = 0;
        }

        /// <summary>
        /// Appends four bytes in BitConverter's machine byte order. A full page is written before
        /// the append, not after, so the last page is written only by FinalizeFlashWrite. Only the
        /// two header words use this method, at offsets 0 and 4 of page 0, so a value never crosses
        /// a page boundary.
        /// </summary>
        private void AddUInt32ToFlash(UInt32 value)
        {
            if (currentIndexIntoFlashPage >= DATA_FLASH_PAGE_SIZE)
            {
                USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

                // Each page write in a save waits 100 ms first, so a 10-page save spends at least
                // one second in these pauses.
                System.Threading.Thread.Sleep(100);

                // A failed page write aborts the save by exception. SaveSettingsToFlash catches it
                // and returns false, and pages written earlier keep their new contents.
                if (!WriteDataFlash(pageNumber, dataFlashPage, ref Status))
                    throw new Exception("Unable to write value to flash.");

                pageNumber++;
                currentIndexIntoFlashPage = 0;
            }

            byte[] byteVal = BitConverter.GetBytes(value);

            CopyBytes(dataFlashPage, byteVal, currentIndexIntoFlashPage, 4);

            currentIndexIntoFlashPage += 4;
        }

        /// <summary>
        /// Same page-flush rule as AddUInt32ToFlash, one byte at a time. Example: after the 8
        /// header bytes, compressed byte 255 lands at offset 263. The call for byte 256 writes page
        /// 0, moves to page 1 and stores that byte at offset 0.
        /// </summary>
        private void AddByteToFlash(byte value)
        {
            if (currentIndexIntoFlashPage >= DATA_FLASH_PAGE_SIZE)
            {
                USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

                System.Threading.Thread.Sleep(100);

                if (!WriteDataFlash(pageNumber, dataFlashPage, ref Status))
                    throw new Exception("Unable to write value to flash.");

                pageNumber++;
                currentIndexIntoFlashPage = 0;
            }

            dataFlashPage[currentIndexIntoFlashPage] = value;

            currentIndexIntoFlashPage++;
        }

        /// <summary>
        /// Writes the partly filled last page. Bytes past currentIndexIntoFlashPage still hold data
        /// from the page before, and the length word in page 0 tells the loader where to stop.
        /// </summary>
        private void FinalizeFlashWrite()
        {
            if (currentIndexIntoFlashPage > 0)
            {
                USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

                System.Threading.Thread.Sleep(100);

                if (!WriteDataFlash(pageNumber, dataFlashPage, ref Status))
                    throw new Exception("Unable to write value to flash.");
            }
        }

        /// <summary>
        /// Serializes settingsDataSet as XML with its schema, through GZip, into memory. It then
        /// writes the image (header word, byte count, compressed bytes) across consecutive pages
        /// from page 0. It returns false when there is no DataSet, when the image exceeds 128 KiB,
        /// or when any page write fails. Example: 600 compressed bytes make 608 bytes in all: pages
        /// 0 and 1 full (528 bytes) and 80 bytes in page 2.
        /// </summary>
        private bool SaveSettingsToFlash()
        {
            if (settingsDataSet == null)
                return false;

            try
            {
                dataFlashPage = new byte[DATA_FLASH_PAGE_SIZE];

                using (MemoryStream fileMemoryStream = new MemoryStream(3000))
                {
                    // The GZipStream has to be disposed before ToArray so its final block is
                    // flushed into the MemoryStream. ToArray still works after that stream has
                    // been closed.
                    using (GZipStream settingsStream = new GZipStream(fileMemoryStream, CompressionMode.Compress))
                    {
                        settingsDataSet.WriteXml(settingsStream, XmlWriteMode.WriteSchema);
                    }
                    compressedBytes = fileMemoryStream.ToArray();
                }

                if (this.compressedBytes == null)
                    throw new Exception("Invalid settings byte array.");

                int numSettingsBytes = compressedBytes.Length;

                // 128 × 1024 = 131072 bytes. With the 8 header bytes that fills up to 497 pages of
                // 264 bytes.
                if (numSettingsBytes > (128 * 1024) || numSettingsBytes < 0)
                    throw new Exception("Settings too large to write to flash.");

                InitializeFlash();
                AddUInt32ToFlash(UNIQUE_FLASH_HEADER);
                AddUInt32ToFlash((UInt32)numSettingsBytes);

                foreach (byte byteVal in compressedBytes)
                {
                    AddByteToFlash(byteVal);
                }

                FinalizeFlashWrite();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses SaveSettingsToFlash. It reads page 0, checks the header word, takes the byte
        /// count from bytes 4–7 and copies that many bytes starting at offset 8, fetching the next
        /// page whenever the index reaches 264. The bytes are then gunzipped into a fresh DataSet
        /// with ReadSchema. On any failure it returns false, and settingsDataSet is either
        /// unchanged (failure before CreateSettingsDataSet) or a new DataSet that may lack the
        /// settings table.
        /// </summary>
        private bool LoadSettingsFromFlash()
        {
            USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

            try
            {
                UInt32 pageNum = 0;

                if (!ReadDataFlash(pageNum, ref dataFlashPage, ref Status))
                    throw new Exception("Unable to read flash page.");

                UInt32 dataType = BitConverter.ToUInt32(dataFlashPage, 0);
                // Example: a stored count of 600 takes 256 bytes from page 0 (offsets 8–263), 264
                // from page 1 and 80 from page 2.
                int numSettingsBytes = (int)BitConverter.ToUInt32(dataFlashPage, 4);

                if (dataType != UNIQUE_FLASH_HEADER)
                    throw new Exception("Invalid flash signature.");

                int index = 8;
                byte[] bytes = new byte[numSettingsBytes];

                for (int i = 0; i < numSettingsBytes; i++)
                {
                    if (index >= DATA_FLASH_PAGE_SIZE)
                    {
                        pageNum++;

                        if (!ReadDataFlash(pageNum, ref dataFlashPage, ref Status))
                            throw new Exception("Unable to read flash page.");

                        index = 0;
                    }

                    bytes[i] = dataFlashPage[index];
                    index++;
                }

                // Built over exactly numSettingsBytes and read-only, so the decompressor sees only
                // the stored image and never any trailing page bytes.
                MemoryStream ms = new MemoryStream(bytes, 0, numSettingsBytes, false, true);

                // A new DataSet replaces the old one before reading, so loaded rows never merge
                // with rows built earlier.
                CreateSettingsDataSet();
                GZipStream gzs = new GZipStream(ms, CompressionMode.Decompress, false);
                settingsDataSet.ReadXml(gzs, XmlReadMode.ReadSchema);
                gzs.Close();
                ms.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up (Section, Name) and converts the stored text to the type of the Value default.
        /// It returns the default when there is no DataSet, no table or no row, and when conversion
        /// throws FormatException or InvalidCastException; other exceptions propagate. Value cannot
        /// be null, because its runtime type is read first.
        /// </summary>
        internal object LoadValue(ref DataSet settingsDataSet, string Section, string Name, object Value)
        {
            object outValue = Value;

            try
            {
                // The default's runtime type picks the conversion, which is why callers pass 25d
                // or 1.0 for doubles and false for flags. A default written as 0 would be treated
                // as Int32.
                Type expectedType = Value.GetType();

                if (settingsDataSet != null)
                {
                    DataTable settingsTable = settingsDataSet.Tables[settingsTableName];

                    if (settingsTable != null)
                    {
                        DataRow settingsRow = settingsTable.Rows.Find(new object[] { Section, Name });

                        if (settingsRow != null)
                        {
                            Value = settingsRow["Value"];
                        }
                    }
                }

                // Doubles are converted only from a string. When no row is found, Value is still
                // the boxed default double and passes through unchanged.
                if ((expectedType.Equals(System.Type.GetType("System.Double"))) &&
                    (Value.GetType().Equals(System.Type.GetType("System.String"))))
                {
                    Value = Tools.ConvertEnUSStrToDouble((string)Value);
                }
                else if (expectedType.Equals(System.Type.GetType("System.Int32")))
                {
                    Value = Convert.ToInt32(Value);
                }
                else if (expectedType.Equals(System.Type.GetType("System.Byte")))
                {
                    Value = Convert.ToByte(Value);
                }
                else if (expectedType.Equals(System.Type.GetType("System.Boolean")))
                {
                    // StoreSettings saves the Int32 flags as "0" or "1", and those map straight to
                    // false and true here. Other text goes through Convert.ToBoolean, and text it
                    // cannot parse falls back to the default through the FormatException catch.
                    string boolStr = Value.ToString().ToLower();

                    if (boolStr.CompareTo("0") == 0)
                        return false;
                    else if (boolStr.CompareTo("1") == 0)
                        return true;
                    else
                        Value = Convert.ToBoolean(boolStr);
                }
            }
            catch (FormatException)
            {
                return outValue;
            }
            catch (InvalidCastException)
            {
                return outValue;
            }

            return Value;
        }

        /// <summary>
        /// Every value is stored as its invariant-culture text, so a double uses a dot as the
        /// decimal separator, matching the en-US rules LoadValue parses doubles with.
        /// </summary>
        internal void SaveValue(ref DataSet settingsDataSet, string Section, string Name, object Value)
        {
            // Does nothing without a DataSet or without the table. StoreSettings creates both
            // right before saving.
            if (settingsDataSet != null)
            {
                DataTable settingsTable = settingsDataSet.Tables[settingsTableName];

                if (settingsTable != null)
                {
                    // Updates the row if the key pair exists, otherwise adds one. The primary key
                    // set by CreateSettingsTable allows only one row per pair.
                    DataRow settingsRow = settingsTable.Rows.Find(new object[] { Section, Name });

                    if (settingsRow != null)
                    {
                        settingsRow["Value"] = Convert.ToString(Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        DataRow newRow = settingsTable.NewRow();

                        newRow["Section"] = Section;
                        newRow["Name"] = Name;
                        newRow["Value"] = Convert.ToString(Value, CultureInfo.InvariantCulture);
                        settingsTable.Rows.Add(newRow);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty DataSet with no tables. CreateSettingsTable has to run after it before
        /// SaveValue can store anything.
        /// </summary>
        private void CreateSettingsDataSet()
        {
            settingsDataSet = new DataSet("tamThermSettingsDataSet");
        }

        /// <summary>
        /// Three string columns with a composite primary key on Section and Name. Rows.Find in
        /// LoadValue and SaveValue needs that key.
        /// </summary>
        private void CreateSettingsTable()
        {
            DataTable settingsTable = new DataTable(settingsTableName);

            DataColumn keyColumn = new DataColumn("Section", typeof(string));
            DataColumn nameColumn = new DataColumn("Name", typeof(string));
            DataColumn valueColumn = new DataColumn("Value", typeof(string));

            settingsTable.Columns.Add(keyColumn);
            settingsTable.Columns.Add(nameColumn);
            settingsTable.Columns.Add(valueColumn);
            settingsTable.PrimaryKey = new DataColumn[] { keyColumn, nameColumn };

            settingsDataSet.Tables.Add(settingsTable);
        }

        /// <summary>
        /// Fills controlSettings from flash with one LoadValue per field, each with a default. Bool
        /// flags become the 1/0 ints the packet uses. The keys here have to match those in
        /// StoreSettings, or a saved value is skipped and its default used. bBuzzer, Command, the
        /// parameters and the signature are not loaded and keep their current values.
        /// </summary>
        private void LoadSettings() 
		{
			if( bConnected )
			{
				// The bool result is not checked. After a failure, LoadValue reads whatever
				// settingsDataSet then holds and uses each default where no row is found.
				LoadSettingsFromFlash();
				
				// Example: with no stored row HeaterPID_SetPoint becomes 25, and with a stored
				// "37.5" it becomes 37.5.
				controlSettings.HeaterPID_SetPoint			= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "Set", 25d );
				controlSettings.HeaterPID_Low_P				= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "P", 1.0 );
				controlSettings.HeaterPID_Low_I				= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "I", 0.10 );
				controlSettings.HeaterPID_Low_D				= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "D", 0.0 );
				controlSettings.HeaterPID_High_P			= ( double ) LoadValue( ref settingsDataSet, "HtrPID_High", "P", 1.0 );
				controlSettings.HeaterPID_High_I			= ( double ) LoadValue( ref settingsDataSet, "HtrPID_High", "I", 0.10 );
				controlSettings.HeaterPID_High_D			= ( double ) LoadValue( ref settingsDataSet, "HtrPID_High", "D", 0.0 );
				controlSettings.HeaterPID_HighThreshold		= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "HighTempThreshold", 100.0 );
				controlSettings.HeaterPID_LowThreshold		= ( double ) LoadValue( ref settingsDataSet, "HtrPID", "LowTempThreshold", 25.0 );
				// The default false is a bool, so LoadValue takes the flag path. A stored "1"
				// gives true, and the field becomes 1.
				controlSettings.bEnableHighTempHeaterPIDSettings = ( bool ) LoadValue( ref settingsDataSet, "HtrPID", "EnableHighTempHeaterPID", false ) ? 1 : 0;
				
				controlSettings.PumpPID_SetPoint			= ( double ) LoadValue( ref settingsDataSet, "PumpPID", "Set", 1680.0 );
				controlSettings.PumpPID_P					= ( double ) LoadValue( ref settingsDataSet, "PumpPID", "P", 1.0 );
				controlSettings.PumpPID_I					= ( double ) LoadValue( ref settingsDataSet, "PumpPID", "I", 0.10 );
				controlSettings.PumpPID_D					= ( double ) LoadValue( ref settingsDataSet, "PumpPID", "D", 0.0 );
				
				controlSettings.BathBoxPID_SetPoint			= ( double ) LoadValue( ref settingsDataSet, "BathBoxPID", "Set", 40.0 );
				controlSettings.BathBoxPID_P				= ( double ) LoadValue( ref settingsDataSet, "BathBoxPID", "P", 1.0 );
				controlSettings.BathBoxPID_I				= ( double ) LoadValue( ref settingsDataSet, "BathBoxPID", "I", 0.10 );
				controlSettings.BathBoxPID_D				= ( double ) LoadValue( ref settingsDataSet, "BathBoxPID", "D", 0.0 );
				
				controlSettings.CoolersPID_SetPoint			= ( double ) LoadValue( ref settingsDataSet, "CoolersPID", "Set", 25.0 );
				controlSettings.CoolersPID_P				= ( double ) LoadValue( ref settingsDataSet, "CoolersPID", "P", -1.0 );
				controlSettings.CoolersPID_I				= ( double ) LoadValue( ref settingsDataSet, "CoolersPID", "I", -0.10 );
				controlSettings.CoolersPID_D				= ( double ) LoadValue( ref settingsDataSet, "CoolersPID", "D", 0.0 );
				
				controlSettings.FineHeaterControl			= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "FineHtr", 0.0 );
				controlSettings.CourseHeaterControl			= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "CourseHtr", 0.0 );
				controlSettings.InnerCoolerControl			= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "InnerCooler", 0.0 );
				controlSettings.OuterCoolerControl			= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "OuterCooler", 0.0 );
				controlSettings.BathBoxHeater				= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "BathBoxHtr", 0.0 );
				controlSettings.CalBoxHeater				= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "CalBoxHtr", 0.0 );
				controlSettings.PumpDAC						= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "Pump", 0.0 );
				controlSettings.ValveDAC					= ( double ) LoadValue( ref settingsDataSet, "ManualOut", "Valve", 0.0 );
				
				controlSettings.bManualHeaterControl		= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bManFineCtrl", false ) ? 1 : 0;
				controlSettings.bManualPumpControl			= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bManPumpCtrl", false ) ? 1 : 0;
				// The flash key for bUseAltADC is "bUseTherm1PIDControl". StoreSettings writes
				// under the same key.
				controlSettings.bUseAltADC					= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bUseTherm1PIDControl", false ) ? 1 : 0;
				controlSettings.bCoolingFans				= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bCoolingFansOn", false ) ? 1 : 0;
				controlSettings.bManualCoolersControl		= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bManCoolersCtrl", false ) ? 1 : 0;
				controlSettings.bOverflowPumpOn				= ( bool ) LoadValue( ref settingsDataSet, "Misc", "bOverflowPumpOn", false ) ? 1 : 0;
			}
		}

		/// <summary>
		/// Rebuilds the whole settings DataSet from controlSettings and rewrites the flash image
		/// from page 0 on every call. Each setter's change is therefore saved together with all
		/// other current values. It runs only while bConnected is true.
		/// </summary>
		private void StoreSettings()
		{
			if( bConnected )
			{
				CreateSettingsDataSet();
				CreateSettingsTable();

				SaveValue( ref settingsDataSet, "HtrPID", "Set", controlSettings.HeaterPID_SetPoint );
				SaveValue( ref settingsDataSet, "HtrPID", "P", controlSettings.HeaterPID_Low_P );
				SaveValue( ref settingsDataSet, "HtrPID", "I", controlSettings.HeaterPID_Low_I );
				SaveValue( ref settingsDataSet, "HtrPID", "D", controlSettings.HeaterPID_Low_D );
				SaveValue( ref settingsDataSet, "HtrPID_High", "P", controlSettings.HeaterPID_High_P );
				SaveValue( ref settingsDataSet, "HtrPID_High", "I", controlSettings.HeaterPID_High_I );
				SaveValue( ref settingsDataSet, "HtrPID_High", "D", controlSettings.HeaterPID_High_D );
				SaveValue( ref settingsDataSet, "HtrPID", "HighTempThreshold", controlSettings.HeaterPID_HighThreshold );
				SaveValue( ref settingsDataSet, "HtrPID", "LowTempThreshold", controlSettings.HeaterPID_LowThreshold );
				// SaveValue stores this Int32 flag as "0" or "1", and LoadSettings reads it back
				// through the bool path.
				SaveValue( ref settingsDataSet, "HtrPID", "EnableHighTempHeaterPID", controlSettings.bEnableHighTempHeaterPIDSettings );

				SaveValue( ref settingsDataSet, "PumpPID", "Set", controlSettings.PumpPID_SetPoint  );
				SaveValue( ref settingsDataSet, "PumpPID", "P", controlSettings.PumpPID_P );
				SaveValue( ref settingsDataSet, "PumpPID", "I", controlSettings.PumpPID_I );
				SaveValue( ref settingsDataSet, "PumpPID", "D", controlSettings.PumpPID_D );

				SaveValue( ref settingsDataSet, "BathBoxPID", "Set", controlSettings.BathBoxPID_SetPoint );
				SaveValue( ref settingsDataSet, "BathBoxPID", "P", controlSettings.BathBoxPID_P );
				SaveValue( ref settingsDataSet, "BathBoxPID", "I", controlSettings.BathBoxPID_I );
				SaveValue( ref settingsDataSet, "BathBoxPID", "D",	controlSettings.BathBoxPID_D );

				SaveValue( ref settingsDataSet, "CoolersPID", "Set", controlSettings.CoolersPID_SetPoint );
				SaveValue( ref settingsDataSet, "CoolersPID", "P", controlSettings.CoolersPID_P );
				SaveValue( ref settingsDataSet, "CoolersPID", "I", controlSettings.CoolersPID_I );
				SaveValue( ref settingsDataSet, "CoolersPID", "D", controlSettings.CoolersPID_D );

				SaveValue( ref settingsDataSet, "ManualOut", "FineHtr", controlSettings.FineHeaterControl );
				SaveValue( ref settingsDataSet, "ManualOut", "CourseHtr", controlSettings.CourseHeaterControl );
				SaveValue( ref settingsDataSet, "ManualOut", "InnerCooler", controlSettings.InnerCoolerControl );
				SaveValue( ref settingsDataSet, "ManualOut", "OuterCooler", controlSettings.OuterCoolerControl );
				SaveValue( ref settingsDataSet, "ManualOut", "BathBoxHtr", controlSettings.BathBoxHeater );
				SaveValue( ref settingsDataSet, "ManualOut", "CalBoxHtr" ,controlSettings.CalBoxHeater );
				SaveValue( ref settingsDataSet, "ManualOut", "Pump", controlSettings.PumpDAC );
				SaveValue( ref settingsDataSet, "ManualOut", "Valve", controlSettings.ValveDAC );

				SaveValue( ref settingsDataSet, "Misc", "bManFineCtrl", controlSettings.bManualHeaterControl );
				SaveValue( ref settingsDataSet, "Misc", "bManPumpCtrl", controlSettings.bManualPumpControl );
				SaveValue( ref settingsDataSet, "Misc", "bUseTherm1PIDControl", controlSettings.bUseAltADC );
				SaveValue( ref settingsDataSet, "Misc", "bCoolingFansOn", controlSettings.bCoolingFans );
				SaveValue( ref settingsDataSet, "Misc", "bManCoolersCtrl", controlSettings.bManualCoolersControl );
				SaveValue( ref settingsDataSet, "Misc", "bOverflowPumpOn", controlSettings.bOverflowPumpOn );

				// The bool result is not checked, so the setters carry on whether or not the flash
				// write succeeded.
				SaveSettingsToFlash();
			}
		}
        #endregion

        /// <summary>
        /// One GET_INPUT_DATA exchange. It writes the 20-byte header, reads a 232-byte reply,
        /// checks status and exact length, then decodes 27 doubles and one uint from offset 12 into
        /// inputData. It returns false when the pipe does not open, on a driver error or on a reply
        /// of the wrong length. A non-OK status returns true and leaves inputData untouched, so
        /// callers check status too, as Open and Poll do.
        /// </summary>
        public bool ReadCurrentData(ref USBPacketStatus status)
        {
            // Starts at 1, so a pipe that fails to open returns false.
            UInt32 driverError = 1;
            UInt32[] tempBuff = null;

            lock ( this )
            {
                try
                {
                    System.Console.WriteLine("ReadCurrentData: EnterLock");
                    bPipeOpen = device.OpenPipe( this.deviceName ) == 0;

                    if ( bPipeOpen )
                    {
                        tempBuff = new UInt32[5];
                        tempBuff[1] = TAM_THERMISTOR_SIGNATURE; //signature
                        tempBuff[2] = (UInt32)Commands.GET_INPUT_DATA;
                        tempBuff[3] = 0; //size
                        tempBuff[4] = 0; //start addr

                        byte[] writeBuffer = Convert32To8Array( tempBuff );
                        UInt32 readSize = inputDataPacketSize;

                        driverError = device.WritePipe( writeBuffer ); // PIPE 0: transfer command

                        if ( driverError != 0 ) 
                        {
                            // this is correct... it can retry the write command if the retry happens immediately 
                            // after, the TAM will kill the USB handle
                            driverError = device.WritePipe( writeBuffer );
                        }

                        if ( driverError == 0 ) 
                        {
                            Array receivedOutputBuffer = null;

                            object receivedBuffer = null;

                            driverError = device.ReadPipe( readSize, ref receivedBuffer ); // PIPE 0: execute command packet

                            if ( driverError == 0 ) 
                            {
                                receivedOutputBuffer = ( Array )receivedBuffer;

                                status = ( USBPacketStatus )BitConverter.ToUInt32( ( byte[] )receivedOutputBuffer, 8 );

                                if ( status == USBPacketStatus.OkReturnStatus ) 
                                {
                                    if ( receivedOutputBuffer.Length == readSize ) 
                                    {
                                        byte[] outputBuffer = ( byte[] )receivedOutputBuffer; // PIPE 0: return packet after execution 
                                        // The reply layout fixes the field order: each double
                                        // advances 8 bytes, starting after the 12-byte header.
                                        int index = 12;

                                        inputData.Time              =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;

                                        // On the first successful read after start or ResetTime,
                                        // anchors absTimeStart so that AbsoluteTime equals now.
                                        // Example: device Time 30 gives absTimeStart = now − 30 s,
                                        // and a later reading of 45 gives absTimeStart + 45.
                                        if ( !absTimeStart.HasValue )
                                        {
                                            this.absTimeStart = new AbsTime();
                                            this.absTimeStart = AbsTime.Now - TimeSpan.FromSeconds( inputData.Time );
                                        }
                                        inputData.AbsoluteTime      = absTimeStart.Value.ToDouble() + inputData.Time;
                                        inputData.BathTop           =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.BathBottom        =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.RTSensor          =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.Therm1            =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.Therm2            =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.Therm3            =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.Therm4            =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.Therm5            =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.BathBoxTemp       =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.CalBoxTemp        =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.AmbientTemp       =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.ValvePosVoltage   =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        // Scaled by 100, the factor the setters divide by.
                                        // PumpDAC, BathBoxHeater and both cooler outputs below are
                                        // scaled the same way.
                                        inputData.HeaterOutput      = ( double )BitConverter.ToDouble( outputBuffer, index ) * 100;
                                        index += 8;
                                        inputData.PumpSpeed         =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.PumpDAC           = ( double )BitConverter.ToDouble( outputBuffer, index ) * 100;
                                        index += 8;
                                        inputData.BathBoxHeater     = ( double )BitConverter.ToDouble( outputBuffer, index ) * 100;
                                        index += 8;
                                        inputData.CoolerFan1Speed   =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.CoolerFan2Speed   =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.ChassisFan1Speed  =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.ChassisFan2Speed  =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.InnerCoolerOutput = ( double )BitConverter.ToDouble( outputBuffer, index ) * 100;
                                        index += 8;
                                        inputData.OuterCoolerOutput = ( double )BitConverter.ToDouble( outputBuffer, index ) * 100;
                                        index += 8;

                                        // These four values follow the cooler outputs at offsets
                                        // 196, 204, 212 and 220.
                                        inputData.BathBottomFullRangeTherm  =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.BathBottomAltADCTherm1    =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.BathBottomAltADCTherm2    =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;
                                        inputData.BathBottomAltRangeTherm   =   BitConverter.ToDouble( outputBuffer, index );
                                        index += 8;

                                        // Error takes bytes 228–231, the last four of the 232-byte
                                        // reply.
                                        inputData.Error             = BitConverter.ToUInt32( outputBuffer, index );
                                        index += 4;
                                    }
                                    else 
                                    {
                                        driverError |= 0x01;
                                    }
                                }
                            }
                            else 
                            {
                                driverError |= 0x01; // set ERROR FLAG if bad return
                            }
                        }
                    }
                }
                finally 
                {
                    if ( bPipeOpen ) 
                    {
                        device.ClosePipe();
                    }
                }
            }
            
            System.Console.WriteLine("ReadCurrentData: LeaveLock");
            return driverError == 0;
        }

        /// <summary>
        /// Sends the whole of controlSettings in two exchanges. First a SET_CONTROL_SETTINGS header
        /// announcing 284 bytes, answered by a 12-byte status; then, if that is OK, the 284-byte
        /// packet, answered by a second 12-byte status. It reads controlSettings without taking
        /// controlLock, and the setters call it while holding that lock. The status parameter is a
        /// copy, so the caller's variable keeps its value.
        /// </summary>
        public bool WriteControlSettings(USBPacketStatus status) 
        {
            UInt32 driverError = 1;
            UInt32[] tempBuff = null;

            lock ( this ) 
            {
                try 
                {
                    System.Console.WriteLine("WriteControlSettings: EnterLock");
                    bPipeOpen = device.OpenPipe( this.deviceName ) == 0;

                    if ( bPipeOpen )
                    {
                        tempBuff = new UInt32[5];

                        tempBuff[1] = TAM_THERMISTOR_SIGNATURE;
                        tempBuff[2] = (UInt32)Commands.SET_CONTROL_SETTINGS;
                        tempBuff[3] = WriteBufferSize;
                        tempBuff[4] = 0;

                        byte[] writeBuffer = Convert32To8Array( tempBuff );

                        driverError = device.WritePipe( writeBuffer ); // PIPE1H

                        if ( driverError == 0 ) 
                        {
                            // read it back
                            object receivedBuffer = null;
                            // 12-byte acknowledgement with the status at byte 8.
                            driverError = device.ReadPipe( 12, ref receivedBuffer ); // PIPE12

                            if ( driverError == 0 ) 
                            {
                                Array receivedOutputBuffer = ( Array )receivedBuffer;
                                status = ( USBPacketStatus )BitConverter.ToUInt32( ( byte[] )receivedOutputBuffer, 8 );

                                if ( status == USBPacketStatus.OkReturnStatus ) 
                                {
                                    writeBuffer = new byte[WriteBufferSize];
                                    // Offsets 0–3 get the first four bytes of a zero double, all
                                    // of them zero, in place of the Checksum field.
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( ( double )0 ), 0, 4 );

                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.TAM_THERM_Sig ), 4, 4 );

                                    // Each double takes 8 bytes, from offset 8 to 239, in struct
                                    // declaration order.
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.FineHeaterControl ), 8, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CourseHeaterControl ), 16, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.InnerCoolerControl ), 24, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.OuterCoolerControl ), 32, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.ValveDAC ), 40, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.PumpDAC ), 48, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.BathBoxHeater ), 56, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CalBoxHeater ), 64, 8 );

                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_SetPoint ), 72, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_Low_P ), 80, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_Low_I ), 88, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_Low_D ), 96, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_High_P ), 104, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_High_I ), 112, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_High_D ), 120, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_LowThreshold ), 128, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.HeaterPID_HighThreshold ), 136, 8 );

                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.PumpPID_SetPoint ), 144, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.PumpPID_P ), 152, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.PumpPID_I ), 160, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.PumpPID_D ), 168, 8 );

                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.BathBoxPID_SetPoint ), 176, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.BathBoxPID_P ), 184, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.BathBoxPID_I ), 192, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.BathBoxPID_D ), 200, 8 );

                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CoolersPID_SetPoint ), 208, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CoolersPID_P ), 216, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CoolersPID_I ), 224, 8 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CoolersPID_D ), 232, 8 );

                                    // Flags are 4-byte Int32 values from offset 240 to 271.
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bManualHeaterControl ), 240, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bOverflowPumpOn ), 244, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bManualPumpControl ), 248, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bCoolingFans ), 252, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bBuzzer ), 256, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bUseAltADC ), 260, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bManualCoolersControl ), 264, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.bEnableHighTempHeaterPIDSettings ), 268, 4 );

                                    //Command goes in last (always last 12 bytes in writeBuffer
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.Command ), 272, 4 );
                                    // ReadStoragePageDataPacketSize is 276, the slot between
                                    // Command at 272 and CommandParam2 at 280. The three command
                                    // words therefore fill the last 12 bytes of the 284-byte
                                    // buffer.
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CommandParam1 ), ReadStoragePageDataPacketSize, 4 );
                                    CopyBytes( writeBuffer, BitConverter.GetBytes( controlSettings.CommandParam2 ), 280, 4 );

                                    driverError = device.WritePipe( writeBuffer ); // PIPE1H

                                    if ( driverError == 0 ) 
                                    {
                                        receivedBuffer = null;
                                        driverError = device.ReadPipe( 12, ref receivedBuffer ); // PIPE12
                                        
                                        if ( driverError == 0 ) 
                                        {
                                            receivedOutputBuffer = ( Array )receivedBuffer;
                                            status = ( USBPacketStatus )BitConverter.ToUInt32( ( byte[] )receivedOutputBuffer, 8 );
                                            
                                            if ( status == USBPacketStatus.OkReturnStatus )
                                            {
                                                // outBuffer[2] is bytes 8–11, the same word just
                                                // read as status. In this branch it is 0, so the OR
                                                // leaves driverError at 0.
                                                UInt32[] outBuffer = Convert8To32Array( receivedOutputBuffer );

                                                UInt32 BufferSize = outBuffer[2];
                                                driverError |= BufferSize;
                                            }
                                        }
                                    }
                                    else 
                                    {
                                        driverError |= 0x01;
                                    }
                                }
                            }
                            else 
                            {
                                driverError |= 0x01;
                            }
                        }
                    }
                }
                finally 
                {
                    if ( bPipeOpen ) 
                    {
                        device.ClosePipe();
                    }
                }
            }
            System.Console.WriteLine("WriteControlSettings: LeaveLock");

            return driverError == 0;
        }

        /// <summary>
        /// Splits each word into four bytes, least significant first. Example: 276 (0x114) becomes
        /// 0x14, 0x01, 0x00, 0x00, and a five-word header gives 20 bytes.
        /// </summary>
        private byte[] Convert32To8Array( UInt32[] arrayToConvert )
        {
            byte[] returnArray = new byte[arrayToConvert.Length * 4];

            for ( int arrayIndex = 0; arrayIndex < arrayToConvert.Length; arrayIndex++ )
            {
                UInt32 tempVal = arrayToConvert[arrayIndex];
                int currentIndex = arrayIndex * 4;

                returnArray[currentIndex]       = ( byte )( tempVal & 0xff );               // LSB
                tempVal >>= 8; 
                returnArray[currentIndex + 1]   = ( byte )( tempVal & 0xff );
                tempVal >>= 8; 
                returnArray[currentIndex + 2]   = ( byte )( tempVal & 0xff );
                tempVal >>= 8; 
                returnArray[currentIndex + 3]   = ( byte )tempVal;                          // MSB
            }

            return returnArray;
        }

        /// <summary>
        /// Packs bytes into little-endian words, rounding the count up and padding with zeros. 12
        /// bytes give 3 words; 13 bytes give 4, the last built from one byte and three zeros. Each
        /// element is cast to byte, so the Array has to hold bytes.
        /// </summary>
        private UInt32[] Convert8To32Array( Array arrayToConvert )
        {
            UInt32[] returnArray = new UInt32[( arrayToConvert.Length + 3 ) / 4];
            byte[] tempArray = new byte[returnArray.Length * 4];

            for ( int i = 0; i < returnArray.Length * 4; i++ )
            {
                if ( i < arrayToConvert.Length )
                {
                    tempArray[i] = ( byte )arrayToConvert.GetValue( i );
                }
                else
                {
                    tempArray[i] = 0;
                }
            }

            for ( int arrayIndex = 0; arrayIndex < returnArray.Length; arrayIndex++ )
            {
                int currentIndex = arrayIndex * 4;

                returnArray[arrayIndex] =
                       tempArray[currentIndex] +
                    ( ( ( UInt32 )tempArray[currentIndex + 1] ) << 8 ) +
                    ( ( ( UInt32 )tempArray[currentIndex + 2] ) << 16 ) +
                    ( ( ( UInt32 )tempArray[currentIndex + 3] ) << 24 );
            }

            return returnArray;
        }

        /// <summary>
        /// Copies count bytes from the start of source into dest at startDestIndex. A source or
        /// destination that is too short throws IndexOutOfRangeException.
        /// </summary>
        private void CopyBytes( byte[] dest, byte[] source, UInt32 startDestIndex, UInt32 count )
        {
            for ( int i = 0; i < count; i++ )
            {
                dest[startDestIndex + i] = source[i];
            }
        }


        /// <summary>
        /// Runs as the loop on the ThreadEx thread. Under lock(this) it checks shouldTerminate,
        /// waits up to one second on that monitor, and checks the flag again. It releases the lock
        /// before reading, because ReadCurrentData takes the same lock itself. A good read raises
        /// polled; a failed one calls Close, which ends the loop on the next pass.
        /// </summary>
        internal void Poll()
        {
            try
            {
                while (true)
                {
                    lock (this)
                    {
                        System.Console.WriteLine("Poll: EnterLock");
                        if (shouldTerminate)
                        {
                            System.Console.WriteLine("Poll: LeaveLock before Monitor.Wait");
                            break;
                        }
                        // Monitor.Wait releases lock(this) while waiting, so pipe methods and
                        // Close can run. It reacquires the lock before returning, whether woken by
                        // Close's Pulse or by the timeout.
                        Monitor.Wait(this, 1000);

                        if (shouldTerminate)
                        {
                            System.Console.WriteLine("Poll: LeaveLock before Monitor.Wait");
                            break;
                        }
                        System.Console.WriteLine("Poll: LeaveLock");
                    }

                    try
                    {
                        USBPacketStatus Status = USBPacketStatus.OkReturnStatus;

                        if (ReadCurrentData(ref Status) && Status == USBPacketStatus.OkReturnStatus)
                        {
                            if (this.polled != null)
                            {
                                EventArgs e = new EventArgs();

                                this.polled(this, e);
                            }
                        }
                        else
                        {
                            // Close sets shouldTerminate, so a failed or non-OK read stops polling
                            // at the next check.
                            Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from a read or from a polled handler are caught here, and the
                        // loop continues with the next pass.
                        string msg = ex.Message;
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            // Reached when the loop breaks on shouldTerminate or the thread is interrupted during
            // the wait. IsConnected returns false from then on.
            bConnected = false;
        }

        /// <summary>
        /// Changes only the heater set point and sends the packet. Unlike the other packet setters
        /// it does not call StoreSettings, so the new value reaches flash only when a later setter
        /// saves the whole image.
        /// </summary>
        public void SetTargetTemperature(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.HeaterPID_SetPoint = value;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
            }
        }

        /// <summary>
        /// Sends ResetTime (1) in Command, and clears absTimeStart only after that write succeeds.
        /// Command stays 1 in controlSettings until the next setter sets it back to 0.
        /// </summary>
        private void ResetTime()
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.Command = (UInt32)TAMThermostatCommands.ResetTime;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                if (!WriteControlSettings(status))
                {
                    return;
                }

                this.absTimeStart = null;
            }

        }

        /// <summary>
        /// Passes the percentage through DoubleUtilities.clamp with bounds 0 and 100 and stores it
        /// as a fraction, so 37.5 is sent as 0.375. The packet is sent and then the whole image is
        /// rewritten to flash, all while controlLock is held.
        /// </summary>
        public void SetFineHeater(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.FineHeaterControl = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                // StoreSettings runs whether or not the packet write succeeded.
                StoreSettings();
            }
        }

        /// <summary>
        /// Same percentage-to-fraction pattern as SetFineHeater, applied to CourseHeaterControl.
        /// </summary>
        public void SetCourseHeater(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.CourseHeaterControl = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to InnerCoolerControl. The value sent here is the fraction, not
        /// the percentage.
        /// </summary>
        public void SetInnerCooler(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.InnerCoolerControl = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to OuterCoolerControl.
        /// </summary>
        public void SetOuterCooler(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.OuterCoolerControl = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to ValveDAC, which travels at packet offset 40.
        /// </summary>
        public void SetValveDAC(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.ValveDAC = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to the PumpDAC setting at packet offset 48. ReadCurrentData
        /// reports the device's PumpDAC multiplied back by 100.
        /// </summary>
        public void SetPumpDAC(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.PumpDAC = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to BathBoxHeater at packet offset 56.
        /// </summary>
        public void SetBathBoxHeater(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.BathBoxHeater = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Same pattern, applied to CalBoxHeater at packet offset 64. That field is saved under the
        /// key "CalBoxHtr".
        /// </summary>
        public void SetCalBoxHeater(double value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                value = DoubleUtilities.clamp(value, 0, 100);
                controlSettings.CalBoxHeater = value / 100;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sets the shared heater set point together with the low-range gains and threshold.
        /// SetTargetTemperature changes the same HeaterPID_SetPoint field.
        /// </summary>
        public void SetPIDLowHeater(double setPoint, double pValue, double iValue, double dValue, double lowThreshold)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.HeaterPID_SetPoint = setPoint;
                controlSettings.HeaterPID_Low_P = pValue;
                controlSettings.HeaterPID_Low_I = iValue;
                controlSettings.HeaterPID_Low_D = dValue;
                controlSettings.HeaterPID_LowThreshold = lowThreshold;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Leaves the set point and bEnableHighTempHeaterPIDSettings unchanged. SetUsePIDHighHeater
        /// changes that flag separately.
        /// </summary>
        public void SetPIDHighHeater(double pValue, double iValue, double dValue, double highThreshold)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.HeaterPID_High_P = pValue;
                controlSettings.HeaterPID_High_I = iValue;
                controlSettings.HeaterPID_High_D = dValue;
                controlSettings.HeaterPID_HighThreshold = highThreshold;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Also clears bManualCoolersControl, both in this packet and in the saved image.
        /// </summary>
        public void SetPIDCooler(double setPoint, double pValue, double iValue, double dValue)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.CoolersPID_SetPoint = setPoint;
                controlSettings.CoolersPID_P = pValue;
                controlSettings.CoolersPID_I = iValue;
                controlSettings.CoolersPID_D = dValue;
                controlSettings.bManualCoolersControl = 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Pump set point and gains are sent as doubles at offsets 144–175 and saved under the
        /// "PumpPID" section.
        /// </summary>
        public void SetPIDPump(double setPoint, double pValue, double iValue, double dValue)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.PumpPID_SetPoint = setPoint;
                controlSettings.PumpPID_P = pValue;
                controlSettings.PumpPID_I = iValue;
                controlSettings.PumpPID_D = dValue;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Bath box set point and gains are sent at offsets 176–207 and saved under the
        /// "BathBoxPID" section.
        /// </summary>
        public void SetPIDBathBox(double setPoint, double pValue, double iValue, double dValue)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.BathBoxPID_SetPoint = setPoint;
                controlSettings.BathBoxPID_P = pValue;
                controlSettings.BathBoxPID_I = iValue;
                controlSettings.BathBoxPID_D = dValue;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sent as 1 or 0 at offset 240 and saved under "bManFineCtrl".
        /// </summary>
        public void SetUseManualHeaterControl(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bManualHeaterControl = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Changes only the cached flag; nothing is sent or saved here. The device receives the new
        /// value with the next packet from another setter, and flash receives it with the next
        /// StoreSettings.
        /// </summary>
        public void SetUsePIDHighHeater(bool value)
        {
            lock (this.controlLock)
            {
                controlSettings.bEnableHighTempHeaterPIDSettings = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Sent at offset 264. SetPIDCooler also changes this flag, setting it to 0.
        /// </summary>
        public void SetUseManualCoolersControl(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bManualCoolersControl = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sent at offset 252 and saved under "bCoolingFansOn".
        /// </summary>
        public void SetUseCoolingFans(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bCoolingFans = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sent at offset 248 and saved under "bManPumpCtrl".
        /// </summary>
        public void SetUseManualPumpControl(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bManualPumpControl = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sent at offset 244 and saved under "bOverflowPumpOn".
        /// </summary>
        public void SetUseOverflowPump(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bOverflowPumpOn = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Sent at offset 260 and saved under "bUseTherm1PIDControl".
        /// </summary>
        public void SetUseAltADC(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bUseAltADC = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// bBuzzer is sent at offset 256, but StoreSettings does not save it and LoadSettings does
        /// not restore it, so its value does not survive a new Open.
        /// </summary>
        public void SetUseBuzzer(bool value)
        {
            USBPacketStatus status;
            lock (this.controlLock)
            {
                status = USBPacketStatus.OkReturnStatus; ;

                controlSettings.TAM_THERM_Sig = TAM_THERMISTOR_SIGNATURE;
                controlSettings.bBuzzer = value ? 1 : 0;
                controlSettings.Command = 0;
                controlSettings.CommandParam1 = 0;
                controlSettings.CommandParam2 = 0;

                WriteControlSettings(status);
                StoreSettings();
            }
        }

        /// <summary>
        /// Reads the cached fraction, not the device, and returns it as a percentage through
        /// DoubleUtilities.clamp with bounds 0 and 100; a stored 0.375 gives 37.5.
        /// </summary>
        public void GetFineHeater(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.FineHeaterControl * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        /// <summary>
        /// Same fraction-to-percentage read as GetFineHeater, from CourseHeaterControl.
        /// </summary>
        public void GetCourseHeater(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.CourseHeaterControl * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetInnerCooler(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.InnerCoolerControl * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetOuterCooler(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.OuterCoolerControl * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetValveDAC(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.ValveDAC * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetPumpDAC(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.PumpDAC * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetBathBoxHeater(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.BathBoxHeater * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        public void GetCalBoxHeater(out double value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.CalBoxHeater * 100;
                value = DoubleUtilities.clamp(value, 0, 100);
            }
        }

        /// <summary>
        /// Values come from controlSettings as last set or loaded; nothing is read from the device.
        /// </summary>
        public void GetPIDLowHeater(out double setPoint, out double pValue, out double iValue, out double dValue, out double lowThreshold)
        {
            lock (this.controlLock)
            {
                setPoint = this.controlSettings.HeaterPID_SetPoint;
                pValue = this.controlSettings.HeaterPID_Low_P;
                iValue = this.controlSettings.HeaterPID_Low_I;
                dValue = this.controlSettings.HeaterPID_Low_D;
                lowThreshold = this.controlSettings.HeaterPID_LowThreshold;
            }
        }

        public void GetPIDHighHeater(out double pValue, out double iValue, out double dValue, out double highThreshold)
        {
            lock (this.controlLock)
            {
                pValue = this.controlSettings.HeaterPID_High_P;
                iValue = this.controlSettings.HeaterPID_High_I;
                dValue = this.controlSettings.HeaterPID_High_D;
                highThreshold = this.controlSettings.HeaterPID_HighThreshold;
            }
        }

        public void GetPIDCooler(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            lock (this.controlLock)
            {
                setPoint = this.controlSettings.CoolersPID_SetPoint;
                pValue = this.controlSettings.CoolersPID_P;
                iValue = this.controlSettings.CoolersPID_I;
                dValue = this.controlSettings.CoolersPID_D;
            }
        }

        public void GetPIDPump(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            lock (this.controlLock)
            {
                setPoint = this.controlSettings.PumpPID_SetPoint;
                pValue = this.controlSettings.PumpPID_P;
                iValue = this.controlSettings.PumpPID_I;
                dValue = this.controlSettings.PumpPID_D;
            }
        }

        public void GetPIDBathBox(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            lock (this.controlLock)
            {
                setPoint = this.controlSettings.BathBoxPID_SetPoint;
                pValue = this.controlSettings.BathBoxPID_P;
                iValue = this.controlSettings.BathBoxPID_I;
                dValue = this.controlSettings.BathBoxPID_D;
            }
        }

        /// <summary>
        /// Only a stored 1 counts as true; any other number reads as false.
        /// </summary>
        public void GetUseManualHeaterControl(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bManualHeaterControl == 1;
            }
        }

        /// <summary>
        /// Reflects the cached flag, which SetUsePIDHighHeater may have changed without sending it
        /// yet.
        /// </summary>
        public void GetUsePIDHighHeater(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bEnableHighTempHeaterPIDSettings == 1;
            }
        }

        public void GetUseManualCoolersControl(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bManualCoolersControl == 1;
            }
        }

        public void GetUseCoolingFans(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bCoolingFans == 1;
            }
        }

        public void GetUseManualPumpControl(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bManualPumpControl == 1;
            }
        }

        public void GetUseOverflowPump(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bOverflowPumpOn == 1;
            }
        }

        public void GetUseAltADC(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bUseAltADC == 1;
            }
        }

        /// <summary>
        /// Reflects only the value set in this session, since bBuzzer is not loaded from flash.
        /// </summary>
        public void GetUseBuzzer(out bool value)
        {
            lock (this.controlLock)
            {
                value = this.controlSettings.bBuzzer == 1;
            }
        }

        #endregion
    }
}
