/*
 * Fits fourth-degree polynomials to a fixed eleven-row table of alpha, rho and kappa against
 * temperature, once, in the static constructor. The three public Evaluate methods then read the
 * stored polynomial at the requested temperature. Each fit uses the same 300 shift of temperature
 * as its origin. No range check is applied, so temperatures outside 225–475 are extrapolated from
 * the fit.
 */
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	public class MelcorPeltierFactoryData
	{

		private struct PeltierDataPoint {
			internal readonly double Temperature;
			internal readonly double Alpha;
			internal readonly double Rho;
			internal readonly double Kappa;

			internal PeltierDataPoint(double temperature, double alpha, double rho, double kappa) {
				this.Temperature = temperature;
				this.Alpha = alpha;
				this.Rho = rho;
				this.Kappa = kappa;
			}
		}

		/// <summary>
		/// Each fitter is built with this degree. Evaluate uses as many terms as Solve returns,
		/// lowest power first.
		/// </summary>
		private const int PolyDegree = 4;
		/// <summary>
		/// Only the static constructor reads this table. Each row is added to the fitters on its
		/// own, so the row order does not matter.
		/// </summary>
		private static readonly PeltierDataPoint[] table = new PeltierDataPoint[] {
			//    T, alpha, rho, kappa
			new PeltierDataPoint(225, 0.00017, 0.000689, 0.0187),
			new PeltierDataPoint(250, 0.000184, 0.000804, 0.0177),
			new PeltierDataPoint(273, 0.000194, 0.00092, 0.0161),
			new PeltierDataPoint(300, 0.000202, 0.00101, 0.0151),
			new PeltierDataPoint(325, 0.000207, 0.00115, 0.0153),
			new PeltierDataPoint(350, 0.00021, 0.00128, 0.0155),
			new PeltierDataPoint(375, 0.0002, 0.00137, 0.0158),
			new PeltierDataPoint(400, 0.000196, 0.00148, 0.0163),
			new PeltierDataPoint(425, 0.00019, 0.00158, 0.0173),
			new PeltierDataPoint(450, 0.000185, 0.00168, 0.0188),
			new PeltierDataPoint(475, 0.000179, 0.00176, 0.0209)
		};

		private class TemperaturePolynom {
			private double T0;
			private double[] coeffs;

			internal TemperaturePolynom(double T0, double[] coeffs) {
				this.T0 = T0;
				// Cloned so that later changes to the caller's array cannot alter the fitted
				// curve.
				this.coeffs = (double[])coeffs.Clone();
			}

			internal double Evaluate(double temperature) {
				// Computes the sum of coeffs[i]*dT^i with a running power. For example, at
				// temperature 300, dT is 0 and the result is coeffs[0].
				double dT = (temperature - T0);
				double result = 0;
				double dTPow = 1;
				for (int i = 0; i < coeffs.Length; i++) {
					result += coeffs[i] * dTPow;
					dTPow *= dT;
				}
				return result;
			}
		}

		private static TemperaturePolynom alphaFit;
		private static TemperaturePolynom rhoFit;
		private static TemperaturePolynom kappaFit;

		/// <summary>
		/// Runs once, before the first use of any static member, so the Evaluate methods always
		/// find the fits filled in.
		/// </summary>
		static MelcorPeltierFactoryData() {
			PolyFitter alphaFitter = new PolyFitter(PolyDegree),
				rhoFitter = new PolyFitter(PolyDegree),
				kappaFitter = new PolyFitter(PolyDegree);

			// Used both when feeding the fitters and when building TemperaturePolynom, so fitting
			// and evaluating use the same dT. For this table dT stays within −75..175.
			const double T0 = 300;
			for (int i = 0; i < table.Length; i++) {
				PeltierDataPoint dp = table[i];
				double dT = (dp.Temperature - T0);
				alphaFitter.Add(dT, dp.Alpha);
				rhoFitter.Add(dT, dp.Rho);
				kappaFitter.Add(dT, dp.Kappa);
			}

			double[] alphaCoeff = alphaFitter.Solve();
			double[] rhoCoeff = rhoFitter.Solve();
			double[] kappaCoeff = kappaFitter.Solve();

			alphaFit = new TemperaturePolynom(T0, alphaCoeff);
			rhoFit = new TemperaturePolynom(T0, rhoCoeff);
			kappaFit = new TemperaturePolynom(T0, kappaCoeff);
		}


		public static double EvaluateAlpha(double temperature) {
			return alphaFit.Evaluate(temperature);
		}

		public static double EvaluateRho(double temperature) {
			return rhoFit.Evaluate(temperature);
		}

		public static double EvaluateKappa(double temperature) {
			return kappaFit.Evaluate(temperature);
		}
	
	}

}
