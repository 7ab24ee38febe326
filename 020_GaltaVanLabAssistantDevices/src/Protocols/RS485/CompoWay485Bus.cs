/*
 * Exchanges CompoWay/F command and response frames with controllers on an RS485 bus through a
 * chained socket. Each public request builds ASCII-hex command text from MRC/SRC codes and
 * parameters. The nested Sender wraps that text in an STX, address, SID, ETX and BCC frame,
 * registers a ResponseReceiver for the Dest in a shared dictionary and forwards the frame.
 * Incoming bytes go through a byte-level state machine that assembles frames, checks them and
 * routes each one by its node and sub-address to the waiting receiver's queue, where the calling
 * thread waits with a timeout. A query's receiver must be disposed before another query to an
 * equal Dest can register, and a sender failure reaches every registered receiver and blocks later
 * transmissions.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Security.Permissions;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485 {
	/// <summary>
	///   Provides access to a CompoWay/F System RS485 bus with support for
        ///   requests and responses.
	/// </summary>
	/// <remarks>
        ///   The <see cref='T:GaltaVan.LabAssistant.Devices.Protocols.RS485.CompoWay485Bus'/> class 
        ///   implements a command-response protocol to communicate
        ///   with controllers connected to an CompoWay/F System RS485 bus.
	/// </remarks>
	public class CompoWay485Bus 
	{
		// End code for a FINS command error; the response code tells why
		const int EndCodeLookAtResponseCode = 0x000F;

		// Telegram start and end bytes
		const byte STX = 0x02;
		const byte ETX = 0x03;

		/// <summary>
		/// Owns the framing, the receiver registry and the failure state; every request in this
		/// class transmits and receives through it.
		/// </summary>
		CompoWay485Bus.Sender sender;

        /// <summary>
        /// Applies to each single wait for a reply. A request loop that receives non-matching
        /// replies starts a new wait of this length, so the total time can exceed 2.5 seconds.
        /// </summary>
        TimeSpan requestTimeout = TimeSpan.FromSeconds(2.5);

        /// <summary>
        ///   Creates a CompoWay485Bus instance connected to the specified receiver.
        /// </summary>
        internal CompoWay485Bus(ReceiverSocket receiver) 
        {
            // The Sender is chained onto the given receiver socket and keeps a back reference,
            // which lets ResponseReceiver.Dispose reach its registry.
            sender = new Sender(this, receiver);
        }

        /// <summary>
        ///   Represents a destination on the CompoWay/F RS485 bus.
        /// </summary>
		public class Dest 
		{
			/// <summary>
			/// A negative node number or sub-address is sent as 'XX', and a received 'X' in the
			/// high position parses back to -1, so -1 round-trips through that form.
			/// </summary>
			int nodeNumber;
			int subAddress;

            internal Dest(int nodeNumber, int subAddress) 
            {
                this.nodeNumber = nodeNumber;
                this.subAddress = subAddress;
            }

            /// <summary>
            ///   Gets the destination node number.
            /// </summary>
			internal int NodeNumber {
				get {
					return nodeNumber;
				}
			}

            /// <summary>
            ///   Gets the destination sub address.
            /// </summary>
			internal int SubAddres {
				get {
					return subAddress;
				}
			}

			/// <summary>
			/// Compares both numbers, so two separate Dest objects with the same values select the
			/// same entry in the Sender's receiver dictionary. The argument is cast directly, so it
			/// must be a Dest instance.
			/// </summary>
			public override bool Equals(object obj) 
            {
				Dest pars = (Dest)obj;
				return pars.nodeNumber == nodeNumber && pars.subAddress == subAddress;
			}

			public override int GetHashCode() 
            {
				// Consistent with Equals: for example, node 1 with sub-address 2 gives 1*65536 + 2
				// = 65538.
				return nodeNumber*65536 + subAddress;
			}
		}

		/// <summary>
		/// Maps a value from 0 to 15 to its uppercase ASCII hex digit, so 10 becomes 'A'; all
		/// outgoing hex text comes from this table.
		/// </summary>
		static byte[] hexCodeTable;
        /// <summary>
        /// Indexed by any byte value. Entries for '0'-'9', 'A'-'F' and 'a'-'f' hold 0 to 15, and
        /// every other entry stays 0, so a non-hex character decodes as 0 without an error.
        /// </summary>
        static byte[] hexDeCodeTable;

		static CompoWay485Bus() 
		{
			hexCodeTable = new byte[16];
			for (int n = 0; n < 16; n++) {
				hexCodeTable[n] = (byte)(n >= 10 ? ('A' + (n-10)) : ('0' + n));
			}
			hexDeCodeTable = new byte[256];
			for (int n = 0; n < 10; n++) {
				hexDeCodeTable['0' + n] = (byte)n;
			}
			for (int n = 10; n < 16; n++) {
                hexDeCodeTable['A' + (n - 10)] = (byte)n;
                // Lowercase digits are accepted on input, although output is always uppercase.
                hexDeCodeTable['a' + (n - 10)] = (byte)n;
            }
        }

		/// <summary>
		/// Open and Close only pass true or false to the Sender's senderOpen; the request methods
		/// do not call them.
		/// </summary>
		internal void Open() 
        {
			sender.senderOpen(true);
		}

		internal void Close() 
        {
			sender.senderOpen(false);
		}

        /// <summary>
        /// Exposes the socket the Sender was chained onto at construction.
        /// </summary>
        internal ReceiverSocket Receiver 
        {
            get 
            {
				return sender.Receiver;
			}
        }

		/// <summary>
		/// Extracts the given 4-bit group, counted from the least significant end, and returns its
		/// ASCII hex digit. For example, value 0x1A3 with nibble 1 gives (0x1A3 &gt;&gt; 4) &amp;
		/// 0xF = 0xA, so 'A'.
		/// </summary>
		static byte GetHexNibble(long value, int nibble) 
		{
			int val = (int)((value >> (nibble*4)) & 0xf);
			return hexCodeTable[val];
		}

		/// <summary>
		/// Decodes two hex characters as one byte; for example, '1','F' gives 1*16 + 15 = 31.
		/// </summary>
		static int ParseHex(byte chHi, byte chLo) 
		{
			int hi = hexDeCodeTable[chHi];
			int lo = hexDeCodeTable[chLo];

			return hi * 16 + lo;
		}

		/// <summary>
		/// Decodes four hex characters, most significant first, so "1001" gives 0x1001; response
		/// codes and buffer sizes use this form.
		/// </summary>
		static int ParseHex(byte chMSB, byte chB2, byte chB1, byte chLSB) 
		{
            int h1 = hexDeCodeTable[chMSB];
            int h2 = hexDeCodeTable[chB2];
            int h3 = hexDeCodeTable[chB1];
            int h4 = hexDeCodeTable[chLSB];

            return (h1 << 12) + (h2 << 8) + (h3 << 4) + h4;
        }

		/// <summary>
		/// Widens each byte straight to a char with no encoding step, so each byte value becomes
		/// the char with the same code.
		/// </summary>
		static string ParseString(byte[] byteArray, int start, int length) 
		{
			char[] charArray = new char[length];
			for (int n = 0; n < length; n++) {
				charArray[n] = (char)byteArray[start+n];
			}
			return new string(charArray);
		}

		static string ParseString(byte[] byteArray) 
		{
			return ParseString(byteArray, 0, byteArray.Length);
		}

		/// <summary>
		/// Returns only for end code 0 and throws an IOException with a descriptive message for
		/// every other value. Case order in a C# switch does not affect matching, so default still
		/// applies only to unlisted codes.
		/// </summary>
		void ThrowEndCode(int endCode) 
		{
			switch (endCode) {
                case EndCodeLookAtResponseCode: 
                {
                    throw new IOException(
                        "FINS command error. The specified FINS command could not be executed. The FINS response code should indicate why the command could not be executed.");
                }
                case 0x0010: {
					throw new IOException("Parity error. The sum total of bits whose received data is \"1\" does not match the set value of \"communications parity\".");
				}
				case 0x0011: {
					throw new IOException("Framing error. Stop bit is \"0\"");
				}
				case 0x0012: {
					throw new IOException("Overrun error. An attemp was made to transfer new data when the reception data was already full.");
				}
				case 0x0013: {
					throw new IOException("BCC error. The calculated BCC value is different from the received BCC value.");
				}
				case 0x0014: {
					throw new IOException(
						"Format error.\n"+
						"The command text contains characters other than 0 to 9, and A to F. This error is not applicable to the echoback test.\n"+
						"No SID and command text. Or, no command text.\n"+
						"\"MRC/SRC\" not included in command text.\n"
						);
				}
				case 0x0016: {
					throw new IOException("Sub-address error. Illegal (or unsupported) sub-address.\n"+
						"No sub-address, SID and command text.\n"+
						"Sub-address less than two characters, and no SID and command text.");
				}
				case 0x0018: {
					throw new IOException("Frame length error. The received frame exceeds the fixed (supported) number of bytes.");
				}
				default: {
					throw new IOException("Unknown endCode: "+endCode);
				}
				case 0x0000: {
					return;
				}
			}
		}

		/// <summary>
		/// Follows the same pattern for the 16-bit response code decoded from the reply text: 0
		/// returns, and each listed code or any unknown one throws an IOException.
		/// </summary>
		void ThrowResponseCode(int responseCode) 
		{
			switch (responseCode) {
				case 0x1001: {
					throw new IOException("Command too long");
				}
				case 0x1002: {
					throw new IOException("Command too short");
				}
				case 0x1003: {
					throw new IOException("Number of elements/data mismatch");
				}
				case 0x1101: {
					throw new IOException("Area type error");
				}
				case 0x1103: {
					throw new IOException("Start address out-of-range error");
				}
				case 0x1104: {
					throw new IOException("End address out-of-range error");
				}
				case 0x1100: {
					throw new IOException("Parameter error");
				}
				case 0x110b: {
					throw new IOException("Response too long");
				}
				case 0x2203: {
					throw new IOException("Operation error");
				}
				case 0x3003: {
					throw new IOException("Read-only error");
				}
				default: {
					throw new IOException("Unknown response-code: "+responseCode);
				}
				case 0x0000: {
					return;
				}
			}
		}

		/// <summary>
		/// Builds a read command with MRC 01 and SRC 01, sends it, waits for a reply whose MRC and
		/// SRC match, and decodes the data. Only DoubleWord is decoded, and it returns a boxed int
		/// built from eight hex digits. The lock serializes requests made through the same Dest
		/// object.
		/// </summary>
		public object ReadFromVariableFromArea(Dest dest, AccessSize accessSize, Area area, ReadWrite readWrite, int startAddress, int nElements) 
		{
			lock (dest) 
            {
                int mrc = 0x01;
                int src = 0x01;
                int memType = 0x0000;
                // Type byte layout: access size in bits 6-7, area shifted left by one, read/write
                // in bit 0. For DoubleWord (3), Area1 (1) and ReadWrite (1): (3 << 6) + (1 << 1) +
                // 1 = 195 = 0xC3, sent as "C3".
                int readType = ((int)accessSize << 6) + ((int)area << 1) + (int)readWrite;
                // Holds sixteen ASCII hex characters: MRC (2), SRC (2), type (2), start address
                // (4), memory type (2) and element count (4). Only the low 16 bits of startAddress
                // and nElements are encoded.
                byte[] cmd = new byte[16];

				int cp = 0;
                cmd[cp++] = GetHexNibble(mrc, 1);
                cmd[cp++] = GetHexNibble(mrc, 0);
                cmd[cp++] = GetHexNibble(src, 1);
                cmd[cp++] = GetHexNibble(src, 0);
                cmd[cp++] = GetHexNibble(readType, 1);
                cmd[cp++] = GetHexNibble(readType, 0);
                cmd[cp++] = GetHexNibble(startAddress, 3);
                cmd[cp++] = GetHexNibble(startAddress, 2);
                cmd[cp++] = GetHexNibble(startAddress, 1);
                cmd[cp++] = GetHexNibble(startAddress, 0);
                cmd[cp++] = GetHexNibble(memType, 1);
                cmd[cp++] = GetHexNibble(memType, 0);
                cmd[cp++] = GetHexNibble(nElements, 3);
                cmd[cp++] = GetHexNibble(nElements, 2);
                cmd[cp++] = GetHexNibble(nElements, 1);
                cmd[cp++] = GetHexNibble(nElements, 0);

				byte SID = 0x00;
				// TransmitQuery registers the receiver before sending, so a reply that arrives
				// quickly already finds it. It throws if a receiver for an equal Dest is still
				// registered or if the sender has failed.
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    byte[] response_data;
                    int rcp;
                    int rr_responseCode;
                    // Keeps taking queued replies until one carries this request's MRC and SRC.
                    // Shorter replies and mismatched codes are skipped, and each wait may last up
                    // to requestTimeout.
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            throw new IOTimeoutException();
                        }
                        // Transport-level end codes other than 0x000F abort the request here.
                        // 0x000F passes, so the response code parsed below explains the failure.
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            // Characters 0-1 are MRC, 2-3 are SRC and 4-7 are the response code,
                            // which leaves rcp at 8, where the payload starts.
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                break;
                            }
                        }
                    }
                    // Checked after the loop because the loop leaves on the first matching reply,
                    // whatever its response code.
                    if (rr_responseCode != 0) 
                    {
                        ThrowResponseCode( rr_responseCode );
                    }
					switch (accessSize) 
                    {
						case CompoWay485Bus.AccessSize.DoubleWord: 
                        {
							// Eight header characters plus eight hex digits for one double word;
							// any other length is rejected.
							if (response_data.Length != 16) 
                            {
								throw new IOException("Illegal length of response");
							}
							int retval = 0;
							for (int n = 0; n < 8; n++) 
                            {
								byte chr = response_data[rcp++];
								int val = hexDeCodeTable[chr];
								if (val < 0 || val >= 16) 
                                {
									throw new IOException("Illegal hex");
								}
								// Shifts in one nibble per character, most significant first:
								// "0000012C" gives 0x12C = 300. Eight nibbles fill 32 bits, so a
								// leading digit of 8 or above yields a negative int.
								retval = (retval << 4) + val;
							}
							return retval;
						}
						default: 
                        {
							throw new ArgumentException("Unknown accessSize");
						}
					}
                }
                finally 
                {
                    // Disposing removes the receiver from the Sender's dictionary. This must
                    // happen on every path, including exceptions, or later queries to an equal
                    // Dest fail to register.
                    if (rr != null) {
                        rr.Dispose();
                    }
				}
			}
		}

		/// <summary>
		/// Reads one element with DoubleWord access and unboxes the int returned by the general
		/// read.
		/// </summary>
		public int ReadDWordFromVariableArea(Dest dest, Area area, ReadWrite readWrite, int startAddress) 
		{
			return (int)ReadFromVariableFromArea(dest, AccessSize.DoubleWord, area, readWrite, startAddress, 1);
		}

		/// <summary>
		/// Builds a write command with MRC 01 and SRC 02 for one element, with the data appended as
		/// hex. A matching eight-character reply with response code 0 counts as success.
		/// </summary>
		public void WriteToVariableArea(Dest dest, AccessSize accessSize, Area area, int startAddress, long data) 
		{
            // Writes always encode the ReadWrite bit and one element; callers cannot change
            // either.
            ReadWrite readWrite = ReadWrite.ReadWrite;
            int nElements = 1;
			lock (dest) 
            {
                int mrc = 0x01;
                int src = 0x02;
                int memType = 0x0000;
                int writeType = ((int)accessSize << 6) + ((int)area << 1) + (int)readWrite;
                int dataLength;

				// Unsupported sizes are rejected here, before anything is transmitted.
				switch (accessSize) 
                {
					case CompoWay485Bus.AccessSize.DoubleWord: 
                    {
						dataLength = 8;
						break;
					}
					default: 
                    {
						throw new ArgumentException ("Unknown accessSize");
					}
				}

				// Sixteen header characters plus eight data characters for DoubleWord, 24 in all.
				byte[] cmd = new byte[16+dataLength];

				int cp = 0;
                cmd[cp++] = GetHexNibble(mrc, 1);
                cmd[cp++] = GetHexNibble(mrc, 0);
                cmd[cp++] = GetHexNibble(src, 1);
                cmd[cp++] = GetHexNibble(src, 0);
                cmd[cp++] = GetHexNibble(writeType, 1);
                cmd[cp++] = GetHexNibble(writeType, 0);
                cmd[cp++] = GetHexNibble(startAddress, 3);
                cmd[cp++] = GetHexNibble(startAddress, 2);
                cmd[cp++] = GetHexNibble(startAddress, 1);
                cmd[cp++] = GetHexNibble(startAddress, 0);
                cmd[cp++] = GetHexNibble(memType, 1);
                cmd[cp++] = GetHexNibble(memType, 0);
                cmd[cp++] = GetHexNibble(nElements, 3);
                cmd[cp++] = GetHexNibble(nElements, 2);
                cmd[cp++] = GetHexNibble(nElements, 1);
                cmd[cp++] = GetHexNibble(nElements, 0);
				for (int n = 0; n < dataLength; n++) 
                {
					// Data is written most significant nibble first: n = 0 takes nibble 7, so
					// 0x12345678 becomes "12345678". Only the low 32 bits of data are encoded.
					cmd[cp++] = GetHexNibble(data, dataLength-n-1);
				}

				byte SID = 0x00;
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    byte[] response_data;
                    int rr_responseCode;
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            throw new IOTimeoutException();
                        }
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            int rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                break;
                            }
                        }
                    }
                    if (rr_responseCode != 0) 
                    {
                        ThrowResponseCode( rr_responseCode );
                    }
					// A successful write reply carries only MRC, SRC and the response code, eight
					// characters.
					if (response_data.Length != 8) 
                    {
						throw new IOException("Illegal length of response");
					}
                }
                finally 
                {
                    if (rr != null) {
                        rr.Dispose();
                    }
				}
			}
		}

		/// <summary>
		/// Convenience form of WriteToVariableArea fixed to DoubleWord access.
		/// </summary>
		public void WriteDWordToVariableArea(Dest dest, Area area, int startAddress, long data) 
		{
			WriteToVariableArea(dest, AccessSize.DoubleWord, area, startAddress, data);
		}

		/// <summary>
		/// Encodes the low byte of val as two hex characters and drops higher bits, so 0x1FF gives
		/// "FF".
		/// </summary>
		static byte[] BuildHex2(int val) 
		{
			byte[] mask = new byte[2];
			
			int cp = 0;
			mask[cp++] = GetHexNibble(val, 1);
			mask[cp++] = GetHexNibble(val, 0);

			return mask;
		}

		/// <summary>
		/// Produces the four-character command prefix; for example, MRC 0x05 and SRC 0x03 give
		/// "0503".
		/// </summary>
		static byte[] BuildMrcSrcCommand(int mrc, int src) 
        {
			byte[] cmd = new byte[4];
			int cp = 0;
			cmd[cp++] = GetHexNibble(mrc, 1);
			cmd[cp++] = GetHexNibble(mrc, 0);
			cmd[cp++] = GetHexNibble(src, 1);
			cmd[cp++] = GetHexNibble(src, 0);

			return cmd;
		}

		/// <summary>
		/// Returns a new array holding the operands in order, leaving the inputs unchanged.
		/// </summary>
		static byte[] Concat(byte[] op1, byte[] op2) 
		{
			byte[] dst = new byte[op1.Length + op2.Length];
			Array.Copy(op1, 0, dst, 0, op1.Length);
			Array.Copy(op2, 0, dst, op1.Length, op2.Length);
			return dst;
		}

		static byte[] Concat(byte[] op1, byte[] op2, byte[] op3) 
		{
			byte[] dst = new byte[op1.Length + op2.Length + op3.Length];
			Array.Copy(op1, 0, dst, 0, op1.Length);
			Array.Copy(op2, 0, dst, op1.Length, op2.Length);
			Array.Copy(op3, 0, dst, op1.Length+op2.Length, op3.Length);
			return dst;
		}

		/// <summary>
		/// Sends an echo command with empty test data to every address, then reports the addresses
		/// whose receiver already holds a reply. Registration uses the same dictionary as other
		/// queries, so a duplicate Dest in addresses, or one with a query in progress, makes
		/// TransmitQuery throw.
		/// </summary>
		public Dest[] MultiCastEcho(Dest[] addresses) 
		{
			const int mrc = 0x08;
			const int src = 0x01;
			byte[] echoData = new byte[0];

			byte[] aCmd = BuildMrcSrcCommand(mrc, src);
			byte[] cmd = Concat(aCmd, echoData);

			byte SID = 0x00;
			ResponseReceiver[] rrs = new ResponseReceiver[addresses.Length];
            try
            {
            // The 100 ms pause after each send is the only time replies get to arrive, because the
            // collection loop below does not wait. With n addresses the method spends about n*100
            // ms here.
            for (int n = 0; n < rrs.Length; n++) 
            {
                rrs[n] = sender.TransmitQuery(addresses[n], SID, cmd);
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
			}
            }
            catch
            {
                // Disposes every receiver registered so far before rethrowing, so no entry is left
                // behind in the Sender's dictionary.
                for (int n = 0; n < rrs.Length; n++)
                {
                    if (rrs[n] != null)
                    {
                        rrs[n].Dispose();
                    }
                }
                throw;
            }
			List<Dest> results = new List<Dest>();
			for (int n = 0; n < rrs.Length; n++) 
            {
				ResponseReceiver rr = rrs[n];
                // A zero timeout only checks the queue: a reply counts only if it is already
                // there. Any Response routed to the receiver counts, whatever its end code or
                // content.
                Response response = rr.AwaitResponse(TimeSpan.FromSeconds(0.0D));
				if (response != null) 
                {
                    results.Add(addresses[n]);
				}
				// Each receiver is disposed so that later queries to the same Dest can register
				// again. An exception while transmitting disposes the receivers already allocated.
				rr.Dispose();
			}
            return results.ToArray();
		}

        /// <summary>
        ///   Reads information about the controller.
        /// </summary>
		public ControllerAttributes ReadControllerAttribues(Dest dest) 
		{
			// Reads the controller attributes with MRC 05 and SRC 03; the lock serializes calls
			// made through the same Dest object.
			lock (dest) 
            {
                int mrc = 0x05;
                int src = 0x03;

				byte[] cmd = BuildMrcSrcCommand(mrc, src);

				byte SID = 0x00;
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    byte[] response_data;
                    int rcp;
                    int rr_responseCode;
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            throw new IOTimeoutException();
                        }
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                break;
                            }
                        }
                    }
                    if (rr_responseCode != 0) 
                    {
                        ThrowResponseCode( rr_responseCode );
                    }
					// Eight header characters, ten model-number characters and four hex characters
					// for the buffer size make 22.
					if (response_data.Length != 22) 
                    {
						throw new IOException("Illegal length of response");
					}

					// The model number is taken as ten raw characters without trimming.
					string modelNo = ParseString(response_data, rcp, 10);
					rcp += 10;
					// The buffer size is decoded from four hex characters; for example, "00D9"
					// gives 217.
					int comBufferSize = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
					return new ControllerAttributes(modelNo, comBufferSize);
                }
                finally 
                {
                    if (rr != null) {
                        rr.Dispose();
                    }
				}
			}
		}

        /// <summary>
        ///   Reads the status of the controller.
        /// </summary>
		public ControllerStatus ReadControllerStatus(Dest dest) 
		{
			lock (dest) 
            {
                // MRC 06 with SRC 01 reads the controller status.
                int mrc = 0x06;
                int src = 0x01;

				byte[] cmd = BuildMrcSrcCommand(mrc, src);

				byte SID = 0x00;
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    byte[] response_data;
                    int rcp;
                    int rr_responseCode;
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            throw new IOTimeoutException();
                        }
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                break;
                            }
                        }
                    }
                    if (rr_responseCode != 0) 
                    {
                        ThrowResponseCode( rr_responseCode );
                    }
					// Eight header characters plus two hex characters each for the operating
					// status and the status flags make 12.
					if (response_data.Length != 12) 
                    {
						throw new IOException("Illegal length of response");
					}

					int sessionStatus = ParseHex(response_data[rcp++], response_data[rcp++]);
					int statusBitsVal = ParseHex(response_data[rcp++], response_data[rcp++]);
					// An operating status of 0 is reported as controlling. The flag byte is cast
					// to StatusBits without masking, so undefined bits pass through.
					return new ControllerStatus(sessionStatus == 0, (StatusBits)statusBitsVal);
                }
                finally 
                {
                    if (rr != null) {
                        rr.Dispose();
                    }
				}
			}
		}

		/// <summary>
		/// Sends the echo command followed by the raw echoData bytes and waits for a reply whose
		/// payload repeats them exactly. A timeout returns false instead of throwing, but end-code
		/// errors and nonzero response codes still throw.
		/// </summary>
		public bool Echo(Dest dest, byte[] echoData) 
		{
			// The limit is checked before the lock and before anything is sent; an empty array is
			// allowed.
			if (echoData.Length > 23) 
            {
				throw new ArgumentException("Length of echoData must be less or equal to 23");
			}

			lock (dest) 
            {
                int mrc = 0x08;
                int src = 0x01;

				byte[] aCmd = BuildMrcSrcCommand(mrc, src);
				byte[] cmd = Concat(aCmd, echoData);

				byte SID = 0x00;
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    int rr_responseCode;
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            // False is also the result when no reply with matching MRC, SRC,
                            // length and echoed bytes arrives within a wait.
                            return false;
                        }
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        byte[] response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            int rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                // A reply with the right codes but a different length or different
                                // bytes is ignored, and the loop waits again. For 4 echo bytes the
                                // reply must be 12 characters long.
                                if(response_data.Length == 8+echoData.Length) 
                                {
                                    bool compareOk = true;
                                    for(int n=0;n<echoData.Length;n++) 
                                    {
                                        if(echoData[n] != response_data[rcp++]) 
                                        {
                                            compareOk = false;
                                            break;
                                        }
                                    }
                                    if(compareOk) 
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
					// Reached only after a reply whose echo matched.
					if (rr_responseCode != 0) 
                    {
						ThrowResponseCode( rr_responseCode );
					}

                    return true;
                }
                finally 
                {
                    if (rr != null) {
                        rr.Dispose();
                    }
                }
            }
        }

        /// <summary>
        ///   Different codes instructing the controller what to do.
        /// </summary>
		public enum InstructionCode 
		{
			/// <summary>
			/// Values are implicit, 0 through 8 in declaration order, and are sent as the
			/// two-hex-digit instruction code, so RunStop goes out as "01".
			/// </summary>
			CommunicationsWriting,
			RunStop,
			MultiSP,
			ATExecuteCancel,
			WriteMode,
			SaveRAMData,
			SoftwareReset,
			MoveToSetupArea1,
			MoveToProtectLevel
		}

        /// <summary>
        ///   Instructs the controller to perform an operation.
        /// </summary>
		public void InstructOperation(Dest dest, InstructionCode instructionCode, int relatedInformation) 
		{
			// Sends an operation instruction with MRC 0x30 and SRC 0x05, followed by the
			// instruction code and the related information as two hex characters each, and expects
			// an eight-character reply.
			lock (dest) 
            {
                int mrc = 0x30;
                int src = 0x05;

				byte[] aCmd = BuildMrcSrcCommand(mrc, src);
				byte[] bCmd = BuildHex2((int)instructionCode);
				// Only the low byte of relatedInformation is encoded.
				byte[] cCmd = BuildHex2(relatedInformation);

				// For SoftwareReset (6) with related information 0, the command text is "3005" +
				// "06" + "00".
				byte[] cmd = Concat(aCmd, bCmd, cCmd);

				byte SID = 0x00;
				ResponseReceiver rr = sender.TransmitQuery(dest, SID, cmd);
                try 
                {
                    byte[] response_data;
                    int rr_responseCode;
                    for (; ; ) 
                    {
                        Response response = rr.AwaitResponse(requestTimeout);
                        if (response == null) 
                        {
                            throw new IOTimeoutException();
                        }
                        if (response.EndCode != 0 && response.EndCode != EndCodeLookAtResponseCode) 
                        {
                            ThrowEndCode(response.EndCode);
                        }

                        response_data = response.Data;
                        if (response_data.Length >= 8) 
                        {
                            int rcp = 0;
                            int rr_mrc = ParseHex(response_data[rcp++], response_data[rcp++]);
                            int rr_src = ParseHex(response_data[rcp++], response_data[rcp++]);
                            rr_responseCode = ParseHex(response_data[rcp++], response_data[rcp++], response_data[rcp++], response_data[rcp++]);
                            if (rr_mrc == mrc && rr_src == src) 
                            {
                                break;
                            }
                        }
                    }
                    if (rr_responseCode != 0) 
                    {
                        ThrowResponseCode( rr_responseCode );
                    }
					if (response_data.Length != 8) 
                    {
						throw new IOException("Illegal length of response");
					}
                }
                finally 
                {
                    if (rr != null) {
                        rr.Dispose();
                    }
				}
			}
		}

        /// <summary>
        ///   Flags used to read the operational status of the controller.
        /// </summary>
		public enum StatusBits : int 
		{
			/// <summary>
			/// Flag values combine bitwise; the status byte read from the controller is cast to
			/// this type directly.
			/// </summary>
			None = 0x0000,
			HeaterOvercurrent = 0x0001,
			HeaterCurrentHold = 0x0002,
			HBError = 0x0004,
			DisplayRangeExceeded = 0x0020,
			InputError = 0x0040
		}

        /// <summary>
        ///   Specifies the size of each element in read and write commands.
        /// </summary>
		public enum AccessSize : int 
		{
			/// <summary>
			/// Shifted into bits 6-7 of the type byte in read and write commands; DoubleWord is the
			/// only size the request methods accept.
			/// </summary>
			DoubleWord = 3
		}

        /// <summary>
        ///   Specifies the variable area accessed by read and write commands.
        /// </summary>
		public enum Area : int 
		{
			/// <summary>
			/// Shifted left by one into the type byte.
			/// </summary>
			Area0 = 0,
			Area1 = 1
		}

        /// <summary>
        ///   Specifies read/write access of the requested variable area.
        /// </summary>
		public enum ReadWrite : int 
		{
			/// <summary>
			/// Occupies bit 0 of the type byte.
			/// </summary>
			ReadOnly = 0,
			ReadWrite = 1
		}

        /// <summary>
        ///   Information about the controller.
        /// </summary>
		public class ControllerAttributes 
		{
			/// <summary>
			/// Set once from the reply and exposed read-only.
			/// </summary>
			string modelNo;
			int comBufferSize;

            internal ControllerAttributes(string modelNo, int comBufferSize) 
            {
                this.modelNo = modelNo;
                this.comBufferSize = comBufferSize;
            }

            /// <summary>
            ///   Gets the controller model number.
            /// </summary>
			public string ModelNo 
            {
				get {
					return modelNo;
				}
			}

            /// <summary>
            ///   Gets the size of the transmit and receive buffers.
            /// </summary>
            public int ComBufferSize 
            {
				get {
					return comBufferSize;
				}
			}
		}

        /// <summary>
        ///   Operational status of the controller.
        /// </summary>
		public class ControllerStatus 
		{
			/// <summary>
			/// Derived from the operating-status field: true when that field was 0.
			/// </summary>
			bool isControlling;
			StatusBits statusBits;

            internal ControllerStatus(bool isControlling, StatusBits statusBits) 
            {
                this.isControlling = isControlling;
                this.statusBits = statusBits;
            }

            /// <summary>
            ///   Gets if the controller is controlling.
            /// </summary>
			public bool IsControlling 
            {
				get {
					return isControlling;
				}
			}

            /// <summary>
            ///   Gets the status bits of the controller.
            /// </summary>
            public StatusBits Status 
            {
				get {
					return statusBits;
				}
			}
		}

        /// <summary>
        /// Holds the state of one outstanding query: the frame that was sent, a queue of routed
        /// replies and a failure flag. The receive path fills it while the requesting thread waits
        /// on it, and Dispose removes it from the Sender's dictionary.
        /// </summary>
        class ResponseReceiver : IDisposable 
        {
            CompoWay485Bus owner;
            Dest dest;
            Packet sentPacket;

            /// <summary>
            /// Replies queue in arrival order; several may arrive for one query, and the request
            /// loops skip those that do not match.
            /// </summary>
            Queue<Response> responses = new Queue<Response>();
            EventSemaphore eventReceived = new EventSemaphore(false);

            /// <summary>
            /// Set under the lock by FlagFailed; once set, each later AwaitResponse throws.
            /// </summary>
            bool failed;

            internal ResponseReceiver(CompoWay485Bus _owner, Dest _dest) 
            {
                this.owner = _owner;
                this.dest = _dest;
            }

            /// <summary>
            /// Only deregisters; any queued replies stay with the object.
            /// </summary>
            public void Dispose() 
            {
                owner.sender.DeallocateResponseReceiver(this);
            }

            internal Dest Dest
            {
                get 
                {
                    return dest;
                }
            }
            internal Packet SentPacket
            {
                get
                {
                    return sentPacket;
                }
                set
                {
                    sentPacket = value;
                }
            }

            /// <summary>
            /// Waits at most once for the timeout and returns a queued reply or null. A pulse from
            /// FlagFailed during the wait ends it with an empty queue, so that call returns null
            /// and the failure shows only on the next call.
            /// </summary>
            internal Response AwaitResponse(TimeSpan timeout) 
            {
                lock (this) 
                {
                    if (failed) 
                    {
                        throw new IOException("Socket has failed");
                    }
					if (responses.Count==0) 
                    {
						// Monitor.Wait releases the lock, so AddResponse and FlagFailed can enter
						// and pulse it.
						Monitor.Wait(this, timeout);
					}
					if (responses.Count==0) 
                    {
						return null;
					}
                    return responses.Dequeue();
                }
            }

        	/// <summary>
        	/// Compares an incoming frame byte for byte with the frame this receiver sent; an
        	/// identical frame is reported as loopback and is not queued as a response.
        	/// </summary>
        	internal bool IsLoopback(Packet incomingPacket) 
            {
				if (sentPacket == null)
					return false;
				// Lengths are compared first, so one count bounds the loop over both frames.
				if(incomingPacket.Length != sentPacket.Length)
					return false;
				byte[] inData = sentPacket.Data;
				byte[] outData = incomingPacket.Data;
				int outCp = sentPacket.start;
				int inCp = incomingPacket.start;
                for (int n = 0, endCondition = incomingPacket.Length; n < endCondition; n++) 
                {
					if(inData[outCp+n] != outData[inCp+n])
						return false;
				}
				return true;
			}

            /// <summary>
            /// Pulse wakes the thread waiting in AwaitResponse, if any.
            /// </summary>
            internal void AddResponse(Response response) 
            {
                lock (this) 
                {
                    responses.Enqueue(response);
                    Monitor.Pulse(this);
                }
            }

            /// <summary>
            /// Pulses so that a waiting thread wakes at once instead of sitting out its timeout.
            /// </summary>
            internal void FlagFailed() 
            {
                lock (this) 
                {
                    failed = true;
                    Monitor.Pulse(this);
                }
            }
        }

        /// <summary>
        /// Immutable pair of the end code taken from a received frame header and the text between
        /// that header and ETX.
        /// </summary>
        class Response 
        {
            int endCode;
            byte[] data;

            internal Response(int endCode, byte[] data) 
            {
                this.endCode = endCode;
                this.data = data;
            }

            internal int EndCode 
            {
                get 
                {
                    return endCode;
                }
            }
            internal byte[] Data 
            {
                get 
                {
                    return data;
                }
            }
        }

        /// <summary>
        /// Turns command text into frames, forwards them down the chain and parses the byte stream
        /// that comes back. Its receive state is kept across calls, so frames split over several
        /// incoming packets are reassembled.
        /// </summary>
        class Sender : ChainedSenderSocket 
        {
			CompoWay485Bus owner;

            /// <summary>
            /// Holds the frame being assembled; a frame longer than 1000 bytes is dropped.
            /// </summary>
            byte[] receiveBuffer = new byte[1000];
            /// <summary>
            /// Reused for every assembled frame to present the buffer contents as a Packet.
            /// </summary>
            UnmanagedPacket tmpReceivePacket = new UnmanagedPacket();

            /// <summary>
            /// Frame assembly state: whether a frame is in progress, how many bytes are stored so
            /// far, and whether the next byte is the BCC that follows ETX.
            /// </summary>
            bool isReceivingPacket;
			int receivedPacketLength;
			bool isNextByteBCC;
            /// <summary>
            /// Set by senderFailed; after that, TransmitCommand and TransmitQuery throw, and newly
            /// allocated receivers start out failed.
            /// </summary>
            bool hasSenderFailed;

            /// <summary>
            /// Keyed by Dest value, which allows at most one outstanding query per node and
            /// sub-address. It is guarded by its own lock because the receive path reads it while
            /// requests add and remove entries.
            /// </summary>
            Dictionary<Dest, ResponseReceiver> receivers = new Dictionary<Dest, ResponseReceiver>();

            internal Sender(CompoWay485Bus owner, ReceiverSocket receiver) : base(receiver) 
            {
                this.owner = owner;
            }

            internal ReceiverSocket Receiver 
            {
                get 
                {
                    return base.getReceiverSocket();
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException when an equal Dest is already registered,
            /// which is what stops a second concurrent query to the same address.
            /// </summary>
            internal ResponseReceiver AllocateResponseReceiver(Dest dest) 
            {
                ResponseReceiver rv = new ResponseReceiver(owner, dest);
                lock (receivers) 
                {
                    receivers.Add(dest, rv);
                }
                // Checked after registration, so a failure reported between TransmitQuery's check
                // and this point still reaches the new receiver.
                if (hasSenderFailed) 
                {
                    rv.FlagFailed();
                }
                return rv;
            }

            internal void DeallocateResponseReceiver(ResponseReceiver receiver) 
            {
                lock (receivers) 
                {
                    receivers.Remove(receiver.Dest);
                }
            }

            /// <summary>
            /// An 'X' or 'x' in the high position gives -1, matching how Dest values below zero are
            /// sent. Otherwise the two characters are read as decimal digits, so '1','2' gives 12.
            /// Other characters are not checked; their values come from plain subtraction of '0'.
            /// </summary>
            static int ParseAddress(byte chHi, byte chLo) 
            {
                if (chHi == (byte)'X' || chHi == (byte)'x') 
                {
                    return -1;
                }
                else 
                {
                    int hi = chHi - (byte)'0';
                    int lo = chLo - (byte)'0';
                    int rv = hi * 10 + lo;
                    return rv;
                }
            }

			/// <summary>
			/// Validates one complete frame and routes it: STX, two address fields, two end-code
			/// characters, a body up to ETX, then a BCC. A frame that fails any check is dropped
			/// silently, as is a frame whose address has no registered receiver.
			/// </summary>
			void ReceiveFullBackwardPacket(Packet packet, int hFrom) 
            {
				byte[] byteArray = packet.Data;

				int cp = packet.start;
				int n = cp;

				// Parse STX
				if (byteArray[n++] != STX) 
                {
					return;
				}

				// Requires the eight header characters after STX to be present before they are
				// read.
				if (n + 8 > packet.end)
					return;

				// Parse destination address
                int sourceNodeNumber = ParseAddress(byteArray[n++], byteArray[n++]);
                int sourceSubAddress = ParseAddress(byteArray[n++], byteArray[n++]);
                // These two hex characters are passed on as the Response's end code.
                int sid = CompoWay485Bus.ParseHex(byteArray[n++], byteArray[n++]);

				// Parse body
				int bodyLength = 0;
				// Scans for the first ETX; the bytes between the header and that ETX form the
				// body, whose content is not checked.
				for(; n + bodyLength < packet.end; bodyLength++) 
                {
					if(byteArray[n+bodyLength] == ETX) 
                    {
						break;
					}
				}
				// If no ETX appears before the end of the packet, the frame is dropped.
				if(n + bodyLength >= packet.end)
					return;

				byte[] fins = new byte[bodyLength];
                for (int m = 0; m < bodyLength; m++) 
                {
					fins[m] = byteArray[n++];
				}

				// Parse ETX (End of Text)
				if (byteArray[n++] != ETX)
					return;

				// Read BCC (Check Byte)
				if (n >= packet.end) 
                {
					return;
				}
				// The check byte is the XOR of every byte after STX up to and including ETX, the
				// same span TransmitCommand covers when sending.
				byte bccCalc = 0;
                for (int m = cp + 1; m < n; m++) 
                {
                    bccCalc ^= byteArray[m];
				}
				byte bccRead = byteArray[n++];
				if(bccRead != bccCalc) 
                {
					return;
				}

				// Destination address
				Dest address = new Dest(sourceNodeNumber, sourceSubAddress);
                ResponseReceiver pending;
                lock (receivers)
                {
                    receivers.TryGetValue(address, out pending);
                }
                if (pending != null) 
                {
                    // Any failure while delivering a reply is swallowed so that the receive path
                    // keeps running.
                    try 
                    {
                        ResponseReceiver responseReceiver = pending;
                        // A frame equal to the one sent is skipped, so the request loops only see
                        // other frames.
                        if (!responseReceiver.IsLoopback(packet)) 
                        {
                            Response response = new Response(sid, fins);
                            responseReceiver.AddResponse(response);
                        }
                    }
                    catch (Exception) 
                    {
                    }
                }
			}

            /// <summary>
            /// After this, bytes are ignored until the next STX.
            /// </summary>
            private void CancelPacket() 
            {
                isReceivingPacket = false;
                isNextByteBCC = false;
                receivedPacketLength = 0;
			}

            /// <summary>
            /// Feeds one byte into frame assembly. STX starts a new frame and later bytes are
            /// buffered. ETX marks the next byte as the BCC, and that BCC byte completes the frame,
            /// which is then parsed before the state resets.
            /// </summary>
            private void ReceiveBackwardByte(byte ch) 
            {
				// An STX value in the BCC position is stored as the BCC instead of restarting,
				// because the BCC can take any byte value. Elsewhere, an STX discards a partial
				// frame and starts over.
				if (ch == STX && !isNextByteBCC) 
                {
					isReceivingPacket = true;
					receivedPacketLength = 0;
					isNextByteBCC = false;
                    receiveBuffer[receivedPacketLength++] = ch;
					return;
				} 
                else 
                {
					// Receiving packet
					if (isReceivingPacket) 
                    {
						// A frame longer than the buffer is discarded, and reception waits for the
						// next STX.
						if (receivedPacketLength >= receiveBuffer.Length) 
                        {
							// Overflow
                            CancelPacket();
							return;
						}
						receiveBuffer[receivedPacketLength++] = ch;

						if (isNextByteBCC) 
                        {
                            tmpReceivePacket.SetData(receiveBuffer, 0, receivedPacketLength);
                            ReceiveFullBackwardPacket(tmpReceivePacket, 0);
                            CancelPacket();
                            return;
						}

						// The byte after the first ETX is always treated as the BCC, so a body
						// cannot contain the ETX value.
						if (ch == ETX) 
                        {
							isNextByteBCC = true;
						}
					}
				}
			}


			/// <summary>
			/// An incoming packet may hold part of a frame or several frames; every byte goes
			/// through the same state machine in order.
			/// </summary>
			public override void receiveBackwardPacket(GaltaVan.Com.Packet packet, int hFrom) 
            {
                byte[] byteArray = packet.Data;
				for (int n = packet.start, end = packet.end; n < end; n++) 
                {
					ReceiveBackwardByte(byteArray[n]);
				}
			}

            /// <summary>
            /// Records the failure and flags every registered receiver. The receivers are copied
            /// out under the lock and flagged outside it, so FlagFailed never runs while the
            /// dictionary is locked.
            /// </summary>
            public override void senderFailed() 
            {
                hasSenderFailed = true;
                ResponseReceiver[] rrs;
                lock (receivers) 
                {
                    rrs = new ResponseReceiver[receivers.Count];
                    receivers.Values.CopyTo(rrs, 0);
                }
                for (int n = 0; n < rrs.Length; n++) 
                {
                    rrs[n].FlagFailed();
				}
			}

			/// <summary>
			/// Encodes the tens digit as ASCII; for example, 23 gives '2'. Only the last two
			/// decimal digits are kept, so 123 is sent as '2','3', and negative values become 'X'.
			/// </summary>
			private static byte GetAddressHiByte(int address) 
            {
				if (address < 0) 
                {
					return (byte)'X';
				}
				return (byte)(address / 10 % 10 + '0');
			}

			private static byte GetAddressLoByte(int address) 
            {
				if (address < 0) 
                {
					return (byte)'X';
				}
				return (byte)(address % 10 + '0');
			}

			/// <summary>
			/// Builds and forwards one frame. For node 1, sub-address 0, SID 0 and command "0503",
			/// the frame is STX, '0','1','0','0','0', "0503", ETX and the BCC, 6 + 4 + 2 = 12
			/// bytes.
			/// </summary>
			internal void TransmitCommand(Dest dest, byte SID, byte[] command, int commandLength, ResponseReceiver responseRecevier) 
            {
                if (hasSenderFailed) 
                {
                    throw new IOException("Socket has failed");
				}

				int destNodeNumber = dest.NodeNumber;
				int destSubAddress = dest.SubAddres;

				// The command is sent in the following format:
				//	 [STX]
				//   [destination node number (2 byte)]
				//   [destination local node sub-address (2 byte)]
				//	 [SID]
				//	 [command]
				//	 0x03 ETX
				//	 checksum

				byte[] src = new byte[6 + commandLength + 2];

				int cp = 0;
				src[cp++] = STX;
				src[cp++] = GetAddressHiByte(destNodeNumber);
				src[cp++] = GetAddressLoByte(destNodeNumber);
				src[cp++] = GetAddressHiByte(destSubAddress);
				src[cp++] = GetAddressLoByte(destSubAddress);
				// SID goes out as a single hex digit taken from its low nibble.
				src[cp++] = CompoWay485Bus.GetHexNibble(SID, 0);

                for (int n = 0; n < commandLength; n++) 
                {
					src[cp++] = command[n];
				}

				src[cp++] = ETX;

                byte bcc = 0;
				// XOR over every byte after STX through ETX, which cp now points just past; the
				// receiver checks the same span.
				for (int n = 1; n < cp; n++) 
                {
					bcc ^= src[n];
				}
				src[cp++] = bcc;

                UnmanagedPacket packet = new UnmanagedPacket(src);
                if (responseRecevier != null) 
                {
                    // Stored so that IsLoopback can recognise this frame if it comes back. It is
                    // set before forwarding, so the comparison is in place when any frame arrives.
                    responseRecevier.SentPacket = packet;
                }
                base.relayForwardPacket(packet, 0);
			}

			internal void TransmitCommand(Dest dest, byte SID, byte[] command, ResponseReceiver responseRecevier) 
            {
                TransmitCommand(dest, SID, command, command.Length, responseRecevier);
			}

			/// <summary>
			/// Fails early when the sender has failed, then registers the receiver before
			/// transmitting. The caller owns the returned receiver and must dispose it.
			/// </summary>
			internal ResponseReceiver TransmitQuery(Dest dest, byte SID, byte[] command, int commandLength) 
            {
                if (hasSenderFailed) 
                {
                    throw new IOException("Socket has failed");
                }

				ResponseReceiver rv = AllocateResponseReceiver(dest);
                TransmitCommand(dest, SID, command, commandLength, rv);
				return rv;
			}

			internal ResponseReceiver TransmitQuery(Dest dest, byte SID, byte[] command) 
            {
                return TransmitQuery(dest, SID, command, command.Length);
			}
		}
	}
}
