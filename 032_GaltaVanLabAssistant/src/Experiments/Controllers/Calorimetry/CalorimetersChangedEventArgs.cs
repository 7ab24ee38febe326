using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry {
    public static class StdPageConditionIds {
        public static readonly GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId BaselineStart = new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId("{B9358C82-102C-4fca-AB95-4D5A7F96EAC4}");
        public static readonly GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId BaselineEnd = new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId("{3835621C-C475-4af9-AEC5-C0D87AAED844}");
    }
  /// <summary>
  /// Used to communicate to the experiment object which calorimeter devices (and corresponding signal tables) are available to the experiment.
  /// </summary>
    [Serializable]
    public class CalorimetersChangedEventArgs : System.EventArgs
    {
        // private data members
        Experiment.DeviceInterfaceEntry[] calorimeters;
        TableValue[] signalTables;

        /// <summary>
        /// Both arrays are stored as given, without copying; callers are expected to keep them
        /// parallel, one signal table per calorimeter entry.
        /// </summary>
        public CalorimetersChangedEventArgs(Experiment.DeviceInterfaceEntry[] calorimeters, TableValue[] signalTables)
        {

            this.calorimeters = calorimeters;
            this.signalTables = signalTables;

        } // end of constructor


        public Experiment.DeviceInterfaceEntry[] Calorimeters {
            get { return calorimeters; }
        }

        public TableValue[] SignalTables {
            get { return signalTables; }
        }


    } // end of class CalorimetersChangedEventArgs
} // end of namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
