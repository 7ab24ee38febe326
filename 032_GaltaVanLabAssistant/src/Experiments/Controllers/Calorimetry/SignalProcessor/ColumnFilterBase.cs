/*
 * Base class for incremental filters over a growing sample column. Update skips work when no new
 * samples have arrived. Otherwise it runs the subclass's FilterSource when the time constant is
 * above zero, or copies the raw samples, and the indexer reads whichever buffer was last produced.
 * m_filtState counts the samples already processed; changing the time constant calls Clear to
 * reset that count.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.SignalProcessor
{
	public abstract class ColumnFilterBase : IColumnFilter
	{
		protected int m_filtState;
		private double m_timeConstant = 0.0;
		private double[] m_filteredSignal = new double[0];

		protected abstract double[] FilterSource(IDoubleVector timeVector, IDoubleVector sourceVector);

		public virtual double TimeConstant
		{
			get { return m_timeConstant; }
			set
			{
				if (value < 0)
					throw new ArgumentException("Time constant must be positive");
				// Equal values return early, so an unchanged setting does not reset the
				// processed-sample count.
				if (m_timeConstant == value)
					return;
				m_timeConstant = value;
				Clear();
			}
		}

		public virtual void Clear()
		{
			m_filtState = 0;
		}

		double[] CopySource(IDoubleVector timeVector, IDoubleVector sourceVector)
		{
			int capacity = sourceVector.Capacity;
			// The buffer follows the source's capacity, not its count, so it is reallocated only
			// when that capacity changes.
			if (m_filteredSignal.Length != capacity)
				m_filteredSignal = MemUtilities.realloc(m_filteredSignal, capacity);

			int count = sourceVector.Count;
			while (m_filtState < count)
			{
				m_filteredSignal[m_filtState] = sourceVector[m_filtState];
				++m_filtState;
			}
			return m_filteredSignal;
		}

		public void Update(IDoubleVector timeVector, IDoubleVector yVector)
		{
			// Nothing to do when every time sample has already been processed.
			if (m_filtState >= timeVector.Count)
				return;

			if (m_timeConstant > 0) 
			{
				m_filteredSignal = FilterSource(timeVector, yVector);
			} 
			else 
			{			
				m_filteredSignal = CopySource(timeVector, yVector);
			}
		}
	
		public double this[int index]
		{
			get { return m_filteredSignal[index]; }
		}
	}
}
