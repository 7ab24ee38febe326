/*
 * Holds the outcome of a kinetics fit. MeasurementFitData bundles a calculator result with two
 * parameter dictionaries, one for model parameters and one for measurement parameters, all fixed
 * at construction. OptimizedParameterDictionary maps a parameter name to an UncertainValue.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Flow;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Emit;
using GaltaVan.Data;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
	internal class OptimizedParameterDictionary
	{
		/// <summary>
		/// Keys use Hashtable's default equality, and assigning to an existing key replaces its
		/// value.
		/// </summary>
		Hashtable parameters = new Hashtable();
		internal UncertainValue this[String key]
		{
			get
			{
				return (UncertainValue) parameters[key];
			}
			set
			{
				parameters[key] = value;
			}
		}
	}

	internal class MeasurementFitData
	{
		internal readonly KineticsCalculator.Result Result;
		internal readonly OptimizedParameterDictionary ModelParameters;
		internal readonly OptimizedParameterDictionary MeasurementParameters;
		internal MeasurementFitData(KineticsCalculator.Result result, OptimizedParameterDictionary modelParameters, OptimizedParameterDictionary measurementParameters)
		{
			this.Result = result;
			this.ModelParameters = modelParameters;
			this.MeasurementParameters = measurementParameters;
		}
	}
}
