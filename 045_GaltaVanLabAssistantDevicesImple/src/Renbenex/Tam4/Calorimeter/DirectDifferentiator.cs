/*
 * Estimates first and second derivatives from consecutive samples by backward differences. Example
 * with deltaTime 1 and inputs 1, 3, 7: the first call gives diff NaN; the second gives diff 2 and
 * diffDiff NaN; the third gives diff 4 and diffDiff (4 − 2) / 1 = 2.
 */
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	public class DirectDifferentiator : Differentiator
	{
		// Last input value.
		private double lastValue;
		private bool hasLastValue;

		// Last diff. value
		private double lastDiff;
		private bool hasLastDiff;

		private DoubleDelta deltaTimer = new DoubleDelta();
		/// <summary>
		/// The same TaylorExpansion object is returned by every call, so the next expand or Get
		/// overwrites a result a caller still holds.
		/// </summary>
		private TaylorExpansion tmpExpansion = new TaylorExpansion();

		public DirectDifferentiator() {
		}

		public override void reset() {
			deltaTimer = new DoubleDelta();

			hasLastValue = false;
			hasLastDiff = false;
		}

		public override TaylorExpansion expand(double value , double deltaTime) { 
			tmpExpansion.value = value;
			tmpExpansion.relativeTime = 0;

			tmpExpansion.diff     = double.NaN;
			tmpExpansion.diffDiff = double.NaN;
			if (hasLastValue) {
				double diff = ((value - lastValue) / deltaTime);

				tmpExpansion.diff = diff;

				if (hasLastDiff) {
					double diffDiff = (((diff - lastDiff)) / deltaTime);
					tmpExpansion.diffDiff = diffDiff;
				}

				lastDiff = diff;
				hasLastDiff = true;
			}

			lastValue = value;
			hasLastValue = true;

			return tmpExpansion;
		}

		public TaylorExpansion Get() {
			if (hasLastValue == false) {
				tmpExpansion.diff = tmpExpansion.diffDiff = double.NaN;
				tmpExpansion.value = double.NaN;
			}

			return tmpExpansion;
		}

		/// <summary>
		/// Moving lastValue by delta keeps a step of that size in the input from appearing as slope
		/// on the next expand.
		/// </summary>
		public override void shift(double delta) {
			lastValue += delta;
		}

		/// <summary>
		/// The clone starts with empty history; no samples are copied.
		/// </summary>
		public virtual object Clone() {
			return new DirectDifferentiator();
		}
	}
}
