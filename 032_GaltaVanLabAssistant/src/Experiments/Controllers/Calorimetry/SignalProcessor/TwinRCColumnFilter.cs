/*
 * Applies two cascaded first-order RC low-pass stages, each using half the configured time
 * constant. Filtering is incremental: each call processes only the samples past
 * m_numValidFiltMeasured. The intermediate stage's value is carried between calls in
 * m_halfFiltState.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.SignalProcessor
{
	public class TwinRCColumnFilter : ColumnFilterBase
	{
		private double m_halfFiltState;
		private double[] m_filtMeasured = new double[0];
		private int m_numValidFiltMeasured;

		private double m_ooHalfTimeConstant;

		protected override double[] FilterSource(IDoubleVector timeVector, IDoubleVector sourceVector)
		{
			int capacity = sourceVector.Capacity;
			int count = sourceVector.Count;
			if (m_filtMeasured.Length != capacity)
				m_filtMeasured = MemUtilities.realloc(m_filtMeasured, capacity);
			if (m_numValidFiltMeasured == 0 && count == 0)
				return m_filtMeasured;

			// repeat the previous value
			double cur, halfCur;
			// On the first sample both stages start at the first measurement, so the output begins
			// at that value instead of ramping up from zero.
			if (m_numValidFiltMeasured == 0 && sourceVector.Count > 0)
			{
				cur = halfCur = sourceVector[0];
			}
			else
			{
				cur = m_filtMeasured[m_numValidFiltMeasured - 1];
				halfCur = m_halfFiltState;
			}

			double timePrev;
			if (m_numValidFiltMeasured > 0)
				timePrev = timeVector[m_numValidFiltMeasured - 1];
			else
				timePrev = timeVector[0];
			
			while (m_numValidFiltMeasured < count)
			{
				double measured = sourceVector[m_numValidFiltMeasured];
				double time = timeVector[m_numValidFiltMeasured];
				double timeDelta = time - timePrev;
				// The weighting uses the actual gap between samples, so uneven spacing is handled.
				// For example, a 4 s time constant gives a rate of 2/4 = 0.5 per second, and a 1 s
				// gap then puts exp(-0.5) ≈ 0.61 weight on the previous value.
				double sampleWeighting = Math.Exp(-timeDelta * m_ooHalfTimeConstant);
				
				double nextHalfCur = halfCur * sampleWeighting + measured * (1 - sampleWeighting);
				double nextCur = cur * sampleWeighting + nextHalfCur * (1 - sampleWeighting);
				m_filtMeasured[m_numValidFiltMeasured] = nextCur;
				halfCur = nextHalfCur;
				cur = nextCur;
				timePrev = time;				
				
				++m_numValidFiltMeasured;
			}
			m_halfFiltState = halfCur;

			return m_filtMeasured;
		}

		public override double TimeConstant
		{
			get { return base.TimeConstant; }
			set 
			{
				base.TimeConstant = value;
				if (value > 0)
					m_ooHalfTimeConstant = 2 / value;
			}
		}

		public override void Clear()
		{
			// Also resets this filter's own progress, so the next Update refilters from the first
			// sample.
			base.Clear();
			m_halfFiltState = 0;
			m_numValidFiltMeasured = 0;
		}
	}
}
