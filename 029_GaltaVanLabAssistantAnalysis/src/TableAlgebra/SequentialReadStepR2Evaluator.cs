using System;


namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
	/// <summary>
	/// Abstract implementation of basic logic for R2 evaluators which can be described by
	/// some initialization procedure and a step function. 
	/// The step function only needs to be executed once each results, but since
	/// it is iterative, the logic which supplies indexed access will have
	/// to restart this evaluation when needed to allow reversed index access.
	/// </summary>
	public abstract class SequentialReadStepR2Evaluator : IManufacturedR2Evaluator {
		#region Sequantial read logic

		/// <summary>
		/// Held weakly so the cache can be reclaimed under memory pressure; a lost cache is rebuilt
		/// by replaying from the start.
		/// </summary>
		private readonly WeakReference m_refCache = new WeakReference(null);

		protected abstract void InitializeSequence();
		protected abstract R2Eval? Step(int index);

		protected R2Cache Cache {
			get {
				R2Cache cache = (R2Cache)m_refCache.Target;
				if (cache == null) {
					cache = new R2Cache(10);
					m_refCache.Target = cache;
					// Count runs the whole sequence once, into the new cache, so the row count is
					// known before the cache is handed out.
					int dummy = Count; // To make sure that the row count is computed
				}
				return cache;
			}
		}

		#region Sequential evaluation

		private int? m_indexNextEntry;
		private R2Eval m_lastEntry;

		private void Restart() {
			InitializeSequence();
			m_indexNextEntry = 0;
		}

		/// <summary>
		/// With a null index, steps until Step returns null (a full count); otherwise steps until
		/// the index is reached and throws if the sequence ends before it.
		/// </summary>
		private void PadCache(int? requiredIndex) {
			if (!m_indexNextEntry.HasValue)
				Restart();

			R2Cache cache = Cache;

			while (true) {
				if (requiredIndex.HasValue && m_indexNextEntry > requiredIndex)
					break;
				R2Eval? entry = Step(m_indexNextEntry.Value);
				if (!entry.HasValue) {
					if (requiredIndex.HasValue)
						throw new ArgumentOutOfRangeException("requiredIndex");
					break;
				}

				cache.Store(m_indexNextEntry.Value, entry.Value);
				m_lastEntry = entry.Value;
				m_indexNextEntry = m_indexNextEntry + 1;
			} // while
		}

		#endregion Sequential evaluation

		#endregion Sequantial read logic

		#region IManufacturedR2Evaluator Members

		public int Count {
			get {
				PadCache(null);
				return m_indexNextEntry.Value;
			}
		}

		public R2Eval this[int index] {
			get {
				// The most recent result is kept outside the cache, so a repeat read of the last
				// index needs neither the cache nor a step.
				if (m_indexNextEntry.HasValue && index == m_indexNextEntry.Value - 1)
					return m_lastEntry;

				R2Cache cache = Cache;

				PadCache(index);

				R2Eval? val = cache.TryGet(index);
				if (val.HasValue)
					return val.Value;

				// Not in cache: Restart and try once more
				Restart();
				PadCache(index);
				return cache.TryGet(index).Value;
			}
		}

		public virtual EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType) {
			return SourceConsequenceUtil.GetIterativeFnConseqeuence(sourceModType);
		}

		#endregion Manufactured R2 Evaluator Members
	}
}
