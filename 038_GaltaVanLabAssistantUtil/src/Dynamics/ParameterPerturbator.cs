using System;
using System.Collections;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Enumerates parameter sets around a guess: the guess itself, then each parameter in turn
	/// moved up and then down by scale times its step. Each Current is a fresh copy that the caller
	/// may change.
	/// </summary>
	internal class ParameterPerturbator : IEnumerator<double[]> {
		private readonly double[] m_guess;
		private readonly double[] m_steps;
		private readonly double m_scale;
		private int m_index = -1;

		internal ParameterPerturbator(double[] guess, double[] steps, double scale) {
			m_guess = (double[])guess.Clone();
			m_steps = (double[])steps.Clone();
			m_scale = scale;
		}

		public bool MoveNext() {
			if (m_index >= 2 * m_guess.Length)
				return false;
			m_index++;
			return true;
		}

		/// <summary>Set 0 is the guess; set 2i+1 moves parameter i up, set 2i+2 moves it down.</summary>
		public double[] Current {
			get {
				if (m_index < 0 || m_index > 2 * m_guess.Length)
					throw new InvalidOperationException("No current parameter set");
				double[] result = (double[])m_guess.Clone();
				if (m_index > 0) {
					int iPar = (m_index - 1) / 2;
					double delta = m_scale * m_steps[iPar];
					result[iPar] += (m_index % 2 == 1) ? delta : -delta;
				}
				return result;
			}
		}

		object IEnumerator.Current {
			get { return Current; }
		}

		public void Reset() {
			m_index = -1;
		}

		public void Dispose() {
		}
	}
}
