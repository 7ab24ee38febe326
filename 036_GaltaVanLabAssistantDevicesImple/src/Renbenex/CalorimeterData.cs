using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// A calorimeter's converter constants at one moment, as its advanced settings show them.
	/// </summary>
	[Serializable]
	public class CalorimeterADData
	{
		private readonly double uToP;
		private readonly double adOffset;

		public CalorimeterADData(double uToP, double adOffset)
		{
			this.uToP = uToP;
			this.adOffset = adOffset;
		}

		public double UToP
		{
			get { return uToP; }
		}

		public double ADOffset
		{
			get { return adOffset; }
		}
	}

	/// <summary>
	/// The constants of one calibration heater at one moment.
	/// </summary>
	[Serializable]
	public class CalorimeterSingleHeaterData
	{
		private readonly double resistance;
		private readonly double currentReference;

		public CalorimeterSingleHeaterData(double resistance, double currentReference)
		{
			this.resistance = resistance;
			this.currentReference = currentReference;
		}

		public double Resistance
		{
			get { return resistance; }
		}

		public double CurrentReference
		{
			get { return currentReference; }
		}
	}

	/// <summary>
	/// The constants of a calorimeter's two calibration heaters, A and B.
	/// </summary>
	[Serializable]
	public class CalorimeterHeaterData
	{
		private readonly CalorimeterSingleHeaterData a;
		private readonly CalorimeterSingleHeaterData b;

		public CalorimeterHeaterData(CalorimeterSingleHeaterData a, CalorimeterSingleHeaterData b)
		{
			this.a = a;
			this.b = b;
		}

		public CalorimeterSingleHeaterData A
		{
			get { return a; }
		}

		public CalorimeterSingleHeaterData B
		{
			get { return b; }
		}
	}
}
