using System;
using System.Collections.Generic;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary>
	/// A calibration point for heat capacity.
	/// </summary>
	///<threadsafety static="false" instance="false"/>
	public struct HeatCapacityPoint
	{
		/// <summary>P heater of calibration point.
		/// </summary>
		internal double P_heater;

		/// <summary>P measured of calibration point.
		/// </summary>
		internal double P_measured;

		/// <summary>Flow rates of calibration point.
		/// </summary>
		internal double[] flowRates;

		/// <summary>Constructs a heat capacity calibration point.
		/// </summary>
		/// <param name="P_heater">P_heater power of calibration point.</param>
		/// <param name="P_measured">P_measured power of calibration point.</param>
		/// <param name="flowRates">Flow rates of calibration point.</param>
		public HeatCapacityPoint( double P_heater, double P_measured, double[] flowRates )
		{
			this.P_heater = P_heater;
			this.P_measured = P_measured;
			// The flow array is copied so the caller cannot change the point later; a null array
			// throws here.
			this.flowRates = (double[])flowRates.Clone();
		}
		/// <summary>
		/// Gets the heater power of this calibration point.
		/// </summary>
		public double P_Heater { get { return P_heater; } }
		/// <summary>
		/// Gets the measured power of this calibration point.
		/// </summary>
		public double P_Measured { get { return P_measured; } }
		/// <summary>
		/// Gets the number of flow rates.
		/// </summary>
		public int NumFlows { get { return flowRates.Length; } }
		/// <summary>
		/// Gets a flow.
		/// </summary>
		/// <param name="index">Index of the flow.</param>
		/// <returns>The flow value.</returns>
		public double GetFlow( int index )
		{
			return flowRates[index];
		}
	}
	/// <summary>
	/// A calibration point for heatcapacity.
	/// </summary>
	public class HeatCapacityCalibrationPoint
	{
		/// <summary>Calculator input of this point.</summary>
		private HeatCapacityPoint input;
		/// <summary>Heat capacity of the calibration point.</summary>
		private DoubleEx heatCapacity;
		/// <summary>Constructs a calibration point.</summary>
		/// <param name="input">Calibrition input.</param>
		/// <param name="heatCapacity">Heat capacity of the calibration point.</param>
		public HeatCapacityCalibrationPoint( HeatCapacityPoint input, DoubleEx heatCapacity )
		{
			this.input = input;
			this.heatCapacity = heatCapacity;
		}
		/// <summary>Constructs a calibration point.</summary>
		/// <param name="P_heater">Heater input of this calibration point.</param>
		/// <param name="P_measured">Measured of this calibration point.</param>
		/// <param name="flowRates">Flow rates of this calibration point.</param>
		/// <param name="heatCapacity">Heat capacity of the calibration point.</param>
		public HeatCapacityCalibrationPoint( double P_heater, double P_measured, double[] flowRates, DoubleEx heatCapacity )
			: this( new HeatCapacityPoint( P_heater, P_measured, flowRates ), heatCapacity )
		{
		}
		/// <summary>
		/// Gets the calibration input set of this point.
		/// </summary>
		public HeatCapacityPoint Input { get { return input; } }
		/// <summary>
		/// Gets the heat capacity of the calibration point.
		/// </summary>
		public DoubleEx HeatCapacity { get { return heatCapacity; } }
	}
	/// <summary>
	/// A calculator that calculates heat capacity with a
	/// linear model.
	/// </summary>
	///<threadsafety static="false" instance="false"/>
	internal class LinearHeatCapacityCalculator : IHeatCapacityCalculator
	{
		/// <summary>P0 of the model.</summary>
		private double P_0;
		/// <summary>Constant term of the model.</summary>
		private double C_0;
		/// <summary>Term multiplying by the heatflow in the model.</summary>
		private double C_1;
		/// <summary>Constructs a heat capacity calculator.</summary>
		/// <param name="P_0">P0 of the model.</param>
		/// <param name="C_0">Constant term of the model.</param>
		/// <param name="C_1">Term multiplying by the heatflow in the model.</param>
		internal LinearHeatCapacityCalculator( double P_0, double C_0, double C_1 )
		{
			this.P_0 = P_0;
			this.C_0 = C_0;
			this.C_1 = C_1;
		}

		public double Evaluate( HeatCapacityPoint point )
		{
			// Heat capacity is C_0 + C_1 * P_heater / (P_measured - P_0). For example, C_0=1,
			// C_1=2, P_heater=10, P_measured=7 and P_0=2 give 1 + 2*10/5 = 5. When P_measured
			// equals P_0 the result is infinite or NaN.
			return C_0 + C_1 * point.P_heater / ( point.P_measured - P_0 );
		}

		public static LinearHeatCapacityCalculator CreateFull( HeatCapacityCalibrationPoint[] pts )
		{
			return null;
		}
		public static LinearHeatCapacityCalculator CreateFull( double P_0, HeatCapacityCalibrationPoint[] pts )
		{
			// The first point supplies the flow rates for the extra P_0 point, so the array must
			// not be empty.
			double[] firstFlowRates = pts[0].Input.flowRates;
			List<HeatCapacityCalibrationPoint> ptList = new List<HeatCapacityCalibrationPoint>();
			// A point with zero heater power and a measured power of P_0 is put first, with an
			// undefined heat capacity.
			ptList.Add( new HeatCapacityCalibrationPoint( 0.0, P_0, firstFlowRates, DoubleEx.Undefined ) );
			ptList.AddRange( pts );
			return CreateFull( ptList.ToArray() );
		}
	}
}
