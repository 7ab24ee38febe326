/*
 * Runs one history representer per source, each created by the factory from its IHistoryId, and
 * joins their outputs into one vector. The constructor sizes that vector by summing the lengths of
 * the representers' unit responses. Input then feeds each source value to its own representer in
 * order and copies the returned arrays end to end into a shared buffer.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	public class MultiHistoryRepresenter
	{
        private readonly IHistoryId[] m_idHistories ;
        private readonly IHistoryRepFactory m_historyRepFactory;
        private readonly int m_numSources;
        public readonly int NumRepEntriesTotal;

        private readonly IHistoryRepresenter[] m_historyReppers;
        // Reused for all input requests and responses
        private readonly double[] m_tmpLine;

        
        /// <summary>
        /// Each representer's unit response is computed here only to learn its length; the lengths
        /// add up to NumRepEntriesTotal and size m_tmpLine.
        /// </summary>
        public MultiHistoryRepresenter(IHistoryId[] idHistories, IHistoryRepFactory historyRepFactory)
        {
            // Shallow copy of the array, so later changes to the caller's array do not reach this
            // instance.
            m_idHistories = (IHistoryId[])idHistories.Clone();
            m_historyRepFactory = historyRepFactory;
            m_numSources = idHistories.Length;
            m_historyReppers = new IHistoryRepresenter[m_numSources];

            int numRepEntries=0;
            for (int i = 0; i < m_numSources; i++)
            {
                m_historyReppers[i] = historyRepFactory.Create(m_idHistories[i]);
                double[] unitResponse = m_historyReppers[i].CalculateUnitResponse();
                numRepEntries += unitResponse.Length;
                
            }
            NumRepEntriesTotal = numRepEntries;
            m_tmpLine = new double[numRepEntries];
        }

        public MultiHistoryRepresenter(HistorySetRepSpecs historySetRepSpecs)
            :this(historySetRepSpecs.IdHistories, historySetRepSpecs.HistoryRepFactory)
        {
        }

        /// <summary>
        /// Returns m_tmpLine itself, so the next call overwrites the previous result. Each
        /// representer's output is copied in source order, directly after the previous
        /// representer's output.
        /// </summary>
        public double[] Input(double[] sources)
        {
            if(sources.Length != m_numSources)
                throw new ArgumentException("The number of sources did not match the number of histories", "sources");

            int effectiveLineEntry = 0;
            for (int pos = 0; pos < m_numSources; pos++)
            {
                double[] delayedResponse = m_historyReppers[pos].Input(sources[pos]);
                Array.Copy(delayedResponse, 0, m_tmpLine, effectiveLineEntry, delayedResponse.Length);
                effectiveLineEntry += delayedResponse.Length;
            }
            // This holds when each representer returns as many entries as its unit response had.
            Assert.IsTrue(effectiveLineEntry == NumRepEntriesTotal);
            return m_tmpLine;
        }
	}
}
