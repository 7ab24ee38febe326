using System;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	/// <summary>
	/// A reference signal analyzer that analyzes noise by applying the combo-tension
	/// optimizer onto RC-circuit-like low-pass filtered reference signals.
	/// </summary>
	///<threadsafety static="false" instance="false"/>
	public class RCReferenceSignalAnalyzer : ReferenceSignalAnalyzer
	{
		/// <summary>Type of handle set in the reference signal analyzer.</summary>
		private class Section : SectionBase
		{
			/// <summary>Back-pointer to the owner.</summary>
			private readonly RCReferenceSignalAnalyzer m_owner;
			/// <summary>Fitter that fits
			/// <c>differential = a + 0*reference</c>.
			/// </summary>
			private LeastSquareFitter m_diffZeroFitter = new LeastSquareFitter( 1 );
			/// <summary>Fitter that fits <c>reference = a + 0*differential</c>.</summary>
			private LeastSquareFitter m_refZeroFitter = new LeastSquareFitter( 1 );
			/// <summary>Fitter that fits <c>reference = a + b * differential</c>.</summary>
			private LeastSquareFitter m_diffToRefFitter = new LeastSquareFitter( 2 );
			/// <summary>A tension optimizer to determine optimal unbalance of the differential junction.</summary>
			private ComboTensionOptimizer m_tensionOptimizer = new ComboTensionOptimizer();

			/// <summary>A temporary vector of one element.</summary>
			private double[] m_tmpLine1 = new double[1] { 0.0 };
			/// <summary>A temporary vector of two elements.</summary>
			private double[] m_tmpLine2 = new double[2] { 0.0, 0.0 };

			/// <summary>Constructs a section.</summary>
			/// <param name="owner">Owner of the handle set.</param>
			/// <param name="index">Index of the section.</param>
			/// <param name="active">True if the section is active, false if otherwise.</param>
			internal Section( RCReferenceSignalAnalyzer owner, int index, bool active )
				: base( index, active )
			{
				m_owner = owner;
				// The ceiling is read from the owner, so the owner's maximum must be set before
				// any section is created; the constructor does this.
				m_tensionOptimizer.DiffCeiling = m_owner.m_maxDiff;
			}

			/// <summary>Appends a broken segment of the signals.</summary>
			/// <param name="time">Time of the signals.</param>
			/// <param name="pDifferential">Differential power.</param>
			/// <param name="pFiltDifferential">Differential power filtered via a RC filter.</param>
			/// <param name="pReference">Reference power.</param>
			/// <param name="pSmearedReference">Reference power filtered via a RC filter.</param>
			/// <param name="newSegment">True if the signal is the first data point of segment,
			/// false if the signals fit the segment.</param>
			internal void Append( AbsTime time, double pDifferential, double pFiltDifferential, double pReference, double pSmearedReference, bool newSegment )
			{
				// The constant column 1.0 gives each fitter its intercept term; the two-term
				// fitter also uses the differential as its slope variable.
				m_tmpLine1[0] = 1.0;
				m_diffZeroFitter.addLine( m_tmpLine1, pDifferential );
				m_refZeroFitter.addLine( m_tmpLine1, pReference );
				m_tmpLine2[0] = 1.0;
				m_tmpLine2[1] = pDifferential;
				m_diffToRefFitter.addLine( m_tmpLine2, pReference );
				if( newSegment )
				{
					m_tensionOptimizer.Break();
				}
				// Only the RC-filtered signals feed the optimizer, and the break marks a segment
				// boundary so filtered values are not joined across gaps.
				m_tensionOptimizer.Input( time, pSmearedReference, pFiltDifferential, pFiltDifferential );
			}

			/// <summary>Solves a noise cancelation.</summary>
			/// <returns>The reference correction.</returns>
			internal ReferenceCorrection Solve()
			{
				double[] diffToRefSolution = m_diffToRefFitter.solve();
				double[] diffZero = m_diffZeroFitter.solve();
				double[] refZero = m_refZeroFitter.solve();

				// Any singular fit, such as a section with no points, gives a null correction for
				// that section.
				if( diffToRefSolution == null || diffZero == null || refZero == null ) return null;
				double refOffset = refZero[0];

				double diffUnbalance = diffToRefSolution[1];
				// Inactive sections get no differential unbalance, so only the optimizer
				// determines their correction.
				if( !Active ) diffUnbalance = 0.0;
				// The slope is clamped to plus or minus the maximum overhear; for example, 1.7
				// with a limit of 1.0 becomes 1.0.
				diffUnbalance = DoubleUtilities.clamp( diffUnbalance, -m_owner.m_maxOverhear, m_owner.m_maxOverhear );

				double? unbalance = m_tensionOptimizer.Solve( -diffUnbalance );
				if( unbalance == null ) return null;
				double adjustedUnbalance = DoubleUtilities.clamp( unbalance.Value, -m_owner.m_maxUnbalance, m_owner.m_maxUnbalance );

				return new ReferenceCorrection(
					refOffset, diffZero[0], diffUnbalance, adjustedUnbalance );
			}
		}
		#region fields
		/// <summary>Time constant of the Reference Signal Smearer. Used
		/// to determine the Klein-Gordon filter factor.</summary>
		private readonly double m_smearTimeConstant;
		/// <summary>Maximum value of differential signal.</summary>
		private readonly double m_maxDiff;
		/// <summary>Filter used to smear out the differential signal.</summary>
		private TwinRCFilter m_diffFilter;
		/// <summary>Filter used to smear out the reference signal.</summary>
		private TwinRCFilter m_refFilter;
		/// <summary>The active solution.</summary>
		private Solution m_activeSolution;
		#endregion //fields

		/// <summary>Creates a reference signal analyzer.</summary>
		/// <param name="smearTimeConstant">Time constant of the Reference Signal Smearer.</param>
		/// <param name="maxDiff">Maximum value of differential signal.</param>
		public RCReferenceSignalAnalyzer( double smearTimeConstant, double maxDiff )
		{
			m_smearTimeConstant = smearTimeConstant;
			m_maxDiff = maxDiff;
			m_diffFilter = new TwinRCFilter( smearTimeConstant );
			m_refFilter = new TwinRCFilter( smearTimeConstant );
		}

		/// <summary>Creates a handle set.</summary>
		/// <param name="active">True if segment is active, false otherwise.</param>
		/// <returns>The handle set.</returns>
		protected override SectionBase CreateSection( bool active )
		{
			return new Section( this, SectionCount, active );
		}
		/// <summary>Adds a data point.</summary>
		/// <param name="hSection">Data point's section to fit into.</param>
		/// <param name="time">Time of the data point.</param>
		/// <param name="pDifferential">Difference signal of the data point.</param>
		/// <param name="pReference">Reference signal of the data point.</param>
		public override void Input( ReferenceSignalAnalyzer.HandleSection hSection, AbsTime time, double pDifferential, double pReference )
		{
			Section myHSection = (Section)hSection;
			bool newSection = IsNewSection( myHSection );
			// Both filters run over every input across all sections, so their state carries across
			// section changes and breaks.
			double pFiltDifferential = m_diffFilter.filterAbsolute( pDifferential, time.ToDouble() );
			double pSmearedReference = m_refFilter.filterAbsolute( pReference, time.ToDouble() );

			myHSection.Append( time, pDifferential, pFiltDifferential,
				pReference, pSmearedReference, newSection );
			// Any new input invalidates the cached solution, so the next Solve recomputes all
			// sections.
			m_activeSolution = null;
		}

		/// <summary>Calculates the noise cancellation for all fitted segments.</summary>
		private ReferenceCorrection[] CalculateNoiseCancellation()
		{
			ReferenceCorrection[] refCorrs = new ReferenceCorrection[SectionCount];
			for( int ii = 0; ii < refCorrs.Length; ii++ )
			{
				Section section = (Section)GetSection( ii );
				ReferenceCorrection refCorr = section.Solve();
				refCorrs[ii] = refCorr;
			}
			return refCorrs;
		}
		/// <summary>Gets the solution to the reference signals.</summary>
		/// <returns>The solution.</returns>
		public override Solution Solve()
		{
			Solution current = m_activeSolution;
			if( current == null )
			{
				ReferenceCorrection[] refCorrs = CalculateNoiseCancellation();

				// The solution is marked as not using the Klein-Gordon filter because this
				// analyzer smooths with RC filters.
				current = new Solution( this, false, m_smearTimeConstant, refCorrs );
				m_activeSolution = current;
			}
			return current;
		}
	}
}
