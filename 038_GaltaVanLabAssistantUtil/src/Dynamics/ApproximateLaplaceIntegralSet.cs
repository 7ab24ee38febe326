/*
 * Builds and drives one shared bank of approximate exponential integrators for a fixed number of
 * signal sources, all built on a single ApproxExpData grid and sharing one fade time constant.
 * Input feeds each sample row to the per-source Laplace integrators, the per-pair integral
 * integrators and the time-only decay-decay integrator. Decay integrators receive their samples
 * through the OnInput event of the Laplace integrator they wrap. Pilfer transfers state from
 * another set column by column, and the Get methods return the member integrators for callers to
 * evaluate.
 */
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// ILaplaceIntegralSet implementation that approximates expontential tau specifications
	/// by using a set of ApproxLaplaceIntegrator and ApproxIntLaplaceInterator.
	/// </summary>
	internal class ApproximateLaplaceIntegralSet : ILaplaceIntegralSet
	{
		internal readonly int NumSources;
		internal readonly double Interval;
		internal readonly double? FadeTimeConstant;
		readonly MultiColumnFullHistory m_sourceHistories;
		/// <summary>
		/// One grid shared by every integrator in the set, so their slot layouts always match,
		/// which CopyState between sets relies on.
		/// </summary>
		ApproxExpData approxExpData;

		readonly ApproximateLaplaceIntegrator[] m_laplaceIntegrators;
		/// <summary>
		/// Holds one entry per ordered pair of sources (A, B), diagonal included.
		/// </summary>
		readonly ApproxIntExpIntegrator[,] m_intLaplaceIntegrators;
		/// <summary>
		/// Only the upper triangle (B &gt;= A) is filled; entries below the diagonal stay null.
		/// </summary>
		readonly TwinApproxLaplaceIntegrator[,] m_laplaceTwinIntegrators;
		readonly ApproxDecayIntegrator[] m_decayIntegrators;
		readonly ApproxDecayConvoIntegrator[] m_decayConvoIntegrators;
		readonly ApproxDecayDecayIntegrator m_decayDecayIntegrator;

		AbsTime m_timeLastInput;

		DoubleDelta m_deltaTimer = new DoubleDelta();
		/// <summary>
		/// Running total of input step times, handed to Wipe in Pilfer so that cleared integrators
		/// restart from the same accumulated time as their neighbours.
		/// </summary>
		double m_sumDeltaTime;

		internal ApproximateLaplaceIntegralSet(int nSources, double interval, double maxTimeConstant, MultiColumnFullHistory histories, double? fadeTimeConstant)
		{
			this.NumSources = nSources;
			this.Interval = interval;
			this.FadeTimeConstant = fadeTimeConstant;

			m_sourceHistories = histories;
			approxExpData = ApproxExpData.FromRange(maxTimeConstant, 1.0, interval);

			m_laplaceTwinIntegrators = new TwinApproxLaplaceIntegrator[nSources, nSources];
			m_intLaplaceIntegrators = new ApproxIntExpIntegrator[nSources, nSources];
			m_laplaceIntegrators = new ApproximateLaplaceIntegrator[nSources];
			m_decayConvoIntegrators = new ApproxDecayConvoIntegrator[nSources];
			m_decayIntegrators = new ApproxDecayIntegrator[nSources];

			for (int index = 0; index < nSources; ++index)
			{
				ApproximateLaplaceIntegrator li;
				// With histories present, each Laplace integrator is a recalling one bound to its
				// own column, histories[index].
				if (histories != null)
					li = new RecallingApproxLaplaceIntegrator(
						approxExpData, PastIntegralMethod.Zero, histories[index]);
				else
					li = new ApproximateLaplaceIntegrator(
						approxExpData, PastIntegralMethod.Zero);

				m_laplaceIntegrators[index] = li;
				m_decayConvoIntegrators[index] = new ApproxDecayConvoIntegrator(
					m_laplaceIntegrators[index], approxExpData);
				m_decayConvoIntegrators[index].FadeTimeConstant = fadeTimeConstant;
				// The ApproxDecayIntegrator constructor subscribes to li.OnInput, so this decay
				// integrator is updated whenever li receives input, without any call from Input
				// below.
				m_decayIntegrators[index] = new ApproxDecayIntegrator(m_laplaceIntegrators[index]);
				m_decayIntegrators[index].FadeTimeConstant = fadeTimeConstant;
			}

			m_decayDecayIntegrator = new ApproxDecayDecayIntegrator(approxExpData, approxExpData);
			m_decayDecayIntegrator.FadeTimeConstant = fadeTimeConstant;

			for (int sourceA = 0; sourceA < nSources; ++sourceA)
			{
				for (int sourceB = 0; sourceB < nSources; ++sourceB)
				{
					m_intLaplaceIntegrators[sourceA, sourceB] = new ApproxIntExpIntegrator(
						m_laplaceIntegrators[sourceB]);
					m_intLaplaceIntegrators[sourceA, sourceB].FadeTimeConstant = fadeTimeConstant;
				}
				// Starting at sourceA builds the upper triangle only: with 3 sources that is 6
				// twin integrators instead of 9.
				for (int sourceB = sourceA; sourceB < nSources; ++sourceB)
				{
					m_laplaceTwinIntegrators[sourceA, sourceB] = new TwinApproxLaplaceIntegrator(
						m_laplaceIntegrators[sourceA], m_laplaceIntegrators[sourceB]);
					m_laplaceTwinIntegrators[sourceA, sourceB].FadeTimeConstant = fadeTimeConstant;
				}
			}
		}

		internal ApproxExpData ApproxExpData
		{
			get { return approxExpData; }
		}

		/// <summary>
		/// sourceSamples must hold at least NumSources values, indexed by source.
		/// </summary>
		internal void Input(AbsTime time, double[] sourceSamples)
		{
			m_timeLastInput = time;

			double deltaTime = m_deltaTimer.delta(time.ToDouble());
			m_sumDeltaTime += deltaTime;
			int numSources = NumSources;

			// The decay-decay integrator takes only the time, so it is fed once per row rather
			// than once per source.
			m_decayDecayIntegrator.Input(time);
			for (int index = 0; index < numSources; ++index)
				m_laplaceIntegrators[index].Input(time, sourceSamples[index]);
			for (int sourceA = 0; sourceA < numSources; ++sourceA)
				for (int sourceB = 0; sourceB < numSources; ++sourceB)
					m_intLaplaceIntegrators[sourceA, sourceB].Input(
						time, sourceSamples[sourceA], sourceSamples[sourceB]);
		}

		/// <summary>
		/// columnMap[i] names the source column in src whose state goes to column i here; null
		/// means column i has no counterpart and is wiped. Columns at or beyond columnMap.Length
		/// are left unchanged.
		/// </summary>
		internal void Pilfer(ApproximateLaplaceIntegralSet src, int?[] columnMap)
		{
			m_timeLastInput = src.m_timeLastInput;
			m_deltaTimer.Set(src.m_deltaTimer);
			m_sumDeltaTime = src.m_sumDeltaTime;

			AbsTime time = m_timeLastInput;
			double sumDeltaTime = m_sumDeltaTime;
			// This state is copied unconditionally because it depends on time only.
			ApproxDecayDecayIntegrator.CopyState(src.m_decayDecayIntegrator, m_decayDecayIntegrator);

			for (int index = 0; index < columnMap.Length; ++index)
			{
				int? indexSrc = columnMap[index];
				if (indexSrc.HasValue)
				{
					int index_src = indexSrc.Value;
					m_laplaceIntegrators[index].CopyState(src.m_laplaceIntegrators[index_src]);
					ApproxDecayIntegrator.CopyState(src.m_decayIntegrators[index_src], m_decayIntegrators[index]);
					ApproxDecayConvoIntegrator.CopyState(src.m_decayConvoIntegrators[index_src], m_decayConvoIntegrators[index]);
				}
				else
				{
					// Wiping uses the time and step sum just taken from src, so cleared columns
					// line up in time with the copied ones.
					m_laplaceIntegrators[index].Wipe(time, sumDeltaTime);
					m_decayIntegrators[index].Wipe(time, sumDeltaTime);
					m_decayConvoIntegrators[index].Clear();
				}
			}

			for (int indexA = 0; indexA < columnMap.Length; ++indexA)
			{
				int? indexSrcA = columnMap[indexA];
				for (int indexB = 0; indexB < columnMap.Length; ++indexB)
				{
					int? indexSrcB = columnMap[indexB];
					// A pair integrator keeps copied state only when both of its columns map to a
					// source; if either is null, the pair is wiped.
					if (indexSrcA.HasValue && indexSrcB.HasValue)
					{
						int index_srcA = indexSrcA.Value, index_srcB = indexSrcB.Value;
						ApproxIntExpIntegrator.CopyState(src.m_intLaplaceIntegrators[index_srcA, index_srcB],
							m_intLaplaceIntegrators[indexA, indexB]);
						// Upper triangle
						if (indexB >= indexA)
							TwinApproxLaplaceIntegrator.CopyState(
								src.m_laplaceTwinIntegrators[index_srcA, index_srcB],
									m_laplaceTwinIntegrators[indexA, indexB]);
					}
					else
					{
						// The twin integrator is wiped only for the upper triangle, since lower
						// entries are null.
						m_intLaplaceIntegrators[indexA, indexB].Wipe(time, sumDeltaTime);
						// Upper triangle
						if (indexB >= indexA)
							m_laplaceTwinIntegrators[indexA, indexB].Wipe(time, sumDeltaTime);
					}
				}
			}
		}

		internal ApproximateLaplaceIntegrator GetExpIntegrator(int indexSource)
		{
			return m_laplaceIntegrators[indexSource];
		}

		internal ApproxIntExpIntegrator GetIntExpIntegrator(int indexSource1, int indexSource2)
		{
			return m_intLaplaceIntegrators[indexSource1, indexSource2];
		}

		/// <summary>
		/// indexSource1 must not exceed indexSource2, since only the upper triangle holds
		/// integrators.
		/// </summary>
		internal TwinApproxLaplaceIntegrator GetExpSqIntegrator(int indexSource1, int indexSource2)
		{
			return m_laplaceTwinIntegrators[indexSource1, indexSource2];
		}

		internal ApproxDecayIntegrator GetDecayIntegrator(int indexSource)
		{
			return m_decayIntegrators[indexSource];
		}

		internal ApproxDecayConvoIntegrator GetDecayConvoIntegrator(int indexSource)
		{
			return m_decayConvoIntegrators[indexSource];
		}

		internal ApproxDecayDecayIntegrator GetDecayDecayIntegrator()
		{
			return m_decayDecayIntegrator;
		}

		public ITauEvaluator GetExpSum(int indexTau, int indexSource)
		{
			return null;
		}

		public ITauEvaluator GetIntExpSum(int indexTau, int indexSource1, int indexSource2)
		{
			return null;
		}

		public ITwinTauEvaluator GetExpSqSum(int indexTau1, int indexTau2, int indexSource1, int indexSource2)
		{
			return null;
		}

		public ITauEvaluator GetDecayIntegral(int indexTau, int indexSource)
		{
			return null;
		}

		public ITwinTauEvaluator GetDecayConvoIntegral(int indexTau1, int indexTau2, int indexSource)
		{
			return null;
		}

		public ITwinTauEvaluator GetDecayDecayIntegral(int indexTau1, int indexTau2)
		{
			return null;
		}
	}
}
