using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// Base class for evaluators that must read rows sequentially.
	/// </summary>
	public abstract class SequentialReadR2Evaluator : IManufacturedR2Evaluator
	{
		#region internal variables
		/// <summary>
		/// Held weakly so the garbage collector may drop the cache under memory pressure; Cache
		/// rebuilds an empty one on demand.
		/// </summary>
		private WeakReference m_refCache = new WeakReference(null);
		#endregion
		
		#region sequential read
		/// <summary>
		/// Null means no sequence has started yet; otherwise it is the index Evaluate will produce
		/// next.
		/// </summary>
		private int? m_indexNextEntry = null;
		private R2Eval m_lastEntry;

		/// <summary>
		/// Returns number of evaluate entries.
		/// </summary>
		public abstract int Count { get; }
		
		/// <summary>
		/// Method to be called prior to starting evaluation from the beginning.
		/// Intended for setting up external variables. Individual member variables
		/// can be set up in the constructor.
		/// </summary>
		protected abstract void InitializeSequence();

		/// <summary>
		/// Does the actual evaluation.
		/// </summary>
		/// <param name="index"></param>
		protected abstract R2Eval Evaluate(int index);

		#endregion

        protected R2Cache Cache
		{
			get
			{
				R2Cache cache = m_refCache.Target as R2Cache;
				if (cache == null)
				{
					// The cache is sized from Count when it is created, so it assumes Count does
					// not change while it is alive.
					int count = this.Count;					
					cache = new R2Cache(count);
					m_refCache.Target = cache;
				}
				return cache;
			}
		}

		#region IManufacturedR2Evaluator implementations
		
		private void Restart()
		{
			InitializeSequence();
			m_indexNextEntry = 0;
		}

		public R2Eval this[int index]
		{
			get
			{
				if (index < 0) { throw new ArgumentOutOfRangeException("index"); }
				if (index >= Count) { throw new ArgumentOutOfRangeException("index"); }
				
				// Shortcut: see if last entry in this enumeration was the requested one. Don't
				// use cache here, since we know from what context the request came.
				if (index == m_indexNextEntry - 1)
				{
					return m_lastEntry;
				}
				
				// The first access starts the sequence.
				if (!m_indexNextEntry.HasValue)
					Restart();
				
				R2Cache cache = this.Cache;

				// Earlier rows can only come from the cache; if it was collected or lacks the row,
				// evaluation restarts from 0 and replays up to the index.
				if (index < m_indexNextEntry)
				{
					R2Eval? cachedValue = cache.TryGet(index);
					if (cachedValue.HasValue)
						return cachedValue.Value;
					// Decreasing index means we have to restart.
					Restart();
				}
				R2Eval lastEval = default(R2Eval);
				// Every row between the current position and the requested index is evaluated in
				// turn, because Evaluate depends on the previous rows. For example, with the next
				// index at 3 and a request for 7, rows 3 to 7 are evaluated.
				while (m_indexNextEntry <= index)
				{
					int currentIndex = m_indexNextEntry.Value;
					lastEval = Evaluate(currentIndex);
					cache.Store(currentIndex, lastEval);
					m_indexNextEntry = currentIndex + 1;
				}
				
				// Remember this value, to save the typical following request cheaply
				m_lastEntry = lastEval;
				
				return lastEval;
			}
		}
        #endregion

		/// <summary>
		/// A source change is treated like any iterative function, since each output depends on all
		/// earlier rows.
		/// </summary>
		public virtual EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType)
		{
			return SourceConsequenceUtil.GetIterativeFnConseqeuence(sourceModType);
		}
	}
}
