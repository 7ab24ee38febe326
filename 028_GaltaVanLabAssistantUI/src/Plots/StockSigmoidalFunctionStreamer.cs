/*
 * Converts a StockSigmoidalFunction to a DataSet of named values and back. Stream writes the five
 * parameters, the type as an integer and the interval bounds. Instanciate reads the same keys and
 * passes them to the constructor, so both methods must agree on key names.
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
	public class StockSigmoidalFunctionStreamer : IDataSetStreamer {

		public Value Stream(object obj){
			if(!(obj is StockSigmoidalFunction)){
				throw new ArgumentException("The supplied obj is not a StockSigmoidalFunction");
			}
			StockSigmoidalFunction sigmoid = (StockSigmoidalFunction)obj;
			DataSet res = new DataSet();
			// The constructor creates exactly one interval, so element 0 over the widest span
			// supplies the xMin and xMax that the outer fields do not keep.
			StockSigmoidalFunction.SigmoidInterval interval = (StockSigmoidalFunction.SigmoidInterval)sigmoid.getIntervalsOverSpan(Double.MinValue,Double.MaxValue)[0];
			// Build dataset representation
			res.setFloat("C", sigmoid.m_C);
			res.setFloat("k", sigmoid.m_k);
			res.setFloat("A", sigmoid.m_A);
			res.setFloat("tau", sigmoid.m_tau);
			res.setFloat("xMid", sigmoid.m_xMid);
			// Stored as the enum's integer value, so reordering StockSigmoidFunctionType would
			// change the meaning of saved data.
			res.setInteger("stockFnType",(int)sigmoid.m_type);
			// To get maxes, use the first interval.
			res.setFloat("xMin", interval.MinX);
			res.setFloat("xMax", interval.MaxX);
			return res;
		}

		public object Instanciate(Value value){
			// A value that is not a DataSet makes this cast throw InvalidCastException.
			DataSet ds = (DataSet)value;
			StockSigmoidalFunction sigmoid = new StockSigmoidalFunction(ds.getRawFloat("C"), ds.getRawFloat("k"), ds.getRawFloat("A"), ds.getRawFloat("tau"), ds.getRawFloat("xMid"),
				(StockSigmoidFunctionType)ds.getRawInteger("stockFnType"),
				ds.getRawFloat("xMin"), ds.getRawFloat("xMax"));
			return sigmoid;
		}
	}
}
