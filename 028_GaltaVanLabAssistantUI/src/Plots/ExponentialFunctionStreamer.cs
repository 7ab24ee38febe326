using System;

using GaltaVan.UI.Plots;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// A streamer for the ExponentialFunction.
	/// </summary>
	public class ExponentialFunctionStreamer : IDataSetStreamer
	{
		/// <summary>
		/// Streams the ExponentialFunction to a DataSet and returns it.
		/// </summary>
		public GaltaVan.DataSets.Value Stream(object obj) {
			if(!(obj is ExponentialFunction))
				throw new ArgumentException("The supplied obj is not an " +
					"ExponentialFunction");

			ExponentialFunction f = (ExponentialFunction)obj;

			DataSet ds = new DataSet();

			// The span covers every double, so the single interval built by the constructor is
			// always the first one returned.
			ExponentialFunction.ExponentialInterval interval = 
				(ExponentialFunction.ExponentialInterval)f.getIntervalsOverSpan(
				Double.MinValue, Double.MaxValue)[0];

			ds.setFloat("x0", interval.x0);
			ds.setFloat("A", interval.a);
			ds.setFloat("k", interval.k);
			ds.setFloat("C", interval.c);
			// The interval bounds are stored as well, so Instanciate restores the same domain.
			ds.setFloat("xMin", interval.MinX);
			ds.setFloat("xMax", interval.MaxX);

			return ds;
		}

		/// <summary>
		/// Instanciate the object based upon the supplied value.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public object Instanciate(GaltaVan.DataSets.Value value) {
			// Keys must match those written by Stream; a value that is not a DataSet makes this
			// cast throw InvalidCastException.
			DataSet ds = (DataSet)value;

			ExponentialFunction f = new ExponentialFunction(
				ds.getRawFloat("x0"), ds.getRawFloat("A"),
				ds.getRawFloat("k"), ds.getRawFloat("C"),
				ds.getRawFloat("xMin"), ds.getRawFloat("xMax"));

			return f;
		}

	}

}
