/*
 * Lets the user pick a data-reduction method (equidistant or adaptive) and point counts, estimates
 * the resulting file size and time step, and previews the reduction against the raw data in a
 * plot. Init opens the sectored file storage and pairs each signal table with a clone used as its
 * preview table. It also gives each function column two readers: one for drawing the raw curve and
 * one for the background reducer. Every settings change goes through CommitReductionMethod, which
 * validates the input, updates the labels and queues a ReducerRunner on a one-thread pool. Runners
 * fill the preview tables off the UI thread and post progress and dimming updates back with
 * BeginInvoke. updateCount, stamped into each table's PreviewCount, marks which previews are
 * stale. Shared state is guarded by reducerSyncRoot for the runner fields and by lock(this) for
 * the queued-job flags.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.IO;
using GaltaVan.Gui;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.Win32;

using DevExpress.XtraEditors;

using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;

using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;

using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.LabAssistant.DataAccess.HistoryAccessors;
using GaltaVan.LabAssistant.DataAccess;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.Experiments
{
	public class HugeReductionPage : System.Windows.Forms.Form, GaltaVan.UI.IDisplayStateListener, IValueProvider
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(HugeReductionPage));

		/// <summary>
		/// Upper bound in bytes on the estimated results file; CommitReductionMethod refuses to
		/// start a reduction whose estimate exceeds it.
		/// </summary>
		private const long MaxFileSize = 100000000;
		/// <summary>
		/// Estimated bytes per result row, multiplied by the fragment count to get the file-size
		/// estimate.
		/// </summary>
		private const long ApproxTableFileLineSize = 40;

		private System.Windows.Forms.Label signalsLabel;
		private GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox signalsList;
		private GaltaVan.UI.Plots.PlotControl plotControl;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton radioUnreduced;
		private System.Windows.Forms.RadioButton radioReduced;
		private System.Windows.Forms.RadioButton radioBoth;
		private GaltaVan.UI.TaggedRadioButton radioEquidistant;
		private GaltaVan.UI.TaggedRadioButton radioAdaptive;
		private System.Windows.Forms.Label labelDeltatime;
		private System.Windows.Forms.Label labelFilesize;
		private System.Windows.Forms.Label labelInfo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Starts true to match the designer's visible list; UpdateSignalsList only touches the
		/// controls when this flag has to flip.
		/// </summary>
		private bool signalsVisible = true;
		GaltaVan.LabAssistant.UI.Plots.TablePlotter plotter;

		/// <summary>
		/// Set only when the sectored file could not be opened by name; isSectorInterfaceSponsored
		/// records that Dispose must unregister it from StaticClientSponsor.
		/// </summary>
		ISectorInterface sectorInterface;
		bool isSectorInterfaceSponsored;

		ExperimentControllerClientCache clientCache;
		DataSet controllerData;

        private double m_timeExperimentStart;
		private IShowSignalsProvider showSignalsProvider;
		/// <summary>
		/// Number of signals at Init time; multiplies the per-signal row count in the file-size
		/// estimate.
		/// </summary>
		int numTables;
		/// <summary>
		/// Largest first-to-last span over every function read; caps the requested point count and
		/// divides into the delta-time label.
		/// </summary>
		double experimentDuration;
		/// <summary>
		/// True while the page is displayed; the provider event subscription and the running
		/// plotter follow this flag.
		/// </summary>
		bool shown;
		/// <summary>
		/// Raised while the list is being set from the provider, so the list's SelectedIndexChanged
		/// does not echo the same selection back.
		/// </summary>
		bool settingSignals;
		/// <summary>
		/// UpdatePlotter returns early until Init has finished, which matters because checking
		/// radioBoth in the constructor already fires curveFilter_CheckedChanged.
		/// </summary>
		bool isInited;

		/// <summary>
		/// One entry per signal table, at the same index as the provider's GetSignalTables result
		/// and the signals list items.
		/// </summary>
		HistoryData[] historyDatas;
		/// <summary>
		/// Guards reducer and isReducerRunning, which the UI thread and the worker both read and
		/// write.
		/// </summary>
		object reducerSyncRoot = new object();
		ReducerRunner reducer;
		/// <summary>
		/// A single worker thread, so at most one runner executes at a time and a new one waits for
		/// the previous RunRun to finish.
		/// </summary>
		SingleThreadPool singleThreadPool = new SingleThreadPool(false);

		Panel toolBarPanel;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editNumDatapoints;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDatapointsPerSection;
		/// <summary>
		/// True from ReducerRunner.Start until its RunRun completes; while set, InitiateReduction
		/// only stores the new runner and the finishing runner starts it.
		/// </summary>
		bool isReducerRunning;
		/// <summary>
		/// Generation number of the settings. Each InitiateReduction bumps it, a runner captures
		/// it, and a completed table stores it as PreviewCount. A table whose PreviewCount differs
		/// from this is stale and drawn dimmed. It starts at 1 while PreviewCount starts at 0, so
		/// every preview begins dimmed.
		/// </summary>
		int updateCount = 1;
		/// <summary>
		/// Written by the worker in ReportProgress and read on the UI thread in UpdateProgress.
		/// </summary>
		double currentProgress;
		private System.Windows.Forms.Label labelPreviewProgress;
		/// <summary>
		/// Coalesces progress posts: while one UpdateProgress is pending, no further one is queued.
		/// </summary>
		bool isReportJobQueued;
		private System.Windows.Forms.Label label38;
		static readonly TimeSpan ProgressReportInterval = TimeSpan.FromSeconds(0.1);
		/// <summary>
		/// Cycled one step per progress update to show activity next to the percentage.
		/// </summary>
		static readonly string[] progressTwirlStrings = new string[] { "|", "/", "--", "\\" };
		int progressTwirlIndex;
		/// <summary>
		/// Coalesces preview posts in the same way as isReportJobQueued.
		/// </summary>
		bool isPreviewUpdateJobQueued;
		private System.Windows.Forms.Label labelDesc;
		System.Windows.Forms.Timer introTimer;
		/// <summary>
		/// Set by the first CommitReductionMethod, so the intro timer does not recompute when a
		/// user edit already has.
		/// </summary>
		bool hasCommittedReductionMethod;
		
		public HugeReductionPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Replaces the designer's string tags "1" and "0" with int values.
			radioAdaptive.Tag = 1;
			radioEquidistant.Tag = 0;

            this.labelPreviewProgress.Text = "";

			// Fires curveFilter_CheckedChanged, which does nothing yet because isInited is still
			// false.
			this.radioBoth.Checked = true;

			this.singleThreadPool.Name = "Preview Reducer";
			// Lowest priority keeps the preview computation from competing with the UI thread.
			this.singleThreadPool.Priority = ThreadPriority.Lowest;
		}

		public HugeReductionPage(ExperimentControllerClientCache clientCache)
			: this()
		{
			Init(clientCache);
		}

		void Init(ExperimentControllerClientCache clientCache, IShowSignalsProvider showSignalsProvider)
		{
			this.controllerData = clientCache.ControllerData;
			this.m_timeExperimentStart = clientCache.Experiment.getExperimentStart();

			// On re-initialisation the old plotter is stopped and emptied before a new one is
			// created over the same plot control.
			if(plotter != null)
			{
				plotter.Stop();
				plotter.removeAllEntries();
			}

			// Blocks scrolling, zooming, editing and hiding in the offline plot, so the preview
			// shows only what UpdatePlotter adds.
			PlotterOptions options = PlotterOptions.PreventOfflinePlottingScroll | PlotterOptions.PreventOfflinePlottingZoom | PlotterOptions.PreventOfflinePlottingEdit | PlotterOptions.PreventOfflinePlottingHide;
			GaltaVan.LabAssistant.UI.Plots.PlotterState state = new GaltaVan.LabAssistant.UI.Plots.PlotterState(
				GaltaVan.UI.Plots.StandardAutoscale.Always,
				GaltaVan.UI.Plots.StandardAutoscale.Present,
				GaltaVan.UI.Plots.StandardPlotMode.Lines);
			this.plotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(
				plotControl,
				toolBarPanel, 
				null,
				options,
				state);
			plotter.ShowSections = true;

			// If the page is already shown, OnShow will not run again, so the subscription moves
			// from the old provider to the new one and the plotter is started here.
			if (shown)
			{
				if(this.showSignalsProvider != null)
					this.showSignalsProvider.ShowSignalsChanged -= showSignalsProvider_ShowSignalsChanged;
				showSignalsProvider.ShowSignalsChanged += showSignalsProvider_ShowSignalsChanged;
				plotter.Start();
			}
			// Assigned only after the unsubscribe above, which needs the previous provider.
			this.showSignalsProvider = showSignalsProvider;
			this.clientCache = clientCache;

			this.isInited = true;

			this.numTables = showSignalsProvider.GetSignalNames().Length;

			// The readers must exist first: UpdateSelectedSignals calls UpdatePlotter, which
			// indexes historyDatas.
			CreateHugeHistoryReaders();
			UpdateSignalsList();
			UpdateSelectedSignals();

			// One-shot 10 ms timer. Its tick comes through the message loop after Init returns and
			// performs the first commit unless an edit has already done so.
			this.introTimer = new System.Windows.Forms.Timer();
			introTimer.Tick += introTimer_Tick;
			introTimer.Interval = 10;
			introTimer.Enabled = true;
		}

		/// <summary>
		/// Uses the cache itself as the signal provider when it implements IShowSignalsProvider;
		/// otherwise it builds one from the experiment's device histories.
		/// </summary>
		void Init(ExperimentControllerClientCache clientCache)
		{
			if(clientCache is IShowSignalsProvider)
			{
				Init(clientCache, (IShowSignalsProvider)clientCache);
				return;
			}

			IShowSignalsProvider showSignalsProvider = new GenericShowSignalsProvider(this, clientCache);
			Init(clientCache, showSignalsProvider);
		}

		void introTimer_Tick(object sender, EventArgs e)
		{
			introTimer.Enabled = false;
			if(!hasCommittedReductionMethod)
			{
				CommitReductionMethod();
			}
		}

		
		/// <summary>
		/// Stops any running preview and shuts the worker thread down as the window closes.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			AbortCurrentReduction();
			singleThreadPool.Dispose();
		}

		/// <summary>
		/// Reads from the controller data set; a path that makes getValue throw DataSetException
		/// yields null.
		/// </summary>
		public Value GetValue(string path)
		{
			try
			{
				return controllerData.getValue(path);
				
			}
			catch(DataSetException)
			{
				return null;
			}
		}

		/// <summary>
		/// Span from the first interval's MinX to the last interval's MaxX over the whole axis. For
		/// intervals [0,10] and [20,35] the result is 35 - 0 = 35. With no intervals it is 0.
		/// </summary>
		double GetDuration(HugeHistoryFunction function)
		{
			var intervals = function.getIntervalsOverSpan(double.NegativeInfinity, double.PositiveInfinity);
			if (intervals.Length == 0)
			{
				return 0;
			}
			double duration = intervals[intervals.Length - 1].MaxX - intervals[0].MinX;
			return duration;
		}

		/// <summary>
		/// Constructs a new TableValue with the same contents as the current but with no functions
		/// </summary>
		TableValue HackClone(TableValue src)
		{
			TableValue ret = new TableValue();
			using (AcquiredLock l = ret.lockNonRecursive(LockType.WRITE))
			{
				// Function columns are skipped; the clone gets only the stored columns, and the
				// reducer later writes its results into it.
				foreach (string path in src.GetKeys(false))
				{
					if (src.isFunctionColumn(path))
						continue;
					TableValue.CopyColumn(src, path, ret, path, false);
				}

				DataSet info = src.getInfo();
				if (info != null)
				{
					Comment si = (Comment)info.Clone();
					ret.setInfo(si);
				}

				// Plot definitions copied with the info whose x or y column was skipped are
				// removed, so the clone lists no plots over absent columns.
				PredefinedValuePlot.PlotInfo[] plots = PredefinedValuePlot.getPlotInfos(ret, false);
				if (plots != null)
				{
					for (int i = 0; i < plots.Length; i++)
					{
						PredefinedValuePlot.PlotInfo plotInfo = plots[i];
						PredefinedValuePlot.LineScatterInfo lineInfo = plotInfo as PredefinedValuePlot.LineScatterInfo;
						if (lineInfo != null)
						{
							if (!ret.hasColumn(lineInfo.xColumn) || !ret.hasColumn(lineInfo.yColumn))
							{
								PredefinedValuePlot.RemovePlot(ret, plotInfo.plotName);
							}
						}
					}
				}
			}
			
			return ret;
		}

		/// <summary>
		/// Returns a new array one element longer and leaves the input untouched; for example
		/// {true} plus false gives {true, false}.
		/// </summary>
		private static bool[] Add(bool[] array, bool val)
		{
			bool[] result = new bool[array.Length + 1];
			Array.Copy(array, 0, result, 0, array.Length);
			result[array.Length] = val;
			return result;
		}

		void CreateHugeHistoryReaders ()
		{
			Experiment experiment = clientCache.Experiment;

			VirtualFolderReader fileSystem = null;
			// Any failure to open the sectored file by name leaves fileSystem null and falls
			// through to the experiment's sector interface.
			try
			{
				string filename = experiment.SectoredFilename;
				fileSystem = SectoredFileSystemManager.GetRoot(filename, false);
			}
			catch (Exception)
			{
			}

			if (fileSystem == null)
			{
				ISectorInterface sectorInterface = experiment.SectorInterface;
				this.sectorInterface = sectorInterface;
				if (sectorInterface == null)
				{
					// With no storage at all there is nothing to read; the empty array makes every
					// later loop over historyDatas do nothing.
					this.historyDatas = new HistoryData[0];
					return;
				}

				// The remote sector interface is registered with StaticClientSponsor; Dispose
				// unregisters it because of the flag set next.
				StaticClientSponsor.Register((MarshalByRefObject)sectorInterface);
				this.isSectorInterfaceSponsored = true;
				
				SectoredFileSystem sectors = new SectoredFileSystem(sectorInterface, false, false);
				fileSystem = new SectoredFolderReaderWriter(sectors, null);
			}

			var signalTables = showSignalsProvider.GetSignalTables();
			HistoryData[] historyDatas = new HistoryData[signalTables.Length];
			// Each source table is cloned under its write lock so the copy is taken as one
			// consistent state; the source stays the experiment table and the clone becomes the
			// preview table.
			for (int i = 0; i < signalTables.Length; i++)
			{
				TableValue source = signalTables[i];
				TableValue clone;
				using (source.Lock(LockType.WRITE))
				{
					clone = HackClone(source);
				}
				historyDatas[i] = new HistoryData(source, clone);
			}
			this.historyDatas = historyDatas;

			Experiment.DeviceInterfaceEntry[] all = clientCache.GetDeviceInterfaceEntries();
			string[] functions = fileSystem.EnumerateSubFolders();

			for (int j = 0; j < all.Length; j++)
			{
				Experiment.DeviceInterfaceEntry entry = all[j];
				IDeviceInterfaceDataAccessor dataAccessor = entry.Accessor;
				foreach (string historyName in dataAccessor.EnumerateHistories())
				{
					ExtractedHistory history = dataAccessor.GetExtractedHistory(historyName);
					Value historyValue = history.HistoryValue;
					int newFileIndex = -1;
					// Histories are matched to signal tables by reference, so a history whose
					// value is not one of the provider's tables is ignored.
					for (int i = 0; i < signalTables.Length; i++)
					{
						if (historyValue == signalTables[i])
						{
							newFileIndex = i;
							break;
						}
					}
					if (newFileIndex < 0)
						continue;

					string historyPath = dataAccessor.GetPathOfHistory(historyName);

					// Drops the "dataSeries." prefix to get the folder prefix of this table's
					// functions. For a history path "dataSeries.a.b" and a folder "a.b.y", the
					// function belongs to this table with column name "y".
					string tablePath = historyPath.Substring("dataSeries.".Length);
					HistoryData histories = historyDatas[newFileIndex];
					// Only the first matching history's path is kept for a table.
					if (histories.path == null)
						histories.path = historyPath;
					TableValue table = (TableValue)historyValue;

					string tablePathPrefix = tablePath + ".";
					for (int k = 0; k < functions.Length; k++)
					{
						string functionPath = functions[k];
						if (functionPath.StartsWith(tablePathPrefix))
						{
							try
							{
								// The same function is read twice so the plot and the background
								// reducer each get their own reader; the first is passed as the UI
								// function, the second as the reduction function.
								HugeHistoryFunction function = HugeHistoryAppender.ReadFunction(fileSystem, functionPath);
								double duration = GetDuration(function);
								if (duration > this.experimentDuration)
									this.experimentDuration= duration;

								HugeHistoryFunction cloneFunction = HugeHistoryAppender.ReadFunction(fileSystem, functionPath);
								string columnName = functionPath.Substring(tablePathPrefix.Length);
								HugeHistoryData hh = new HugeHistoryData(columnName, function, cloneFunction);
								histories.hugeHistories = ArrayUtilities.Add(histories.hugeHistories, hh);
								bool exportIntegrals = true;
								// preserveIntegrals grows in step with hugeHistories, so index k
								// of each array describes the same column; here it is always true.
								histories.preserveIntegrals = Add(histories.preserveIntegrals, exportIntegrals);
							}
							catch (IOException ex)
							{
								if (table.getHeight() <= 1)
								{
									dbgLogger.Error (String.Format("Failed to read function {0}. The table had no data, though, so we'll let it slide (Missing timeOrigin?)", functionPath), ex);
									continue;
								}
								else
									throw;
							}
						}
					}
				}
			}

			// Closes the folder reader once every function has been read.
			fileSystem.Dispose();
		}

		protected override void Dispose (bool disposing)
		{
			if(disposing)
			{
				// The runner is stopped before the function readers it uses are disposed.
				AbortCurrentReduction();
				singleThreadPool.Dispose();

				// Both readers of every column are disposed.
				for(int i = 0 ; i < historyDatas.Length ; i++)
				{
					HistoryData histories = historyDatas[i];
					for(int j = 0 ; j < histories.hugeHistories.Length ; j++)
					{
						HugeHistoryData hData = histories.hugeHistories[j];
						hData.ReductionFunction.Dispose();
						hData.UIFunction.Dispose();
					}
				}

				// Unregisters the sponsor only if this page registered it, then disposes the
				// interface.
				if(sectorInterface != null)
				{
					if(isSectorInterfaceSponsored)
						StaticClientSponsor.Unregister((MarshalByRefObject)sectorInterface);
				}
				if(sectorInterface != null)
					sectorInterface.Dispose();


				// Lets the manager close the sectored file opened by name once it is no longer
				// used.
				Experiment e = clientCache.Experiment;
				string filename = e.SectoredFilename;
				if(filename != null)
					SectoredFileSystemManager.CloseIfUnused(filename);


				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Public way to cancel a running preview reduction without closing the page.
		/// </summary>
		public void Stop()
		{
			AbortCurrentReduction();
		}

		#region FormDesigner
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.signalsLabel = new System.Windows.Forms.Label();
			this.signalsList = new GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox();
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.radioUnreduced = new System.Windows.Forms.RadioButton();
			this.radioReduced = new System.Windows.Forms.RadioButton();
			this.radioBoth = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.editDatapointsPerSection = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editNumDatapoints = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.radioAdaptive = new GaltaVan.UI.TaggedRadioButton();
			this.radioEquidistant = new GaltaVan.UI.TaggedRadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.labelInfo = new System.Windows.Forms.Label();
			this.labelFilesize = new System.Windows.Forms.Label();
			this.labelDeltatime = new System.Windows.Forms.Label();
			this.toolBarPanel = new System.Windows.Forms.Panel();
			this.labelPreviewProgress = new System.Windows.Forms.Label();
			this.label38 = new System.Windows.Forms.Label();
			this.labelDesc = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// signalsLabel
			// 
			this.signalsLabel.Location = new System.Drawing.Point(10, 196);
			this.signalsLabel.Name = "signalsLabel";
			this.signalsLabel.Size = new System.Drawing.Size(110, 13);
			this.signalsLabel.TabIndex = 64;
			this.signalsLabel.Text = "Show signal(s) from:";
			// 
			// signalsList
			// 
			this.signalsList.BackColor = System.Drawing.SystemColors.Window;
			this.signalsList.BorderStyle = GaltaVan.UI.ControlBorderStyle.Fixed3D;
			this.signalsList.Location = new System.Drawing.Point(124, 194);
			this.signalsList.MergeNumericStrings = true;
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(234, 21);
			this.signalsList.TabIndex = 63;
			this.signalsList.Text = "dropDownCheckedListBox1";
			this.signalsList.SelectedIndexChanged += new System.EventHandler(this.signalsList_SelectedIndexChanged);
			// 
			// plotControl
			// 
			this.plotControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.plotControl.AutoScaleX = false;
			this.plotControl.AutoScaleY = false;
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl.HasHorizontalScroller = true;
			this.plotControl.Location = new System.Drawing.Point(10, 248);
			this.plotControl.MajorGridLineColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(255)));
			this.plotControl.MajorTickColor = System.Drawing.Color.White;
			this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MinorTickColor = System.Drawing.Color.White;
			this.plotControl.Name = "plotControl";
			this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Lines;
			this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Size = new System.Drawing.Size(854, 275);
			this.plotControl.TabIndex = 64;
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// radioUnreduced
			// 
			this.radioUnreduced.Location = new System.Drawing.Point(424, 224);
			this.radioUnreduced.Name = "radioUnreduced";
			this.radioUnreduced.Size = new System.Drawing.Size(84, 16);
			this.radioUnreduced.TabIndex = 65;
			this.radioUnreduced.Text = "Raw source";
			this.radioUnreduced.CheckedChanged += new System.EventHandler(this.curveFilter_CheckedChanged);
			// 
			// radioReduced
			// 
			this.radioReduced.Location = new System.Drawing.Point(520, 224);
			this.radioReduced.Name = "radioReduced";
			this.radioReduced.Size = new System.Drawing.Size(108, 16);
			this.radioReduced.TabIndex = 66;
			this.radioReduced.Text = "Reduced results";
			this.radioReduced.CheckedChanged += new System.EventHandler(this.curveFilter_CheckedChanged);
			// 
			// radioBoth
			// 
			this.radioBoth.Location = new System.Drawing.Point(640, 224);
			this.radioBoth.Name = "radioBoth";
			this.radioBoth.Size = new System.Drawing.Size(48, 16);
			this.radioBoth.TabIndex = 67;
			this.radioBoth.Text = "Both";
			this.radioBoth.CheckedChanged += new System.EventHandler(this.curveFilter_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.editDatapointsPerSection);
			this.groupBox1.Controls.Add(this.editNumDatapoints);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.radioAdaptive);
			this.groupBox1.Controls.Add(this.radioEquidistant);
			this.groupBox1.DataSetKey = "settings.hugeReduction.reductionMethod";
			this.groupBox1.Location = new System.Drawing.Point(10, 40);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.ReadOnlyDefault = false;
			this.groupBox1.Size = new System.Drawing.Size(320, 116);
			this.groupBox1.TabIndex = 68;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Reduction method";
			this.groupBox1.Undefined = false;
			this.groupBox1.Value = 0;
			this.groupBox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Write;
			// 
			// editDatapointsPerSection
			// 
			this.editDatapointsPerSection.BackColor = System.Drawing.Color.Transparent;
			this.editDatapointsPerSection.DataSetKey = "settings.hugeReduction.numDatapointsPerSection";
			this.editDatapointsPerSection.EditColor = System.Drawing.SystemColors.Window;
			this.editDatapointsPerSection.Location = new System.Drawing.Point(234, 84);
			this.editDatapointsPerSection.Name = "editDatapointsPerSection";
			this.editDatapointsPerSection.ParsePrefix = false;
			this.editDatapointsPerSection.ReadOnlyDefault = false;
			this.editDatapointsPerSection.Size = new System.Drawing.Size(68, 20);
			this.editDatapointsPerSection.Subscribe = true;
			this.editDatapointsPerSection.TabIndex = 8;
			this.editDatapointsPerSection.TabStop = false;
			this.editDatapointsPerSection.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Write;
			this.editDatapointsPerSection.TextChanged += new System.EventHandler(this.editDatapointsPerSection_TextChanged);
			// 
			// editNumDatapoints
			// 
			this.editNumDatapoints.BackColor = System.Drawing.Color.Transparent;
			this.editNumDatapoints.DataSetKey = "settings.hugeReduction.numDatapoints";
			this.editNumDatapoints.EditColor = System.Drawing.SystemColors.Window;
			this.editNumDatapoints.Location = new System.Drawing.Point(234, 60);
			this.editNumDatapoints.Name = "editNumDatapoints";
			this.editNumDatapoints.ParsePrefix = false;
			this.editNumDatapoints.ReadOnlyDefault = false;
			this.editNumDatapoints.Size = new System.Drawing.Size(68, 20);
			this.editNumDatapoints.Subscribe = true;
			this.editNumDatapoints.TabIndex = 7;
			this.editNumDatapoints.TabStop = false;
			this.editNumDatapoints.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Write;
			this.editNumDatapoints.TextChanged += new System.EventHandler(this.editNumDatapoints_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(220, 16);
			this.label3.TabIndex = 5;
			this.label3.Text = "Minimum number of points in one section:";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 64);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 16);
			this.label1.TabIndex = 2;
			this.label1.Text = "Total number of datapoints:";
			// 
			// radioAdaptive
			// 
			this.radioAdaptive.AutoCheck = false;
			this.radioAdaptive.Checked = true;
			this.radioAdaptive.Location = new System.Drawing.Point(12, 40);
			this.radioAdaptive.Name = "radioAdaptive";
			this.radioAdaptive.Readonly = false;
			this.radioAdaptive.Size = new System.Drawing.Size(68, 16);
			this.radioAdaptive.TabIndex = 1;
			this.radioAdaptive.Tag = "1";
			this.radioAdaptive.Text = "Adaptive";
			// 
			// radioEquidistant
			// 
			this.radioEquidistant.AutoCheck = false;
			this.radioEquidistant.Checked = true;
			this.radioEquidistant.Location = new System.Drawing.Point(12, 20);
			this.radioEquidistant.Name = "radioEquidistant";
			this.radioEquidistant.Readonly = false;
			this.radioEquidistant.Size = new System.Drawing.Size(78, 16);
			this.radioEquidistant.TabIndex = 0;
			this.radioEquidistant.TabStop = true;
			this.radioEquidistant.Tag = "0";
			this.radioEquidistant.Text = "Equidistant";
			this.radioEquidistant.CheckedChanged += new System.EventHandler(this.ReductionMethodChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 20);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(150, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "Approximate delta-time:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 38);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(164, 16);
			this.label4.TabIndex = 7;
			this.label4.Text = "Approximate size of results-file:";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.labelInfo);
			this.groupBox2.Controls.Add(this.labelFilesize);
			this.groupBox2.Controls.Add(this.labelDeltatime);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Location = new System.Drawing.Point(340, 40);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(304, 116);
			this.groupBox2.TabIndex = 69;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Results";
			// 
			// labelInfo
			// 
			this.labelInfo.Location = new System.Drawing.Point(10, 58);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(282, 48);
			this.labelInfo.TabIndex = 10;
			this.labelInfo.Text = "label5";
			// 
			// labelFilesize
			// 
			this.labelFilesize.Location = new System.Drawing.Point(216, 38);
			this.labelFilesize.Name = "labelFilesize";
			this.labelFilesize.Size = new System.Drawing.Size(70, 16);
			this.labelFilesize.TabIndex = 9;
			this.labelFilesize.Text = "label6";
			this.labelFilesize.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// labelDeltatime
			// 
			this.labelDeltatime.Location = new System.Drawing.Point(216, 20);
			this.labelDeltatime.Name = "labelDeltatime";
			this.labelDeltatime.Size = new System.Drawing.Size(70, 16);
			this.labelDeltatime.TabIndex = 8;
			this.labelDeltatime.Text = "label5";
			this.labelDeltatime.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// toolBarPanel
			// 
			this.toolBarPanel.Location = new System.Drawing.Point(10, 218);
			this.toolBarPanel.Name = "toolBarPanel";
			this.toolBarPanel.Size = new System.Drawing.Size(358, 26);
			this.toolBarPanel.TabIndex = 70;
			// 
			// labelPreviewProgress
			// 
			this.labelPreviewProgress.Location = new System.Drawing.Point(424, 198);
			this.labelPreviewProgress.Name = "labelPreviewProgress";
			this.labelPreviewProgress.Size = new System.Drawing.Size(216, 16);
			this.labelPreviewProgress.TabIndex = 71;
			this.labelPreviewProgress.Text = "Calculating preview: 100%";
			// 
			// label38
			// 
			this.label38.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.label38.Location = new System.Drawing.Point(10, 10);
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size(458, 22);
			this.label38.TabIndex = 72;
			this.label38.Text = "Decide on experiment data reduction";
			// 
			// labelDesc
			// 
			this.labelDesc.Location = new System.Drawing.Point(12, 159);
			this.labelDesc.Name = "labelDesc";
			this.labelDesc.Size = new System.Drawing.Size(632, 32);
			this.labelDesc.TabIndex = 73;
			this.labelDesc.Text = "Note: raw source data is shown in yellow and reduced results are shown in green, gray, and red.\nOnly the reduced results are saved in the final results file.";
			// 
			// HugeReductionPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(872, 531);
			this.Controls.Add(this.labelDesc);
			this.Controls.Add(this.label38);
			this.Controls.Add(this.labelPreviewProgress);
			this.Controls.Add(this.toolBarPanel);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.radioBoth);
			this.Controls.Add(this.radioReduced);
			this.Controls.Add(this.radioUnreduced);
			this.Controls.Add(this.signalsLabel);
			this.Controls.Add(this.plotControl);
			this.Controls.Add(this.signalsList);
			this.Name = "HugeReductionPage";
			this.Text = "HugeReductionForm";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#endregion

		#region Private methods

		/// <summary>
		/// Sets the current runner's abort flag and drops it, so when the worker finishes, RunRun
		/// finds no successor to start.
		/// </summary>
		void AbortCurrentReduction()
		{
			lock(reducerSyncRoot)
			{
				if(reducer != null)
					reducer.Stop();
				reducer = null;
			}
		}

		/// <summary>
		/// Selected signals come first in list order, followed by the rest in index order. For
		/// example, 4 histories with index 2 selected give [2, 0, 1, 3]. When the list is hidden
		/// (one table) nothing is selected and the order is [0].
		/// </summary>
		int[] GetReduceOrder()
		{
			int count = historyDatas.Length;
			bool[] isSet = new bool[count];
			int[] reduceOrder = new int[count];

			int reduceOrderIndex = 0;
			for(int i = 0 ; i < signalsList.SelectedIndices.Count ; i++)
			{
				int index = signalsList.SelectedIndices[i];
				reduceOrder[reduceOrderIndex++] = index;
				isSet[index] = true;
			}
			for(int i = 0 ; i < count ; i++)
			{
				if(!isSet[i])
					reduceOrder[reduceOrderIndex++] = i;
			}

			return reduceOrder;
		}

		void InitiateReduction(bool useAdaptive, int numDatapoints, int numDatapointsPerSection)
		{
			lock(reducerSyncRoot)
			{
				// The generation is bumped before the runner is built, so the runner captures the
				// new value.
				updateCount++;
				int[] reduceOrder = GetReduceOrder();
				if(useAdaptive)
					reducer = new AdaptiveRunner(this, reduceOrder, numDatapoints, numDatapointsPerSection);
				else
					reducer = new EquidistantRunner(this, reduceOrder, numDatapoints, numDatapointsPerSection);
				// If a previous runner is still on the worker, this one waits; that runner's
				// RunRun starts it when it finishes.
				if(!isReducerRunning)
					reducer.Start();
				// Re-dims every preview, because all previews are now older than the new
				// generation.
				UpdatePreviews(null, EventArgs.Empty);
			}
		}

		void CommitReductionMethod()
		{
			// Set first so a later intro-timer tick does not repeat this work.
			this.hasCommittedReductionMethod = true;
			// The old run is aborted even if the new settings fail validation below.
			AbortCurrentReduction();
			try
			{
				bool useAdaptive = radioAdaptive.Checked;
				int numDatapoints = (int)editNumDatapoints.Value;
				int numDatapointsPerSection = (int)editDatapointsPerSection.Value;

				string warning = "";
				int maxNumDatapoints = (int)this.experimentDuration;
				int realNumDatapoints = numDatapoints;
				if(numDatapoints > maxNumDatapoints)
				{
					warning = "Note: The number of reduced datapoints is limited to the number of source datapoints (" + maxNumDatapoints + ").";
					realNumDatapoints = maxNumDatapoints;
				}

				// NotifyUserException carries the text the catch block shows in labelInfo.
				if(numDatapointsPerSection < 0 || realNumDatapoints <= 1)
				{
					throw new NotifyUserException("Number of data must be positive");
				}

				// File-size estimate = max(points, points per section) × tables × 40 bytes. For
				// example, 2000 points, 500 per section and 3 tables give 2000 × 3 × 40 = 240000
				// bytes, shown as 234Kb.
				int numSecondFragments = Math.Max(realNumDatapoints, numDatapointsPerSection);
				long numFragmentsTotal = numSecondFragments* ((long)numTables);
				long totalFileSize = numFragmentsTotal * ApproxTableFileLineSize;
				long kb = totalFileSize/1024;
				labelFilesize.Text = kb + "Kb";

				// Uses the requested count, not the capped one; for example, a duration of 3600
				// with 1000 points gives ceil(3.6) = 4 seconds.
				int deltatime = (int)Math.Ceiling (experimentDuration/numDatapoints);
				string deltatimeStr = NumberConvert.DoubleToString (deltatime, "##h ##m ##s");
				labelDeltatime.Text = deltatimeStr;

				// Above 100000000 bytes no reduction is started, and the previous one is already
				// aborted.
				if(totalFileSize > MaxFileSize)
				{
					labelInfo.Text = "Error: Filesize exceeds limit - please enter a lower number of datapoints";
					return;
				}
				else if(numSecondFragments > 6000)
				{
					warning = "Warning: Entering a value greater than " + 6000 + " may cause reduced performance"; 
				}

				InitiateReduction(useAdaptive, numDatapoints, numDatapointsPerSection);

				labelInfo.Text = warning;

			}
			catch(Exception ex)
			{
				labelDeltatime.Text = "";
				labelFilesize.Text = "";
				if(ex is NotifyUserException)
				{
					labelInfo.Text = ((NotifyUserException)ex).Text;
				}
			}
		}

		/// <summary>
		/// Rebuilds every plot entry between suspend and resume, following the shown signals and
		/// the Raw/Reduced/Both radio buttons.
		/// </summary>
		private void UpdatePlotter()
		{
			if(!isInited)
				return;

			plotter.suspend();
			plotter.removeAllEntries();

			int[] shownSignals = showSignalsProvider.GetShowSignals();

			TableValue[] tables = showSignalsProvider.GetSignalTables();
			var signalNames = showSignalsProvider.GetSignalNames();

			// Clearing every preview entry also resets its dim state, so hidden signals keep no
			// stale entry.
			for (int i = 0; i < historyDatas.Length; i++)
				historyDatas[i].PreviewPlotEntry = null;

			for(int n = 0 ; n < shownSignals.Length ; n++)
			{
				int histDataIndex = shownSignals[n];

				TableValue sourceValue = tables[histDataIndex];

				TablePlotter.TablePlotEntry entry;
				if(TableSectionsValue.tableHasSections(sourceValue))
				{
					entry = TablePlotter.ExtractSectionizedDefaultTablePlot(sourceValue, signalNames[histDataIndex]);
				}
				else
				{
					entry = TablePlotter.ExtractDefaultTablePlot(sourceValue, signalNames[histDataIndex]);
				}
				QuantifiedUnit xUnit = entry.XUnit;
				QuantifiedUnit yUnit = entry.YUnit;
				// The y column of the default plot chooses which function is drawn raw in yellow.
				string columnKey = entry.YColumn;

				HistoryData histories = historyDatas[histDataIndex];
				for(int i = 0 ; i < histories.hugeHistories.Length ; i++)
				{
					HugeHistoryData hData = histories.hugeHistories[i];
					if(string.Equals(hData.ColumnKey, columnKey))
					{
						if(radioUnreduced.Checked || radioBoth.Checked)
						{
							string title = signalNames[histDataIndex];
							var unreducedEntry = new TablePlotter.FunctionPlotEntry(title, hData.UIFunction,
								xUnit, yUnit, Color.Yellow);

							plotter.AddEntry(unreducedEntry);
						}
					}
				}

				if(radioReduced.Checked || radioBoth.Checked)
				{
					// The reduced preview is always extracted as a sectioned plot, which
					// FetchDefaultColors relies on when it casts the entry.
					var reducedTable = histories.PreviewTable;
					var reducedEntry = TablePlotter.ExtractSectionizedDefaultTablePlot(reducedTable, signalNames[histDataIndex]);
					histories.PreviewPlotEntry = reducedEntry;
					histories.Dim = !(histories.PreviewCount == updateCount);

					plotter.AddEntry(reducedEntry);
				}
			}
		 
			this.plotter.resume();
			// Re-applies dimming to the new entries against the current generation.
			UpdatePreviews(null, EventArgs.Empty);
		}

		private void UpdateSelectedSignals()
		{
			// Suppresses signalsList_SelectedIndexChanged while the selection is copied from the
			// provider.
			settingSignals = true;
			signalsList.BeginUpdate();
			// The list is synced only when it is visible, that is, with more than one table.
			if(showSignalsProvider.GetSignalTables().Length > 1)
			{
				int[] shownSignals = showSignalsProvider.GetShowSignals();

				for(int i = 0 ; i < signalsList.Items.Count ; i++)
				{
					signalsList.SetSelected(i, false);
				}
				for(int i = 0 ; i < shownSignals.Length ; i++)
				{
					signalsList.SetSelected(shownSignals[i], true);
				}
			}

			UpdatePlotter();
			signalsList.EndUpdate();
			settingSignals = false;
		}

		/// <summary>
		/// Shows the signal picker only when there is more than one table, and reloads its items
		/// from the provider's names.
		/// </summary>
		private void UpdateSignalsList()
		{
			if(showSignalsProvider == null)
				return;

			int tableCount = showSignalsProvider.GetSignalTables().Length;
			if(tableCount > 1)
			{
				signalsList.Items.Clear();
				string[] signalNames = showSignalsProvider.GetSignalNames();
				signalsList.Items.AddRange(signalNames);
				if(!signalsVisible)
				{
					signalsVisible = true;
					signalsList.Visible = true;
					signalsLabel.Visible = true;
				}
			}
			else
			{
				if(signalsVisible)
				{
					signalsVisible = false;
					signalsList.Visible = false;
					signalsLabel.Visible = false;
				}
			}
		}

		#endregion

		#region Event handlers

		private void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e)
		{
			UpdateSelectedSignals();
		}

		#endregion

		#region IDisplayStateListener Members

		/// <summary>
		/// Subscribes to selection changes and starts the plotter only on the hidden-to-shown
		/// transition; OnHide reverses both.
		/// </summary>
		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			if(!shown)
			{
				shown = true;
				if (showSignalsProvider != null)
				{
					showSignalsProvider.ShowSignalsChanged += showSignalsProvider_ShowSignalsChanged;
				}
				if (plotter != null)
				{
					plotter.Start();
				}
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			if(shown)
			{
				if(plotter != null)
					plotter.Stop();
				if (showSignalsProvider != null)
				{
					showSignalsProvider.ShowSignalsChanged -= showSignalsProvider_ShowSignalsChanged;
				}
				shown = false;
			}
		}

		#endregion

		#region Form event handlers

		/// <summary>
		/// Edits are ignored until the window handle exists; the intro timer performs the first
		/// commit.
		/// </summary>
		private void editNumDatapoints_TextChanged(object sender, System.EventArgs e)
		{
			if (!this.IsHandleCreated)
				return;
			CommitReductionMethod();
		}

		private void editDatapointsPerSection_TextChanged(object sender, System.EventArgs e)
		{
			if (!this.IsHandleCreated)
				return;
			CommitReductionMethod();
		}

		private void ReductionMethodChanged(object sender, System.EventArgs e)
		{
			if (!this.IsHandleCreated)
				return;
			CommitReductionMethod();
		}

		/// <summary>
		/// Only the display changes here; no new reduction is started.
		/// </summary>
		private void curveFilter_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdatePlotter();
		}

		#endregion

		#region Stuff

		/// <summary>
		/// Advances before reading, so the first call returns "/" and the four strings then repeat
		/// in order.
		/// </summary>
		string GetProgressTwirlString()
		{
			this.progressTwirlIndex++;
			if(this.progressTwirlIndex >= progressTwirlStrings.Length)
				this.progressTwirlIndex = 0;
			return progressTwirlStrings[this.progressTwirlIndex];
		}

		/// <summary>
		/// Runs on the UI thread through BeginInvoke. Progress of exactly 1 clears the label;
		/// otherwise the percentage is truncated, so 0.456 shows "45%". Clearing isReportJobQueued
		/// lets the worker post again.
		/// </summary>
		void UpdateProgress(object source, EventArgs e)
		{
			string newText;
			lock(this)
			{
				if(this.currentProgress == 1)
				{
					newText = "";
				}
				else
				{
					string twirl = this.GetProgressTwirlString();
					newText = "Calculating preview: " + ((int)(this.currentProgress*100)) + "%  " + twirl;
				}
				this.labelPreviewProgress.Text = newText;
				this.isReportJobQueued = false;
			}
		}

		/// <summary>
		/// Runs on the UI thread and dims each preview whose PreviewCount differs from the current
		/// generation.
		/// </summary>
		void UpdatePreviews(object sender, EventArgs e)
		{
			lock(this)
			{
				this.isPreviewUpdateJobQueued = false;
				for(int i = 0 ; i < historyDatas.Length ; i++)
				{
					var history = historyDatas [i];
					bool newDim = !(history.PreviewCount==updateCount);
					history.Dim = newDim;
				}
			}
		}

		private void signalsList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(settingSignals)
				return;
			GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox list = (GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox)sender;
			int[] indices = new int[list.SelectedIndices.Count];

			for(int i = 0 ; i < list.SelectedIndices.Count ; i++)
			{
				indices[i] = list.SelectedIndices[i];
			}

			// The provider raises ShowSignalsChanged, which reaches UpdateSelectedSignals while
			// the page is shown.
			showSignalsProvider.SetShowSignals(indices);
		}

		#endregion

		#region ReducerRunner

		/// <summary>
		/// Background job shared by both reduction methods. It acts as the progress listener and
		/// abort querier handed to HugeReducer, captures the owner's generation when built, and
		/// posts UI updates back to the owner.
		/// </summary>
		abstract class ReducerRunner : ProgressListener, IAbortQuerier
		{
			protected HugeReductionPage owner;
			int[] reduceOrder;
			bool shouldAbort;
			int reportSkipCounter;
			DateTime timeLastReport;
			bool hasTimeLastReport;
			object[] invokeArgs;
			int updateCount;

			internal ReducerRunner(HugeReductionPage owner, int[] reduceOrder)
			{
				this.owner = owner;
				this.reduceOrder = reduceOrder;
				// One argument array is reused for every BeginInvoke from this runner.
				this.invokeArgs = new object[] {this, EventArgs.Empty};
				this.updateCount  = owner.updateCount;
			}

			/// <summary>
			/// Called under reducerSyncRoot by InitiateReduction and by a finishing RunRun.
			/// </summary>
			internal void Start()
			{
				owner.singleThreadPool.QueueWorkItem(RunRun);
				owner.isReducerRunning = true;
			}

			/// <summary>
			/// Only raises the flag; the reducer polls ShouldAbort and returns false from its
			/// Perform call.
			/// </summary>
			internal void Stop()
			{
				lock(owner.reducerSyncRoot)
				{
					this.shouldAbort = true;
				}
			}

			protected int UpdateCount
			{
				get
				{
					return updateCount;
				}
			}

			protected int[] ReduceOrder
			{
				get
				{
					return reduceOrder;
				}
			}

			protected abstract void Run();

			/// <summary>
			/// Exceptions go to Unexpected.exception so the worker survives. A final 100% report is
			/// posted, then under the lock this runner either clears itself as the current reducer
			/// or starts the replacement queued while it ran.
			/// </summary>
			void RunRun(object state)
			{
				try
				{
					this.Run();
				}
				catch(Exception e)
				{
					Unexpected.exception(e);
				}
				this.ReportProgress(1.0);
				this.QueueReportJob();

				lock(owner.reducerSyncRoot)
				{
					owner.isReducerRunning = false;
					if(object.ReferenceEquals(owner.reducer, this))
					{
						owner.reducer = null;
					}
					else if (owner.reducer != null)
					{
						owner.reducer.Start();
					}
				}
			}

			/// <summary>
			/// Posts UpdateProgress at most once at a time and not after abort; a failing
			/// BeginInvoke, such as one made when the form has no handle, is ignored.
			/// </summary>
			void QueueReportJob()
			{
				lock(owner)
				{
					if(this.shouldAbort)
						return;
					if(owner.isReportJobQueued)
						return;
					owner.isReportJobQueued = true;
					try
					{
						owner.BeginInvoke(new EventHandler(owner.UpdateProgress), this.invokeArgs);
					}
					catch (Exception)
					{
					}
				}
			}

			/// <summary>
			/// The fraction is always stored but rarely posted: nothing is sent while a post is
			/// pending, the 10 calls after a post are skipped, and after that a call is sent only
			/// if 0.1 s have passed since the last post.
			/// </summary>
			public override void ReportProgress(double fractionComplete)
			{
				owner.currentProgress = fractionComplete;
				if(owner.isReportJobQueued)
					return;
				if(reportSkipCounter > 0)
				{
					reportSkipCounter--;
					return;
				}
				DateTime now = DateTime.Now;
				if(this.hasTimeLastReport && (now - this.timeLastReport) < HugeReductionPage.ProgressReportInterval)
					return;
				this.timeLastReport= now;
				this.hasTimeLastReport = true;
				this.QueueReportJob();
				this.reportSkipCounter = 10;
			}

			public bool ShouldAbort
			{
				get
				{
					return shouldAbort;
				}
			}

			/// <summary>
			/// True only while this runner is not aborted and is still the owner's current reducer.
			/// </summary>
			protected bool ShouldReport
			{
				get
				{
					if(shouldAbort)
						return false;
					return object.ReferenceEquals(owner.reducer, this);
				}
			}

			/// <summary>
			/// Posts UpdatePreviews at most once at a time and not after abort, so several tables
			/// finishing quickly share one UI update.
			/// </summary>
			protected void QueuePreviewUpdate(int index)
			{
				lock(owner)
				{
					if(shouldAbort)
					{
						return;
					}

					if(owner.isPreviewUpdateJobQueued)
						return;
					owner.isPreviewUpdateJobQueued = true;
					try
					{
						owner.BeginInvoke(new EventHandler(owner.UpdatePreviews), this.invokeArgs);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Runs the adaptive reduction per table, passing each table's preserve-integrals flags.
		/// </summary>
		class AdaptiveRunner : ReducerRunner
		{
			int numDatapoints;
			int numDatapointsPerSection;

			internal AdaptiveRunner(HugeReductionPage owner, int[] reduceOrder, int numDatapoints, int numDatapointsPerSection)
				: base(owner, reduceOrder)
			{
				this.numDatapoints = numDatapoints;
				this.numDatapointsPerSection= numDatapointsPerSection;
			}

			protected override void Run()
			{
				int[] reduceOrder = this.ReduceOrder;
				int count = reduceOrder.Length;
				for(int n = 0 ; n < count ; n++)
				{
					int i = reduceOrder[n];
					HistoryData hData = owner.historyDatas[i];
					TableValue table = hData.PreviewTable;
					HugeHistoryData[] array = hData.hugeHistories;

					// gather functions
					HugeHistoryFunction[] functions = new HugeHistoryFunction[array.Length];
					string[] functionColumnNames = new string[array.Length];
					for(int a = 0 ; a < array.Length ; a++)
					{
						functions[a] = array[a].ReductionFunction;
						functionColumnNames[a] = array[a].ColumnKey;
					}

					// Tables whose preview clone lacks any function column are skipped and keep
					// their old PreviewCount.
					if(HugeReducer.VerifyColumnsIncluded(table, functionColumnNames))
					{
						// Each table gets an equal slice of the overall progress; with 4 tables,
						// table n = 1 reports within 0.25 to 0.5.
						IProgressListener progress = base.CreateSubJob(n/(double)count, (n+1)/(double)count);
						bool isNotAborted = HugeReducer.PerformAdaptiveReduce(table, functions, functionColumnNames, numDatapoints, numDatapointsPerSection, this.owner.m_timeExperimentStart, hData.PreserveIntegrals, this, progress);
						// On abort the remaining tables are left unreduced at their older
						// generation.
						if(!isNotAborted)
							return;
						// Stamping the captured generation marks this preview as current, so
						// UpdatePreviews stops dimming it.
						hData.PreviewCount = this.UpdateCount;
						this.QueuePreviewUpdate(n);
					}
				}
			}
		}

		/// <summary>
		/// Same per-table loop as AdaptiveRunner, but it calls the equidistant reduction, which
		/// takes no preserve-integrals flags.
		/// </summary>
		class EquidistantRunner : ReducerRunner
		{
			int numDatapoints;
			int numDatapointsPerSection;

			internal EquidistantRunner(HugeReductionPage owner, int[] reduceOrder, int numDatapoints, int numDatapointsPerSection)
				: base(owner, reduceOrder)
			{
				this.numDatapoints = numDatapoints;
				this.numDatapointsPerSection= numDatapointsPerSection;
			}

			protected override void Run()
			{
				int[] reduceOrder = this.ReduceOrder;
				int count = reduceOrder.Length;
				for(int n = 0 ; n < count ; n++)
				{
					int i = reduceOrder[n];
					var hData = owner.historyDatas[i];
					TableValue table = hData.PreviewTable;
					var array = hData.hugeHistories;

					// gather functions
					HugeHistoryFunction[] functions = new HugeHistoryFunction[array.Length];
					string[] functionColumnNames = new string[array.Length];
					for(int a = 0 ; a < array.Length ; a++)
					{
						functions[a] = array[a].ReductionFunction;
						functionColumnNames[a] = array[a].ColumnKey;
					}

					if(HugeReducer.VerifyColumnsIncluded(table, functionColumnNames))
					{
						IProgressListener progress = base.CreateSubJob(n/(double)count, (n+1)/(double)count);
						bool isNotAborted = HugeReducer.PerformEquidistantReduce(table, functions, functionColumnNames, numDatapoints, numDatapointsPerSection, owner.m_timeExperimentStart, this, progress);
						if(!isNotAborted)
							return;
						hData.PreviewCount = this.UpdateCount;
						this.QueuePreviewUpdate(n);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Per signal state: the experiment table, its preview clone filled by the reducer, the
		/// function readers with their preserve-integrals flags, the current preview plot entry,
		/// the generation that produced the preview, and the undimmed colours needed to restore it.
		/// </summary>
		class HistoryData
		{
			TableValue experimentTable;
			TableValue previewTable;
			internal string path;
			internal HugeHistoryData[] hugeHistories = new HugeHistoryData[0];
			internal bool[] preserveIntegrals = new bool[0];
			TablePlotter.TablePlotEntry previewPlotEntry;
			int previewCount;

			bool isDim;
			bool hasDefaultColors;
			Color mainColor;
			Color baselineColor;
			Color ignoredMainColor;
			Color ignoredBaselineColor;
			Color otherColor;

			internal HistoryData(TableValue experimentTable, TableValue previewTable)
			{
				this.experimentTable = experimentTable;
				this.previewTable = previewTable;
			}


			/// <summary>
			/// Caches the entry's undimmed colours; they count as available only when the main
			/// colour's ARGB value is nonzero.
			/// </summary>
			void FetchDefaultColors()
			{
				TablePlotter.SectionizedTablePlotEntry se = (TablePlotter.SectionizedTablePlotEntry)this.previewPlotEntry;
				this.mainColor = se.MainColor;
				this.baselineColor = se.BaselineColor;
				this.ignoredMainColor = se.IgnoredMainColor;
				this.ignoredBaselineColor = se.IgnoredBaselineColor;
				this.otherColor = se.OtherColor;
				this.hasDefaultColors = mainColor.ToArgb() != 0;
			}

			internal TableValue PreviewTable
			{
				get
				{
					return previewTable;
				}
			}

			internal bool[] PreserveIntegrals
			{
				get
				{
					return preserveIntegrals;
				}
			}

			internal int PreviewCount
			{
				get
				{
					return this.previewCount;
				}
				set
				{
					this.previewCount = value;
				}
			}

			internal TablePlotter.TablePlotEntry PreviewPlotEntry
			{
				get
				{
					return previewPlotEntry;
				}
				// A new entry starts undimmed with its own default colours, so the cache is
				// refreshed from it.
				set
				{
					previewPlotEntry = value;
					this.isDim = false;
					if(previewPlotEntry != null)
					{
						FetchDefaultColors();
					}
				}
			}

			/// <summary>
			/// Each channel becomes c/3 + 64, so 255 maps to 149 and 0 maps to 64, moving colours
			/// toward gray; the three-argument FromArgb also makes the result opaque.
			/// </summary>
			Color GetOptDimmedColor(Color color)
			{
				if(!isDim)
					return color;
				return Color.FromArgb(color.R/3+64, color.G/3+64, color.B/3+64);
			}

			/// <summary>
			/// Setting an unchanged value does nothing; the colours are fetched lazily, and without
			/// an entry or colours isDim stays unchanged. Otherwise all five section colours are
			/// re-applied from the cache, dimmed or not.
			/// </summary>
			internal bool Dim
			{
				get
				{
					return isDim;
				}
				set
				{
					if(isDim == value)
						return;

					if(previewPlotEntry != null && !hasDefaultColors)
						FetchDefaultColors();

					if(!hasDefaultColors)
						return;
					if(previewPlotEntry == null)
						return;

					isDim = value;

					TablePlotter.TablePlotEntry entry = this.PreviewPlotEntry;
					if(entry is TablePlotter.SectionizedTablePlotEntry)
					{
						TablePlotter.SectionizedTablePlotEntry se = (TablePlotter.SectionizedTablePlotEntry)this.previewPlotEntry;
						se.MainColor = GetOptDimmedColor(mainColor);
						se.BaselineColor = GetOptDimmedColor(baselineColor);
						se.IgnoredMainColor = GetOptDimmedColor(ignoredMainColor);
						se.IgnoredBaselineColor = GetOptDimmedColor(ignoredBaselineColor);
						se.OtherColor = GetOptDimmedColor(otherColor);
					}
				}
			}
		}

		#region HugeHistoryData
		/// <summary>
		/// The two readers of one function column: UIFunction draws the raw curve and
		/// ReductionFunction is read by the background runner.
		/// </summary>
		class HugeHistoryData
		{
			string columnKey;
			HugeHistoryFunction uiFunction;
			HugeHistoryFunction reductionFunction;

			internal HugeHistoryData(string columnKey, HugeHistoryFunction uiFunction, HugeHistoryFunction reductionFunction)
			{
				this.uiFunction = uiFunction;
				this.reductionFunction = reductionFunction;
				this.columnKey = columnKey;
			}

			internal string ColumnKey
			{
				get
				{
					return columnKey;
				}
			}

			internal HugeHistoryFunction UIFunction
			{
				get
				{
					return uiFunction;
				}
			}

			internal HugeHistoryFunction ReductionFunction
			{
				get
				{
					return reductionFunction;
				}
			}

			/// <summary>
			/// Bracket reads of the UI reader with BeginRead and EndRead.
			/// </summary>
			internal void UIFunction_Locked (object source, EventArgs e)
			{
				uiFunction.BeginRead();
			}
			internal void UIFunction_Unlocked (object source, EventArgs e)
			{
				uiFunction.EndRead();
			}
		}

		#endregion

		#region GenericShowSignalsProvider

		/// <summary>
		/// Fallback provider built from every device accessor's histories whose value is a table
		/// with a default plot; all of them start shown.
		/// </summary>
		class GenericShowSignalsProvider : IShowSignalsProvider
		{
			HugeReductionPage owner;
			ExperimentControllerClientCache clientCache;
			TableValue[] m_signalTables = new TableValue[0];
			string[] m_signalNames = new string[0];
			int[] m_shownSignals = new int[0];

			internal GenericShowSignalsProvider(HugeReductionPage owner, ExperimentControllerClientCache clientCache)
			{
				this.owner = owner;
				this.clientCache = clientCache;
				IDeviceInterfaceDataAccessor[] dataAccessors = clientCache.Experiment.GetDeviceInterfaceAccessors();
				List<TableValue> signalTablesList = new List<TableValue>();
				List<string> signalNamesList = new List<string>();
				for (int i = 0; i < dataAccessors.Length; i++)
				{
					IDeviceInterfaceDataAccessor dataAccessor = dataAccessors[i];

					foreach(string hname in dataAccessor.EnumerateHistories())
					{
						ExtractedHistory history = dataAccessor.GetExtractedHistory(hname);
						if(!(history.HistoryValue is TableValue))
							continue;

						TableValue table = (TableValue)history.HistoryValue;
						string signalName = history.Name;
						TablePlotter.TablePlotEntry tpe = TablePlotter.ExtractDefaultTablePlot(
							table, signalName);
						if(tpe == null)
							continue;

						signalTablesList.Add(table);
						signalNamesList.Add(signalName);
					}
				}

				this.m_signalTables = signalTablesList.ToArray();
				this.m_signalNames = signalNamesList.ToArray();

				this.m_shownSignals = new int[m_signalTables.Length];
				for(int i = 0 ; i < m_shownSignals.Length ; i++)
				{
					m_shownSignals[i] = i;
				}

				if(ShowSignalsChanged != null)
					ShowSignalsChanged(this, EventArgs.Empty);
				if(SignalSetChanged != null)
					SignalSetChanged(this, EventArgs.Empty);
			}

			#region IShowSignalsProvider Members

			
			public event EventHandler SignalSetChanged;

			
			public event EventHandler ShowSignalsChanged;

			
			/// <summary>
			/// The getters return copies, so callers cannot change the provider's arrays.
			/// </summary>
			public TableValue[] GetSignalTables()
			{
				return (TableValue[])m_signalTables.Clone();
			}

			
			public string[] GetSignalNames()
			{
				return (string[])m_signalNames.Clone();
			}

			
			public int[] GetShowSignals()
			{
				return (int[])m_shownSignals.Clone();
			}

			protected virtual void OnShowSignalsChanged(EventArgs e)
			{
				if(ShowSignalsChanged != null)
					ShowSignalsChanged(this, e);
			}

			/// <summary>
			/// A null selection becomes empty; the array is copied before ShowSignalsChanged is
			/// raised.
			/// </summary>
			public void SetShowSignals(int[] signalTables)
			{
				if(signalTables != null)
					m_shownSignals = (int[])signalTables.Clone();
				else
					m_shownSignals = new int[0];
				OnShowSignalsChanged(EventArgs.Empty);
			}

			#endregion
		}
		#endregion
	}
}
