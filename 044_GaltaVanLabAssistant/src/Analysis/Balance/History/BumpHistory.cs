/*
 * Keeps a multi-scale memory of an input stream. Each call to Input decays a bank of accumulators
 * at progressively slower rates, adds the new value to all of them, and outputs weighted
 * differences between neighbouring accumulators, so each output reflects a different time band.
 * The factory builds one representer from the entry count and integral flag it is given, plus its
 * own interval.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.Balance.History {

	internal class SlidingBumpHistoryRep : IHistoryRepresenter {
		private readonly int m_numEntries;
		private readonly double m_interval;
		private readonly bool m_includeIntegral;
		private readonly double[] m_fadeArray;
		private readonly double[] m_stateArray, m_retArray;
		private readonly double[] m_outWeightPrev, m_outWeightMid;

		public SlidingBumpHistoryRep(int numEntries, double interval, bool includeIntegral) {
			m_numEntries = numEntries;
			m_interval = interval;
			m_includeIntegral = includeIntegral;

			if( interval <= 1.0 ) {
				throw new ArgumentException( "Interval must be greater than 1", "interval" );
			}

			double logInterval = Math.Log( interval );
            
			// First = 0
			m_fadeArray = new double[ m_numEntries ];
			m_stateArray = new double[ m_numEntries ];
			m_retArray = new double[ m_numEntries ];
			// Entry 0 keeps a fade of 0, so it holds only the latest value. For i ≥ 1 the time
			// scale grows as interval^(i-1); with interval 2 the fades are e^-1≈0.37, e^-0.5≈0.61
			// and e^-0.25≈0.78.
			for( int i = 1; i < m_numEntries; i++ ) {
				double variance = Math.Exp( ( i - 1 ) * logInterval );
				m_fadeArray[ i ] = Math.Exp( -1.0 / variance );
			}
			// A fade of 1 turns the last entry into a plain running sum that never decays.
			if( includeIntegral ) {
				m_fadeArray[ m_numEntries - 1 ] = 1.0;
			}

			// Create parts for the responses
			m_outWeightPrev = new double[ m_numEntries ];
			m_outWeightMid = new double[ m_numEntries ];
			m_outWeightMid[ 0 ] = 1.0;
			for( int x = 1; x < m_numEntries; x++ ) {
				double mid;
				if( x == 1 ) {
					mid = 1.0 / Math.Exp( -1.0 );
				} else {
					mid = 1.0 / ( Math.Exp( -1.0 ) - Math.Exp( -interval ) );
				}
				m_outWeightMid[ x ] = mid;
				m_outWeightPrev[ x ] = -mid;
			}
		}

		/// <summary>
		/// Returns the same internal array on every call, so a caller that keeps it must copy it
		/// before calling Input again.
		/// </summary>
		public double[] Input(double value) {
			double lastState = 0.0;
			for( int i = 0; i < m_numEntries; i++ ) {
				double dv = m_stateArray[ i ];
				double tmp = ( dv * m_fadeArray[ i ] ) + value;
				m_stateArray[ i ] = tmp;
				// Calculate the output
				m_retArray[ i ] = ( m_outWeightMid[ i ] * tmp ) + ( m_outWeightPrev[ i ] * lastState );
				lastState = tmp;
			}
			return m_retArray;
		}

		public double[] CalculateUnitResponse() {
			double[] resp = new double[ m_numEntries ];
			resp[ 0 ] = 1.0;
			for( int x = 1; x < m_numEntries; x++ ) {
				// For a constant input of 1, each accumulator settles at 1/(1-fade). Each response
				// is therefore the weighted sum of the steady states of entry x and entry x-1.
				double mid = m_outWeightMid[ x ] / ( 1.0 - m_fadeArray[ x ] );
				double prev = m_outWeightPrev[ x ] / ( 1.0 - m_fadeArray[ x - 1 ] );
				resp[ x ] = mid + prev;
			}
			if( m_includeIntegral ) {
				resp[ m_numEntries - 1 ] = double.PositiveInfinity;
			}
			return resp;
		}
	}

	public class SlidingBumpHistoryRepFactory : StdFiniteHistoryRepFactoryBase {
		private readonly double m_interval;

		public SlidingBumpHistoryRepFactory(double interval) {
			m_interval = interval;
		}

		protected override IHistoryRepresenter Create(HistoryRepFactoryBase.IRepInfo irepInfo) {
			StdFiniteHistoryRepFactoryBase.HistoryRepInfo info = (StdFiniteHistoryRepFactoryBase.HistoryRepInfo) irepInfo;
			SlidingBumpHistoryRep historyRepresenter =
				new SlidingBumpHistoryRep( info.m_numEntries, m_interval, info.m_includeIntegral );
			return historyRepresenter;
		}
	}
}
