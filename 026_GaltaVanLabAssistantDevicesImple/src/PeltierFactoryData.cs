/*
 * Turns a Peltier pad type into a Seebeck value by multiplying the Melcor alpha polynomial, read
 * at the given temperature, by a constant fixed for each type.
 */
using System;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	public class PeltierFactoryData
	{
		public enum PeltierPadType { 
			Melcor65Rod,
			Russ128Rod,
			Russ127Rod,
		}

		public static double EvaluateSeebeck(double temperature, PeltierPadType peltierPadType) {
			switch(peltierPadType) {
				case PeltierPadType.Melcor65Rod:
					return 130 * MelcorPeltierFactoryData.EvaluateAlpha(temperature);
				case PeltierPadType.Russ128Rod:
					return 256 * MelcorPeltierFactoryData.EvaluateAlpha(temperature);
				case PeltierPadType.Russ127Rod:
					return 254 * MelcorPeltierFactoryData.EvaluateAlpha(temperature);
			}
			// Reached only for values that are none of the three enum members, such as an integer
			// cast to the enum.
			throw new ArgumentException("peltierPadType");
		}
	}
}
