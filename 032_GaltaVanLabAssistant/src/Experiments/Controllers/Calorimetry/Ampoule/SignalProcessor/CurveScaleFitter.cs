using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	/// <summary>
	/// Finds best linear fit to find a scale factor and the zero levels
	/// between two DDS curves. The zero is the value at the center of
	/// a ramp, not the asymptotic initial / final value of the DDS measurements.
	/// 
	/// New points are added using the Input method. Calling the Fit 
	/// method returns the result of the linear regression.
	/// </summary>
	internal class CurveScaleFitter
	{
		LeastSquareFitter srcZeroFitter = new LeastSquareFitter(1);
		LeastSquareFitter dstZeroFitter = new LeastSquareFitter(1);
		LeastSquareFitter scaleFitter = new LeastSquareFitter(2);


		double[] tmpLine1 = new double[1];
		double[] tmpLine2 = new double[2];

		/// <summary>
		/// Each point feeds three independent weighted fits: a constant fit of the source, a
		/// constant fit of the destination, and a line mapping source to destination.
		/// </summary>
		public void Input(double ySrc,double yDst,double weight)
		{
			// A single regressor of 1.0 makes the least-squares solution the weighted mean of the
			// inputs, which serves as the zero level.
			tmpLine1[0] = 1.0;
			srcZeroFitter.addLine(tmpLine1,ySrc,weight,false);
			dstZeroFitter.addLine(tmpLine1,yDst,weight,false);
			// Row [1, ySrc] fits yDst = offset + scale*ySrc; for example, points (1,3) and (2,5)
			// give offset 1 and scale 2.
			tmpLine2[0] = 1.0;
			tmpLine2[1] = ySrc;
			scaleFitter.addLine(tmpLine2,yDst,weight,false);
		}

		public void Input(double ySrc,double yDst)
		{
			Input(ySrc,yDst,1.0);
		}

		/// <summary>
		/// Returns null if any of the three fits cannot be solved, for example when no points were
		/// added.
		/// </summary>
		public Fit Solve()
		{
			double[] scaleLine = scaleFitter.solve();
			double[] srcLine = srcZeroFitter.solve();
			double[] dstLine = dstZeroFitter.solve();
			if (scaleLine==null || srcLine==null || dstLine==null)
				return null;
			double srcZero = srcLine[0];
			double dstZero = dstLine[0];
			// The offset is the value of the fitted line at ySrc = SrcZero.
			double srcScale = scaleLine[1];
			double srcOffset = scaleLine[0] + srcScale*srcZero;
			return new Fit(srcZero,dstZero,srcOffset,srcScale);
		}

		/// <summary>
		/// Contains the result of the a CurveScaleFitter curve. Four properties are found:
		/// SrcZero, DstZero, SrcOffset & SrcScale. With dsrc = srcOffset + srcScale*(src-srcZero), 
		/// the following holds: src = srcZero, dsrc = srcOffset and dst = dstZero.
		/// </summary>
		public class Fit
		{
			/// <summary>
			/// The zero value of the source curve, or, equivalently, the
			/// "zero" value of the perturbated curves.
			/// </summary>
			public readonly double SrcZero;
			/// <summary>
			/// The zero value of the destination curve. Is mapped to the
			/// same curve on the difference side as the source value.
			/// </summary>
			public readonly double DstZero;
			/// <summary>
			/// With dsrc = srcOffset + srcScale*(src-srcZero), 
			/// the following holds: src = srcZero, dsrc = srcOffset.
			/// </summary>
			public readonly double SrcOffset;
			/// <summary>
			/// With dsrc = srcOffset + srcScale*(src-srcZero), 
			/// the following holds: src = srcZero, dsrc = srcOffset.
			/// </summary>
			public readonly double SrcScale;

			internal Fit(double srcZero,double dstZero,double srcOffset,double srcScale)
			{
				this.SrcZero = srcZero;
				this.DstZero = dstZero;
				this.SrcOffset = srcOffset;
				this.SrcScale = srcScale;
			}
		}
	}
}
