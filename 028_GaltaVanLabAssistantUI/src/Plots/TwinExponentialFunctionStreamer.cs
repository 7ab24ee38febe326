/*
 * Converts a TwinExponentialFunction to a DataSet of named values and back. Stream rejects other
 * objects, then writes the constant, slope, both amplitude and rate pairs, x0, the function type
 * as an integer, and the bounds of the first interval. Instanciate reads the same keys to rebuild
 * the function.
 */
using System;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.UI.Plots {
	public class TwinExponentialFunctionStreamer : IDataSetStreamer {

		public Value Stream(object obj){
			if(!(obj is TwinExponentialFunction)){
				throw new ArgumentException("The supplied obj is not a TwinExponentialFunction");
			}
			TwinExponentialFunction twinExp = (TwinExponentialFunction)obj;
			DataSet res = new  DataSet();
			// Bounds come from the first interval found over the whole double range.
			TwinExponentialFunction.IntervalImpl interval = (TwinExponentialFunction.IntervalImpl)twinExp.getIntervalsOverSpan(Double.MinValue,Double.MaxValue)[0];
			// Build dataset representation
			res.setFloat("C", twinExp.m_C);
			res.setFloat("k", twinExp.m_k);
			res.setFloat("A1", twinExp.m_A1);
			res.setFloat("k1", twinExp.m_k1);
			res.setFloat("A2", twinExp.m_A2);
			res.setFloat("k2", twinExp.m_k2);
			res.setFloat("x0", twinExp.m_x0);
			// The enum's integer value is stored, so the order of TwinExponentialType members must
			// stay stable for saved data.
			res.setInteger("fnType", (int)twinExp.m_type);
			// To get maxes, use the first interval.
			res.setFloat("xMin", interval.MinX);
			res.setFloat("xMax", interval.MaxX);
			return res;
		}

		public object Instanciate(Value value){
			DataSet ds = (DataSet)value;
			// The constructor takes x0 third, right after C and k, unlike the order in which
			// Stream writes the keys; the arguments are matched by key, not by position.
			TwinExponentialFunction twinExp = new TwinExponentialFunction(ds.getRawFloat("C"), ds.getRawFloat("k"), ds.getRawFloat("x0"),
				ds.getRawFloat("A1"), ds.getRawFloat("k1"),
				ds.getRawFloat("A2"), ds.getRawFloat("k2"),
				(TwinExponentialType)ds.getRawInteger("fnType"),
				ds.getRawFloat("xMin"), ds.getRawFloat("xMax"));
			return twinExp;
		}
	}
}
