using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary> ContinuousTitrationAnalysisSignal
	/// 
	/// </summary> 
	public class ContinuousTitrationAnalysisSignal : AmpouleAnalysisSignal
	{
		/// <summary>
		/// The length of the titration window in the signal's time units. FromSignal takes the
		/// injected volume as spread evenly over [0, this].
		/// </summary>
		private double durationTitration;

		#region Constructors

		/// <summary> Constructor for ContinuousTitrationAnalysisSignal
		///
		/// </summary>
		/// <summary> Path to signal
		/// </summary>
		/// <summary> Name of time column
		/// </summary>
		/// <summary> Name of y column</summary>
		/// <summary> Start of reaction
		/// </summary>
		public ContinuousTitrationAnalysisSignal(ExternalValue signalReference, String timeColumn, String yColumn,  String yColumnName, AbsTime reactionStart, DataSet sampleInfo, String sampleName, NormalizeData normalizeData, double durationTitration)
			: base(signalReference, timeColumn, yColumn, yColumnName, reactionStart, sampleInfo, sampleName, normalizeData)
		{
			// The base class stores the signal fields, and only the titration duration is added
			// here.
			this.durationTitration = durationTitration;
		}
		#endregion

		#region Properties

		/// <summary> Gets the titration duration.
		/// </summary>
		public double TitrationDuration
		{
			get
			{
				return durationTitration;
			}
		}

		#endregion
	}
}
