using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	/// <summary>
	/// Analyzes differential device reference signals into reference corrections.
	/// </summary>
	public abstract partial class ReferenceSignalAnalyzer
	{
		/// <summary>Default time constant of the signal smearing.</summary>
		internal const double DefaultSmearTimeConstant = 300.0;

		/// <summary>Type of <see cref="ReferenceSignalAnalyzer.Section"/>.</summary>
		protected class SectionBase : HandleSection
		{
			/// <summary>Index of the section.</summary>
			internal readonly int Index;
			/// <summary>True if the section is an active section, false if otherwise. An active
			/// section is measurement data that the Device is actually observing, as opposed to
			/// a base-line taken only to equalize the signal temperature.</summary>
			internal readonly bool Active;
			/// <summary>Constructs a base section.</summary>
			/// <param name="index">Index of the section.</param>
			/// <param name="active">True if the section is an active section, false if otherwise.</param>
			internal SectionBase( int index, bool active )
			{
				Index = index;
				Active = active;
			}
		}

		/// <summary>
		/// A placeholder that no caller can hold, so the first real input always counts as a new
		/// section.
		/// </summary>
		private class DummySection : HandleSection
		{
			public DummySection()
			{
			}
		}
		private static readonly DummySection dummySection = new DummySection();

		private class CurveSubtraction
		{
			internal readonly double DstOffset;
			internal readonly double SrcScale;
			internal CurveSubtraction( double dstOffset, double srcScale )
			{
				DstOffset = dstOffset;
				SrcScale = srcScale;
			}
		}

		///<summary>
		/// A reference signal analysis.
		/// </summary>
		///<threadsafety static="true" instance="false"/>
		public class Solution
		{
			private readonly ReferenceSignalAnalyzer m_owner;
			/// <summary>True if Klein-Gordon signal filtering has been applied.</summary>
			public readonly bool UseKleinGordonFilter;
			/// <summary>The smear time constant used in the analysis.</summary>
			public readonly double SmearTimeConstant;
			/// <summary>Reference corrections resulted in this analysis.</summary>
			internal readonly ReferenceCorrection[] m_refCorrs;

			/// <summary>
			/// The corrections are copied, so later changes to the caller's array do not affect
			/// this solution.
			/// </summary>
			internal Solution( ReferenceSignalAnalyzer owner, bool useKleinGordonFilter, double smearTimeConstant,
				ReferenceCorrection[] refCorrs )
			{
				m_owner = owner;
				UseKleinGordonFilter = useKleinGordonFilter;
				SmearTimeConstant = smearTimeConstant;
				m_refCorrs = (ReferenceCorrection[])refCorrs.Clone();
			}
			/// <summary>Fetches the reference correction for the given section.</summary>
			/// <param name="section">The section to query.</param>
			/// <returns>The reference correction.</returns>
			public ReferenceCorrection GetReferenceCorrection( HandleSection section )
			{
				// Corrections are matched to sections by list position, so the array must have
				// been built in the same order as the owner's sections. A handle from another
				// analyzer returns null.
				for( int ii = 0; ii < m_owner.m_sections.Count; ii++ )
				{
					if( m_owner.m_sections[ii] == section ) return m_refCorrs[ii];
				}
				return null;
			}
		}
		#region fields

		/// <summary>The reference correction analysis done last.</summary>
		protected Solution m_lastSolution;
		/// <summary>The maximum overhear allowed. Any overhear above this
		/// value is considered bogus and will not be used.</summary>
		protected double m_maxOverhear = 1.0;
		/// <summary>The maximum offset allowed. Any offset above this
		/// value is considered bogus and will not be used.</summary>
		protected double m_maxUnbalance = 1.0;

		/// <summary>List of sections allocated so far.</summary>
		private List<SectionBase> m_sections = new List<SectionBase>();
		/// <summary>The section of the last input.</summary>
		private HandleSection m_lastSection = dummySection;
		/// <summary>Time constant of converting a signal to a base signal. As an example,
		/// this can be used to smear out a stepped signal that arises for instance the heater is turned on in
		/// a device with a significant heat capacitance. The time
		/// constant used are the ones of a Klein-Gordon filter.</summary>
		private double m_smearTimeConstant = 300.0;
		#endregion

		#region methods

		/// <summary>Constructs the reference signal analyzer base class.</summary>
		protected ReferenceSignalAnalyzer()
		{
		}

		/// <summary>Gets the number of sections.</summary>
		protected int SectionCount { get { return m_sections.Count; } }
		/// <summary>Gets the section for the given index.</summary>
		/// <param name="index">Index of the section.</param>
		/// <returns>The section.</returns>
		protected SectionBase GetSection( int index ) { return m_sections[index]; }

		/// <summary>Creates a new section.</summary>
		/// <param name="active">True if the section is active, false otherwise.</param>
		/// <returns>The new section.</returns>
		protected virtual SectionBase CreateSection( bool active )
		{
			// The index equals the list position because it is taken before the section is added;
			// AddSection must keep adding in that order.
			return new SectionBase( SectionCount, active );
		}

		/// <summary>Creates and adds a new section.</summary>
		/// <param name="active">True if the section is active, false otherwise.</param>
		/// <returns> A handle to the new section.</returns>
		public HandleSection AddSection( bool active )
		{
			SectionBase section = CreateSection( active );
			m_sections.Add( section );
			return section;
		}
		/// <summary>Queries if the last section was the same section as the given.</summary>
		/// <param name="section">Section to query.</param>
		/// <returns>True if the last section is not the same section or no sections
		/// have been added yet.</returns>
		protected bool IsNewSection( HandleSection section )
		{
			// Handles are compared by reference, so a repeated section is treated as a
			// continuation of the same segment.
			if( section == m_lastSection ) return false;
			m_lastSection = section;
			return true;
		}

		/// <summary>Inputs a data point.</summary>
		/// <param name="hSection">The section the data point is associated with.</param>
		/// <param name="time">The time of the data point.</param>
		/// <param name="pDifferential">The difference signal of the data point.</param>
		/// <param name="pReference">The reference signal of the data point.</param>
		public abstract void Input( HandleSection hSection, AbsTime time, double pDifferential, double pReference );

		/// <summary>Begins an input set of multiple successive signals.</summary>
		public virtual void BeginInputSet()
		{
		}

		/// <summary>Marks the last input as not belonging to the last section. The reference signal analyzer
		/// will not attempt to regard the signals as one continous segment.</summary>
		public void Break()
		{
			// Resetting to the placeholder makes the next input start a new segment even if it
			// belongs to the same section.
			m_lastSection = dummySection;
		}

		/// <summary>Ends an input set.</summary>
		public virtual void EndInputSet()
		{
		}

		/// <summary>Solves the reference signals.</summary>
		/// <returns>The solution.</returns>
		public abstract Solution Solve();
		#endregion //methods
	}
}
