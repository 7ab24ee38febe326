/*
 * Defines a one-interval function that adds a straight line and an S-shaped step: f(x) = C + k·u +
 * A·s(u), where u = x − xMid and s runs from −0.5 to 0.5. The type picks either a logistic s or
 * u/(2·sqrt(tau²+u²)). The constructor hands the matching interval object to the SimpleFunction
 * base, which evaluates through it. The outer object keeps its own copy of the parameters so that
 * integrate can use closed-form antiderivatives and the streamer can read them back.
 */
using System;

using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.Analysis;


namespace GaltaVan.LabAssistant.UI.Plots {

	public class StockSigmoidalFunction : SimpleFunction, IIntegratableFunction {

		internal readonly double m_C, m_k, m_A, m_tau, m_xMid;
		internal readonly StockSigmoidFunctionType m_type;

		/// <summary>
		/// The base call runs before these fields are set, so the interval is built by a static
		/// helper from the raw arguments.
		/// </summary>
		public StockSigmoidalFunction(double _C, double k, double _A, double tau, double xMid, StockSigmoidFunctionType type, double xMin, double xMax)
			: base(new SimpleFunction.Interval[]{CreateInterval(_C, k,_A,tau,xMid, type, xMin, xMax)}) {
			m_C = _C;
			m_k = k;
			m_A = _A;
			m_tau = tau;
			m_xMid = xMid;
			m_type = type;
		}

		private static SigmoidInterval CreateInterval(double C, double k, double A, double tau, double xMid, StockSigmoidFunctionType type, double xMin, double xMax) {
			switch(type){
				case StockSigmoidFunctionType.LogisticSigmoid:
					return new LogisticSigmoidImpl(C,k,A,tau,xMid, xMin, xMax);
				case StockSigmoidFunctionType.PythagoreanSigmoid:
					return new PythagoreanSigmoidImpl(C,k,A,tau,xMid, xMin, xMax);
				default:
					// Only the two listed sigmoid types are supported; any other enum value
					// throws.
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Antiderivative of A·sig, equal to A·tau·ln(1+e^(u/tau)); it tends to 0 far to the left,
		/// which is why it returns 0 once z exceeds 20.
		/// </summary>
		private double EvalIntLogisticSigma(double x){
			double u = x - m_xMid;
			double z = -u/m_tau;
			if(z>20.0){
				return 0.0;
			}
			double res = -m_A*m_tau*(z-Math.Log(1.0+Math.Exp(z)));
			return res;
		}

		public double integrate(double from, double to, bool ignoreGaps){
			double fromU = from - m_xMid;
			double toU = to - m_xMid;
			// Integral of linear part is easy:
			double linInt = m_C*(to-from) + m_k*0.5*(toU*toU-fromU*fromU);
			double sigmaInt;
			switch(m_type){
				case StockSigmoidFunctionType.LogisticSigmoid:
					double z1 = EvalIntLogisticSigma(from);
					double z2 = EvalIntLogisticSigma(to);
					// The −0.5·A offset inside evaluate integrates to −0.5·A times the span.
					sigmaInt = z2-z1-0.5*m_A*(toU-fromU);
					break;
				case StockSigmoidFunctionType.PythagoreanSigmoid:
					// A·u/(2·sqrt(tau²+u²)) has the antiderivative A·sqrt(tau²+u²)/2.
					double F1 = m_A*0.5*Math.Sqrt(m_tau*m_tau+fromU*fromU);
					double F2 = m_A*0.5*Math.Sqrt(m_tau*m_tau+toU*toU);
					sigmaInt = F2-F1;
					break;
				default:
					throw new NotImplementedException();
			}
			return linInt+sigmaInt;
		}

		internal abstract class SigmoidInterval : Interval {
			protected readonly double m_C, m_k, m_A, m_tau, m_xMid;

			internal SigmoidInterval(double C, double k, double A, double tau, double xMid,
				double xMin, double xMax)
				:base(xMin, true, xMax, true) {
				m_C = C;
				m_k = k;
				m_A = A;
				m_tau = tau;
				m_xMid = xMid;
			}
		}

		/// <summary>
		/// An interval of stock 'sigmoid' (S-shaped) function.
		/// </summary>
		private class LogisticSigmoidImpl : SigmoidInterval {

			private double m_ooTau;

			internal LogisticSigmoidImpl(double C, double k, double A, double tau, double xMid, double xMin, double xMax)
				:base(C, k, A, tau, xMid, xMin, xMax) {
				m_ooTau = 1/tau;
			}

			public override double evaluate(double x){
				// Evaluate the function at X:
				double u = x - m_xMid;
				double z = -u*m_ooTau;
				double sig;
				// At z = 20, sig is about 2e-9, so it is dropped to 0.
				if(z>20.0){
					sig = 0.0;
				}else{
					sig = 1.0/(1.0+Math.Exp(z));
				}
				// Example: at u = tau, sig ≈ 0.731, so the step term is about 0.231·A; at u = 0
				// both shapes give exactly C.
				return m_C + m_k*u + m_A*(sig-0.5);
			}
		}

		/// <summary>
		/// An interval of stock 'sigmoid' (S-shaped) function.
		/// </summary>
		private class PythagoreanSigmoidImpl : SigmoidInterval {

			private readonly double m_sqTau;

			internal PythagoreanSigmoidImpl(double C, double k, double A, double tau, double xMid, double xMin, double xMax)
				:base(C,k,A,tau,xMid,xMin,xMax) {
				m_sqTau = tau*tau;
			}

			public override double evaluate(double x){
				// Evaluate the function at X:
				double u = x - m_xMid;
				// At u = tau this gives 0.5/√2 ≈ 0.354, approaching ±0.5 more slowly than the
				// logistic form.
				double sig = 0.5*u/Math.Sqrt(m_sqTau+u*u);
				return m_C + m_k*u + m_A*sig;
			}
		}
	}
}
