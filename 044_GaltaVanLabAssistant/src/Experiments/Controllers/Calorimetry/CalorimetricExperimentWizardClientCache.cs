/*
 * Keeps a client-side copy of a calorimetric wizard's calorimeter entries, their signal tables,
 * the table sections and which calorimeters are picked for display, plus three plot display
 * states. InitAll subscribes to the wizard's CalorimetersChanged event and loads the calorimeter
 * data. The handler for that event replaces the cached arrays, resets the selection to every
 * calorimeter and raises CalorimetersChanged, SignalSetChanged and ShowSignalsChanged, in that
 * order. As an IShowSignalsProvider the class supplies signal names and tables. While the
 * experiment is initialised or running, the tables come from each device interface's history.
 */
using System;
using GaltaVan.Collections.Generic;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// Caches various information about the switch calorimetric wizard client state.
	/// </summary>
	public class CalorimetricExperimentWizardClientCache : ExperimentWizardClientCache, IShowSignalsProvider
	{
		/// <summary>
		/// Set from Controller in InitAll, so it is null until InitAll has run.
		/// </summary>
		CalorimetricExperimentWizard wizard;

		/// <summary>
		/// Indices into calEntries of the calorimeters shown. Null until the first
		/// UpdateCalorimetrics. SetShowSignals stores whatever indices it is given.
		/// </summary>
		int[] showCalorimeters;
		/// <summary>
		/// calEntries and signalTables are parallel: the accessor methods use the same index on
		/// both.
		/// </summary>
		Experiment.DeviceInterfaceEntry[] calEntries;
		TableValue[] signalTables;
		TableSectionsValue sections;

		#region IShowSignalsProvider members

		/// <summary>
		/// Differs from the baseline and stability states only in its first autoscale mode,
		/// ForceXValue instead of Always.
		/// </summary>
		ShowSignalsState mainShowSignalsState = new ShowSignalsState(
			true, UI.Plots.PlotterOptions.AllOptions,
			new UI.Plots.PlotterState(
				GaltaVan.UI.Plots.StandardAutoscale.ForceXValue,
				GaltaVan.UI.Plots.StandardAutoscale.AsSoonAsPossible,
				UI.Plots.PlotterStateFlags.ShowZeroLineX,
				GaltaVan.UI.Plots.StandardPlotMode.Signal));

		ShowSignalsState baselineShowSignalsState = new ShowSignalsState(
			true, UI.Plots.PlotterOptions.AllOptions,
			new UI.Plots.PlotterState(
				GaltaVan.UI.Plots.StandardAutoscale.Always,
				GaltaVan.UI.Plots.StandardAutoscale.AsSoonAsPossible,
				UI.Plots.PlotterStateFlags.ShowZeroLineX,
				GaltaVan.UI.Plots.StandardPlotMode.Signal));

		ShowSignalsState stabilityShowSignalsState = new ShowSignalsState(
			true, UI.Plots.PlotterOptions.AllOptions,
			new UI.Plots.PlotterState(
				GaltaVan.UI.Plots.StandardAutoscale.Always,
				GaltaVan.UI.Plots.StandardAutoscale.AsSoonAsPossible,
				UI.Plots.PlotterStateFlags.ShowZeroLineX,
				GaltaVan.UI.Plots.StandardPlotMode.Signal));

		public event EventHandler CalorimetersChanged;
		public event EventHandler ShowSignalsChanged;
		public event EventHandler SignalSetChanged;

		public CalorimetricExperimentWizardClientCache(CalorimetricExperimentWizard wizard)
			: base(wizard)
		{
			// The main view's default range is 3600, twice the 1800 (30 * 60) used by the baseline
			// and stability views.
			mainShowSignalsState.DefaultRangeLength = 3600;
			baselineShowSignalsState.DefaultRangeLength = 30 * 60;
			stabilityShowSignalsState.DefaultRangeLength = 30 * 60;
		}

		public ShowSignalsState MainShowSignalsState
		{
			get
			{
				return mainShowSignalsState;
			}
		}

		public ShowSignalsState BaselineShowSignalsState
		{
			get
			{
				return baselineShowSignalsState;
			}
		}

		public ShowSignalsState StabilityShowSignalsState
		{
			get
			{
				return stabilityShowSignalsState;
			}
		}

		#endregion

		#region Init and cleanup

		protected override void InitAll()
		{
			base.InitAll();

			// The cast throws if Controller is not a CalorimetricExperimentWizard.
			wizard = (CalorimetricExperimentWizard)Controller;
			wizard.CalorimetersChanged.Add(
				new EventHandler<CalorimetersChangedEventArgs>(wizard_CalorimetersChanged), EventInvoker);

			UpdateCalorimetrics();
		}

		protected override void CleanupAll()
		{
			wizard.CalorimetersChanged.Remove(
				new EventHandler<CalorimetersChangedEventArgs>(wizard_CalorimetersChanged));

			base.CleanupAll();
		}

		/// <summary>
		/// Refreshes sections, entries and tables from the wizard. The selection is kept only when
		/// its length equals the number of entries; otherwise it is reset to all indices. With 3
		/// entries, {0,1,2} is kept, but {2} has length 1 and is replaced with {0,1,2}.
		/// </summary>
		private void UpdateCalorimetrics()
		{
			sections = wizard.getSections();
			calEntries = wizard.GetCalorimeterEntries();
			signalTables = wizard.getCalorimeterSignalTables();
			if (showCalorimeters == null || showCalorimeters.Length != calEntries.Length)
			{
				showCalorimeters = new int[calEntries.Length];
				for (int i = 0; i < calEntries.Length; i++)
					showCalorimeters[i] = i;
			}
		}

		#endregion

		#region Properties

		public CalorimetricExperimentWizard Wizard
		{
			get
			{
				return wizard;
			}
		}

		public int NumCalorimeters
		{
			get
			{
				return calEntries.Length;
			}
		}

		/// <summary>
		/// Gets title of current page.
		/// </summary>
		public override string CurrentPageTitle
		{
			get
			{
				// Some titles are literals and others come from LabAssistantResources. Pages not
				// listed fall back to the base title.
				switch (CurrentPage)
				{
					case (int)CalorimetricPage.Main_ChooseCalorimeters:
						return "Choose calorimeter(s)";

					case (int)CalorimetricPage.Main_EnterExpInfo:
						return "Enter experiment info";

					case (int)CalorimetricPage.Main_AboutToStart:
						return LabAssistantResources.GetDefaultString("aboutToStart");

					case (int)CalorimetricPage.Main_InitialBaselineWait:
						return LabAssistantResources.GetDefaultString("initialBaselineWait");

					case (int)CalorimetricPage.Main_InitialBaseline:
						return LabAssistantResources.GetDefaultString("initialBaseline");

					case (int)CalorimetricPage.Main_FinalBaselineWait:
						return LabAssistantResources.GetDefaultString("finalBaselineWait");

					case (int)CalorimetricPage.Main_FinalBaseline:
						return LabAssistantResources.GetDefaultString("finalBaseline");

					case (int)CalorimetricPage.Main_ReduceData:
						return "Decide on data reduction";

					case (int)CalorimetricPage.Main_Reducing:
						return "Reducing experiment data";

					case (int)CalorimetricPage.Main_Done:
						return LabAssistantResources.GetDefaultString("done");

					default:
						return base.CurrentPageTitle;
				}
			}
		}

		/// <summary>
		/// The index must lie in 0..NumCalorimeters-1, or the array access throws.
		/// </summary>
		public IDeviceInterfaceDataAccessor GetCalorimeterAccessor(int index)
		{
			return calEntries[index].Accessor;
		}

		public IDeviceInterfaceDataAccessor[] GetCalorimeterAccessors()
		{
			// Builds a new array on each call, so callers may change it without touching
			// calEntries.
			IDeviceInterfaceDataAccessor[] accessors = new IDeviceInterfaceDataAccessor[calEntries.Length];
			for (int i = 0; i < calEntries.Length; i++)
				accessors[i] = calEntries[i].Accessor;

			return accessors;
		}

		public DeviceInterface GetCalorimeterInterface(int index)
		{
			return calEntries[index].DeviceInterface;
		}

		public DeviceInterface[] GetCalorimeterInterfaces()
		{
			DeviceInterface[] interfaces = new DeviceInterface[calEntries.Length];
			for (int i = 0; i < calEntries.Length; i++)
				interfaces[i] = calEntries[i].DeviceInterface;

			return interfaces;
		}

		public TableValue GetCalorimeterSignalTable(int index)
		{
			return signalTables[index];
		}

		public TableValue[] GetCalorimeterSignalTables()
		{
			TableValue[] tables = new TableValue[signalTables.Length];
			signalTables.CopyTo(tables, 0);

			return tables;
		}

		TableValue[] IShowSignalsProvider.GetSignalTables()
		{
			// While the experiment waits for its start (the baseline and equilibration waits) or runs,
			// the signal tables are the device interface engine's: the experiment's own collect from
			// its start on.
			if (ExperimentState == ExperimentState.Initialised ||
				ExperimentState == ExperimentState.Running)
			{
				// Each history is cast to TableValue, and the cast throws if getHistory("signal")
				// returns another type.
				TableValue[] dataTables = new TableValue[calEntries.Length];
				for (int i = 0; i < calEntries.Length; i++)
					dataTables[i] = (TableValue)calEntries[i].DeviceInterface.getHistory("signal");
				return dataTables;
			}
			else
				return GetCalorimeterSignalTables();
		}

		public TableSectionsValue Sections
		{
			get
			{
				return sections;
			}
		}

		/// <summary>
		/// Gets the names of every registered calorimeter.
		/// </summary>
		public string[] GetCalorimeterSignalNames()
		{
			// Each name is taken from the entry's Name, in the same order as the accessors and
			// tables.
			string[] signalNames = new string[calEntries.Length];
			for (int i = 0; i < signalNames.Length; i++)
				signalNames[i] = calEntries[i].Name;

			return signalNames;
		}

		string[] IShowSignalsProvider.GetSignalNames()
		{
			return GetCalorimeterSignalNames();
		}

		public int[] GetShowSignals()
		{
			// Returns a copy so that callers cannot change the cached selection array.
			int[] result = new int[showCalorimeters.Length];
			showCalorimeters.CopyTo(result, 0);

			return result;
		}

		public void SetShowSignals(int[] showCalorimeters)
		{
			// A null argument becomes an empty selection. The array is copied so that later
			// changes by the caller do not reach the cache.
			if (showCalorimeters != null)
			{
				this.showCalorimeters = new int[showCalorimeters.Length];
				showCalorimeters.CopyTo(this.showCalorimeters, 0);
			}
			else
				this.showCalorimeters = new int[0];

			// Raised on every call, even when the selection is unchanged.
			OnShowSignalsChanged(EventArgs.Empty);
		}

		protected virtual void OnShowSignalsChanged(EventArgs e)
		{
			if (ShowSignalsChanged != null)
				ShowSignalsChanged(this, e);
		}

		protected virtual void OnCalorimetersChanged(EventArgs e)
		{
			if (CalorimetersChanged != null)
				CalorimetersChanged(this, e);
		}

		/// <summary>
		/// Replaces the cached arrays with those carried by the event, then rebuilds sections and
		/// the selection.
		/// </summary>
		private void wizard_CalorimetersChanged(
			object sender, CalorimetersChangedEventArgs e)
		{
			calEntries = e.Calorimeters;
			signalTables = e.SignalTables;

			// Sections come from the first non-null table that yields non-null sections. With
			// tables {null, A, B}, where A gives null and B gives S, the result is S. If every
			// table is null, the previous sections are kept.
			for (int i = 0; i < signalTables.Length; i++)
			{
				TableValue table = signalTables[i];
				if (table != null)
				{
					sections = TableSectionsValue.getSectionsFromTable(table, false);
					if (sections != null)
						break;
				}
			}

			// Raised before the selection is reset, so handlers of this event still see the old
			// selection.
			OnCalorimetersChanged(EventArgs.Empty);

			// Unlike UpdateCalorimetrics, this always resets to show every calorimeter, e.g.
			// {0,1,2} for three entries.
			showCalorimeters = new int[calEntries.Length];
			for (int i = 0; i < calEntries.Length; i++)
				showCalorimeters[i] = i;

			// Raised directly rather than through a virtual On method, after the new selection is
			// in place.
			if (SignalSetChanged != null)
				SignalSetChanged(this, EventArgs.Empty);

			OnShowSignalsChanged(EventArgs.Empty);
		}

		protected override void OnExperimentInitialised(EventArgs e)
		{
			// Refreshes the cached data before the base handling runs.
			UpdateCalorimetrics();

			base.OnExperimentInitialised(e);
		}

		#endregion
	}
}
