/*
 * Base class for SCPI connections. It turns outgoing command strings into byte packets relayed
 * forward along the socket chain, and turns incoming backward packets into strings for the
 * subclass's processResponse. It also checks SCPI definite-length block responses. Both directions
 * reuse scratch arrays that grow when a message does not fit.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Protocols.Scpi
{
	/// <summary>
	/// Superclass of socket connection to SCPI devices,
	/// both device side and client side.
	/// </summary>
    public abstract class SCPISocket : ChainedSenderSocket
	{
        /// <summary>
        /// Returns the payload of a block made of '#', one digit giving the count of length digits,
        /// the length digits, then the data. Returns null for null, too-short or mismatched input.
        /// Example: "#15hello" gives lenInd 1, len 5 and i 3; 3 + 5 equals the length 8, so "hello"
        /// is returned.
        /// </summary>
        public static string verifyLengthEncodedResponse(string response)
        {
            if (response == null)
            {
                return null;
            }
            int responseLen = response.Length;
            if (responseLen < 2)
            {
                return null;
            }
            if (response[0] != '#')
            {
                return null;
            }
            int lenInd = response[1] - '0';
            if (responseLen < lenInd + 2)
            {
                return null;
            }
            int len = 0;
            int i = 2;
            for (int n = 0; n < lenInd; n++)
            {
                len = 10 * len + (response[i++] - '0');
            }
            // The declared length must match the remaining characters exactly; extra or missing
            // characters yield null.
            if (responseLen != i + len)
            {
                return null;
            }
            string rString = response.Substring(i, (responseLen) - (i));
            return rString;
        }
        protected SCPISocket(ReceiverSocket receiver) : base(receiver)
		{
		}

        private char[] tmpCharArray = new char[100];
        private byte[] tmpByteArray = new byte[100];
        private UnmanagedPacket tmpPacket = new UnmanagedPacket();

        public void sendCommand(string command)
        {
            // Each char is cast to a byte, keeping only its low 8 bits. When the array is too
            // small, it grows to twice the command length plus 5.
            int l = command.Length;
            if (l > tmpByteArray.Length)
            {
                tmpByteArray = new byte[(l*2) + 5];
            }
            for (int i = 0; i < l; i++)
            {
                char c = command[i];
                tmpByteArray[i] = (byte) c;
            }
            tmpPacket.SetData(tmpByteArray, 0, l);
            relayForwardPacket(tmpPacket, 0);
        }

        public override void receiveBackwardPacket(Packet packet, int hFrom)
		{
            // Bytes from packet.start to packet.end are widened one-to-one into chars before the
            // response string is built.
            int l = (packet.end - packet.start);
            if (l > tmpCharArray.Length)
            {
                tmpCharArray = new char[(l*2) + 5];
            }
            byte[] data = packet.Data;
            int start = packet.start;
            int i = 0;
			while (i < l)
			{
				tmpCharArray[i] = (char) data[i + start];
				i++;
			}
			string response = new System.String(tmpCharArray, 0, l);
			processResponse(response);
		}

		protected abstract void processResponse(string response);
    }
}
