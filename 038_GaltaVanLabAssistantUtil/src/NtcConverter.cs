/*
 * Converts a resistance, through the log of its ratio to R_25, into degrees Celsius, using a fixed
 * beta of 3950.
 */
using System;

namespace GaltaVan.LabAssistant.Util {

	public class NtcConverter {
		private double R_25;
		public NtcConverter(double R_25) {
			this.R_25 = R_25;
		}

		public double NTCToT(double R_NTC) {
			double x = R_NTC/R_25;
			double log = Math.Log(x);
			double beta = 3950.0;
			double invT = log + 13.16;
			// At R_NTC = R_25 this gives 3950 / 13.16 ≈ 300.15 K, or about 27 °C.
			double temp = beta/invT;
			double tempCelcius = temp - 273.15;
			return tempCelcius;
		}
	}
}
