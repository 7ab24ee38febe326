/*
 * Offers a results analyser that, when run, opens a modal heat capacity validation form and does
 * not use the results document or chosen value it is given. It declares a chosen value as its
 * expected input, but CanUseInput always returns false. Name and Description are fixed display
 * strings.
 */
using System;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.Plugins;
using GaltaVan.DataSets.DeviceExpressions;
using GaltaVan.Devices;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Developer;
using GaltaVan.LabAssistant.Results;
using GaltaVan.Linq;
using GaltaVan.LabAssistant.Core.DataSets.Experiments;
using GaltaVan.LabAssistant.Report;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacityValidation
{
    class HeatCapacityValidationAnalyser : IResultsAnalyser
    {
        #region IResultsAnalyser Members

        public ResultsAnalyserInput ExpectedInput
        {
            get { return ResultsAnalyserInput.ValueChosen; }
        }

        public bool CanUseInput(GaltaVan.LabAssistant.Results.ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
        {
            return false;
        }

        public void RunAnalyser(GaltaVan.LabAssistant.Results.ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
        {
            // The using block disposes the form once ShowDialog returns, including when the dialog
            // ends with an exception.
            using (HeatCapacityValidationForm analyserForm = new HeatCapacityValidationForm())
            {
                analyserForm.ShowDialog();
            }
        }

        public AnalysisData RefineResults(AnalysisData results)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public string Name
        {
            get 
            {
                return "Heat Capacity Validation";
            }
        }

        public string Description
        {
            get 
            { 
                return "Validates calorimeters using a heat capacity measurement.";
            }
        }

        #endregion
    }
}
