/*
 * Wraps one serial number string as an IPortHandle. Equality, hash and display text all come from
 * that string alone.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
    using System;
    using GaltaVan.LabAssistant.Server.Device;

	public class FTDIPortHandle : IPortHandle
	{
		public FTDIPortHandle(string serialNo)
		{
			this.serialNo = serialNo;
		}

		string serialNo;

		public string SerialNo
		{
			get { return serialNo; }
		}

		public override int GetHashCode() 
		{
			return serialNo.GetHashCode ();
		}
		
		/// <summary>
		/// Returns false for null or non-FTDIPortHandle objects. String.Equals compares ordinally
		/// and is case-sensitive, so "ab" and "AB" are different handles.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (!(obj is FTDIPortHandle))
				return false;

			FTDIPortHandle other = (FTDIPortHandle) obj;

			return String.Equals (this.serialNo, other.serialNo);
		}

		public override string ToString() 
		{
			// Example: serial "X9" displays as "FTDI:X9".
			return "FTDI:" + serialNo;
		}
	}
}
