/*
 * Defines a straight-line function over one closed interval, and a streamer that stores it in a
 * DataSet and rebuilds it. LinearFunction hands its parameters to a single LinearInterval, which
 * does the evaluation, and keeps its own copies for integrate. LinearFunctionStreamer reads the
 * parameters back from that interval and writes them under fixed keys. Instanciate must read them
 * back under the same spelling.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.Util ;
using GaltaVan.Util.CGen ;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.UI.Plots {
	/// <summary>
	/// A straight line function, k * (x - x0) + c, defined between xMin and xMax.
	/// </summary>
	public class LinearFunction : SimpleFunction, IIntegratableFunction {
		private readonly double m_x0;
		private readonly double m_k;
		private readonly double m_c;
	
		public LinearFunction(double x0, double k, double c, double xMin, double xMax) 
			: base(new Interval[]{new LinearInterval(x0, k, c, xMin, xMax)}) {
			m_x0 = x0;
			m_k = k;
			m_c = c;
		}


        #region IIntegratableFunction Members

        /// <summary>
        /// Subtracts the antiderivative F(x) = c·a + k·a²/2, with a = x - x0, at the two bounds;
        /// for x0 = 1, k = 2, c = 3 from 1 to 3, F gives 0 and 6 + 4 = 10, so the result is 10.
        /// </summary>
        public virtual double integrate(double from, double to, bool ignoreGaps)
        {
            double a1 = from - m_x0;
            double integrateFrom = m_c * a1 + m_k * 0.5 * a1 * a1;

            double a2 = to - m_x0;
            double integrateTo = m_c * a2 + m_k * 0.5 * a2 * a2;

            double integral = integrateTo - integrateFrom;

            return integral;
        }

        #endregion



        #region LinearInterval
        internal class LinearInterval: Interval
		{

			#region Field declarations
			public double x0;
			public double k;
			public double c;
			#endregion

			/// <summary>
			/// Both ends are passed to the base Interval as inclusive, so xMin and xMax themselves
			/// lie inside the interval.
			/// </summary>
			internal LinearInterval (double x0, double k, double c, double xMin, double xMax) 
				: base(xMin, true, xMax, true)
			{
				this.x0 = x0;
				this.k = k;
				this.c = c;
			}

           

            public override double evaluate(double x) {
				return k * (x - x0) + c;
			}
		}
        #endregion
    }

    #region LinearFunctionStreamer
    public class LinearFunctionStreamer : IDataSetStreamer {

        public Value Stream(object obj) {
            if (!(obj is LinearFunction)) {
                throw new ArgumentException("The supplied obj is not a LinearFunction");
            }
            LinearFunction fun = (LinearFunction)obj;

            DataSet data = new DataSet();
            // Asks for the intervals over the widest double span and takes the first, which for a
            // LinearFunction is its only LinearInterval.
            LinearFunction.LinearInterval interval = (LinearFunction.LinearInterval)fun.getIntervalsOverSpan(double.MinValue, double.MaxValue)[0];
            data.setFloat("x0", interval.x0);
            data.setFloat("k", interval.k);
            // The intercept is stored under upper-case C, and Instanciate reads that same key.
            data.setFloat("C", interval.c);

            data.setFloat("xMin", interval.MinX);
            data.setFloat("xMax", interval.MaxX);
            return data;
        }

        public object Instanciate(Value value) {
            // The cast throws InvalidCastException when the value is not a DataSet.
            DataSet data = (DataSet)value;

            LinearFunction fun = new LinearFunction( data.getRawFloat("x0"),  data.getRawFloat("k"),  data.getRawFloat("C"),  data.getRawFloat("xMin"),  data.getRawFloat("xMax") );
            return fun;
        }
    }
    #endregion
}
