/*
 * Fits reaction-kinetics models to measured signals interactively and produces a report from the
 * fits. The user picks one of four model types, edits model-wide and per-measurement parameters,
 * and attaches signals from a results document to measurements shown as positional tabs. Every
 * edit runs ValidateUIParameters, which checks the values, enforces the one-varied-parameter rule,
 * redraws the signal and, when all is valid, passes cloned model and measurement to a
 * BackgroundFitter thread. A finished fit carries a request count and reaches the UI thread only
 * if that count is still the expected one. The form instance is the lock shared by both threads.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Reports;
using GaltaVan.LabAssistant.Analysis.Compatibility;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Kinetics {
	public class KineticsAnalysisForm3 : GaltaVan.UI.TopLevelForm {
		#region ModelInfo class
		/// <summary>
		/// Parameter keys for one model type. The four model slots map onto the four model editor
		/// rows and the two measurement slots onto the two measurement rows; a null key hides that
		/// row.
		/// </summary>
		private class ModelInfo {
			internal readonly string[] ModelParameterKeys;
			internal readonly string[] MeasParameterKeys;

			internal ModelInfo(string[] modelParameterKeys,string[] measParameterKeys) {
				this.ModelParameterKeys=modelParameterKeys;
				this.MeasParameterKeys=measParameterKeys;
			}
		}
		#endregion

		#region ParameterEditor class
		/// <summary>
		/// Groups the label, value edit and Vary check box of one parameter row so they can be
		/// tagged, filled and shown or hidden together.
		/// </summary>
		private class ParameterEditor {
			internal readonly RichTextLabel Label;
			internal readonly FormattedEdit ValueEdit;
			internal readonly CheckBox VaryCheckBox;
			
			internal ParameterEditor(RichTextLabel label,FormattedEdit valueEdit,CheckBox varyCheckBox) {
				this.Label=label;
				this.ValueEdit=valueEdit;
				this.VaryCheckBox=varyCheckBox;
			}
		}
		#endregion

		#region SignalValue class
		/// <summary>
		/// Combo-box item wrapping a signal; ToString supplies the display text from the
		/// collection's naming of that signal.
		/// </summary>
		private class SignalValue {
			internal readonly AnalysisSignalCollection SignalCollection;
			internal readonly AmpouleAnalysisSignal Signal;

			internal SignalValue(AnalysisSignalCollection signalCollection,AmpouleAnalysisSignal signal) {
				this.SignalCollection=signalCollection;
				this.Signal=signal;
			}

			public override string ToString() {
				return this.SignalCollection.GetSignalName(this.Signal);
			}

		}
		#endregion

		#region BackgroundFitter class
		/// <summary>
		/// Runs fits on its own thread. StartFitting stores the newest request and wakes the thread
		/// through startFit. Only one pending request is kept, so requests that arrive during a fit
		/// replace each other, and the running fit is aborted. All shared fields are guarded by a
		/// lock on the owner form, which the form also locks.
		/// </summary>
		private class BackgroundFitter {
			private KineticsAnalysisForm3 owner;
			private Thread thread;
			/// <summary>
			/// Manual-reset event that stays signalled until RunFitter takes the pending request,
			/// so a request set during a running fit is picked up as soon as that fit ends.
			/// </summary>
			private ManualResetEvent startFit=new ManualResetEvent(false);
			private bool stopped;
			/// <summary>
			/// Set when the running fit was aborted on purpose; its result or failure is then
			/// dropped silently and the flag cleared.
			/// </summary>
			private bool interrupted;
			private bool fitInProgress;
			private KineticsCalculator.UICalculator calculator;

			private bool hasPendingFit;
			private KineticsModel pendingModel;
			private KineticsMeasurement pendingMeasurement;
			private int pendingFitCount;

			internal BackgroundFitter(KineticsAnalysisForm3 owner) {
				this.owner=owner;
				this.thread = new GaltaVan.Util.ThreadEx(
					new ThreadStart(this.RunFitter)).Thread;
				thread.Start();
			}

			/// <summary>
			/// Returns null both when the calculator fails and when it is aborted, so the caller
			/// treats both alike. The calculator is cleared under the lock so that InterruptFitter
			/// cannot abort a calculation that has already finished.
			/// </summary>
			private MeasurementFitData PerformFit(KineticsMeasurement measurement,KineticsModel model) {				
				this.calculator=new KineticsCalculator.UICalculator();
				MeasurementFitData result=null;
				try {
					result=this.calculator.FitForUI(measurement,model);
				} catch(StdMath.CalculationFailedException) {
				} catch(StdMath.CalculationInterruptedException) {
				}
				lock(this.owner) {
					this.calculator=null;
				}

				return result;
			}

			protected void ResetFitter() {
			}

			/// <summary>
			/// Aborts the calculation in progress, if any; the lock keeps this from overlapping
			/// PerformFit clearing the calculator.
			/// </summary>
			protected void InterruptFitter() {
				lock(this.owner) {
					if(calculator!=null)
						this.calculator.Abort();					
				}
			}

			/// <summary>
			/// Clones model and measurement so that later UI edits cannot change the data while the
			/// thread fits it. fitCount identifies the request, and the owner drops results whose
			/// count is no longer expected.
			/// </summary>
			internal void StartFitting(int fitCount,KineticsMeasurement measurement,KineticsModel model) {
				lock(this.owner) {
					// _Always_ interrupt fitter when we receive a new fit request
					this.hasPendingFit=true;
					this.pendingModel=(KineticsModel)model.Clone();
					this.pendingMeasurement=(KineticsMeasurement)measurement.Clone();
					this.pendingFitCount=fitCount;
					
					// Abort the running fit; RunFitter discards its outcome and, because startFit
					// is set below, starts on this newer request right away.
					if(this.fitInProgress) {
						this.Interrupt();
					}
					startFit.Set();
				}
			}

			private void RunFitter() {
				// Stop sets stopped and calls Thread.Interrupt, which breaks WaitOne with a
				// ThreadInterruptedException caught at the end of the loop body; the loop
				// condition then ends the thread. Example: request 3 is running when request 4
				// arrives; 3 is aborted and marked interrupted, its outcome is dropped, the flag
				// is cleared and the next pass takes request 4.
				while(!this.stopped) {
					
					try {
          
						// Wait until something to fit arrives
						startFit.WaitOne();

            KineticsModel model;
						KineticsMeasurement measurement;
						int fitCount;
						// Take the request and reset the event inside the same lock as
						// StartFitting, so a request set after this point is not lost.
						lock(this.owner) {
							this.fitInProgress=true;
							model=this.pendingModel;
							measurement=this.pendingMeasurement;
							fitCount=this.pendingFitCount;
							startFit.Reset();
							hasPendingFit=false;
						}
						
						// Perform fit
						MeasurementFitData fitResult=PerformFit(measurement,model);

						// The owner's callbacks run under this lock, the same one that guards
						// expectedFitCount on the form, so a count cannot change between the check
						// and the report.
						lock(this.owner) {						
							if(!this.interrupted && fitResult!=null) {
								KineticsFitEventArgs e=new KineticsFitEventArgs(measurement,model,fitResult);
								this.owner.NewFit(fitCount,e);
								this.fitInProgress=false;
							} else {
								// Fit did fail or got interrupted
								if(!this.interrupted) {
									this.owner.FitFailed(fitCount);
								}
								this.ResetFitter();
								this.fitInProgress=false;
							}
							this.interrupted=false;
						}
					} catch(ThreadInterruptedException) {
					}
				}
			}

			/// <summary>
			/// Sets the flag only when a fit is running, so a later fit is not discarded by
			/// mistake.
			/// </summary>
			internal void Interrupt() {
				lock(this.owner) {
					if(this.fitInProgress) {
						InterruptFitter();
						this.interrupted=true;
					}
				}
			}

			/// <summary>
			/// Called from the form's Dispose; aborts any fit and ends the thread loop.
			/// </summary>
			internal void Stop() {
				lock(this.owner) {
					if(this.fitInProgress) {
						InterruptFitter();
						this.interrupted=true;
					}
					this.stopped=true;
					this.thread.Interrupt();
				}
			}

			/// <summary>
			/// Read by timer_Tick under the owner lock to animate the progress bar.
			/// </summary>
			internal bool FitInProgress { get { return this.fitInProgress; } }

		}
		#endregion

		#region KineticsFitEventArgs class
		/// <summary>
		/// Holds the fitted results together with the cloned model and measurement that produced
		/// them, so results are shown against those inputs rather than the current UI state.
		/// </summary>
		private class KineticsFitEventArgs : EventArgs {
			internal MeasurementFitData results;
			internal KineticsMeasurement measurement;
			internal KineticsModel model;

			public KineticsFitEventArgs(KineticsMeasurement measurement,KineticsModel model,MeasurementFitData results) {
				this.results=results;
				this.measurement=measurement;
				this.model=model;
			}
		}
		#endregion
		#region KineticsFitEventHandler delegate
		/// <summary>
		/// Signature used to post a finished fit to the UI thread with BeginInvoke; it binds to the
		/// NewFit(object, KineticsFitEventArgs) overload.
		/// </summary>
		private delegate void KineticsFitEventHandler(object source,KineticsFitEventArgs e);
		#endregion

		/// <summary>
		/// RTF prefix placed before the results text; it sets the tab stops that the \tab
		/// separators written by AppendParameter line up with.
		/// </summary>
		private const string ParameterLineStart="\\tqr\\tx1250\\tx1270 ";

		/// <summary>
		/// Single model shared by all measurements. Its Type selects the modelInfos row, the
		/// equation bitmap and the parameters that are checked.
		/// </summary>
		private KineticsModel model=new KineticsModel();
				
		/// <summary>
		/// Parallel to the tab pages: measurement i is shown on tab i, and nothing else links a tab
		/// to its measurement.
		/// </summary>
		private KineticsMeasurement[] measurements=new KineticsMeasurement[0];
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button calculateButton;
		private DevExpress.XtraGrid.Columns.GridColumn gcComponentAmount;
		private DevExpress.XtraGrid.Columns.GridColumn gcSignal;
		private DevExpress.XtraGrid.Columns.GridColumn gcQuantity;
		private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit repositoryItemTextEdit1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.CheckBox checkBox2;
		private System.Windows.Forms.ComboBox comboBox2;
		/// <summary>
		/// Indexed by (int)model.Type, so the row order must follow the KineticsModelType values.
		/// The rows are consistent with the validation switches in the order ABC, AC,
		/// Autocatalytic, Ng.
		/// </summary>
		private static readonly ModelInfo[] modelInfos = new ModelInfo[] {
						new ModelInfo(new string[] {"m","n","a/c","b/c"},new string[] {"A0","B0"}),
						new ModelInfo(new string[] {"m",null,"a/c",null},new string[] {"A0",null}),
						new ModelInfo(new string[] {"a/c",null,null,null},new string[] {"A0",null}),
						new ModelInfo(new string[] {"m","n",null,null},new string[2])};
		private System.Windows.Forms.PictureBox equationPicture;
		private System.Windows.Forms.RadioButton rbNg;
		private System.Windows.Forms.RadioButton rbAutocatalytic;
		private System.Windows.Forms.RadioButton rbAC;
		private System.Windows.Forms.RadioButton rbABC;
		/// <summary>
		/// Every measurement parameter key; MergeMeasurementVaries uses this list whatever the
		/// current model type.
		/// </summary>
		private static readonly string[] AllMeasParameterKeys=new string[] {"A0","B0"};
		private GaltaVan.UI.FormattedEdit modelEdit4;
		private GaltaVan.UI.FormattedEdit modelEdit3;
		private GaltaVan.UI.FormattedEdit modelEdit2;
		private GaltaVan.UI.FormattedEdit modelEdit1;
		private System.ComponentModel.IContainer components;
		private Bitmap eqBitmap;
		/// <summary>
		/// Quantity labels for the amount selector. The Ng model uses variants that mention A0, and
		/// the other models use the plain names.
		/// </summary>
		private static readonly string[] NgAmountQuantities=new string[] {"Mass, A{\\sub 0}","Volume, A{\\sub 0}","Amount, A{\\sub 0}"};
		private static readonly string[] OtherAmountQuantities=new string[] {"Mass","Volume","Amount"};
		/// <summary>
		/// Equation images loaded as resources, indexed by model type like modelInfos.
		/// </summary>
		private static readonly string[] EqBitmapNames=new string[] {"kinABC.gif","kinAC.gif","kinAutocatalytic.gif","kinNg.gif"};
		private ParameterEditor[] modelParameterEditors;
		private System.Windows.Forms.CheckBox modelCb2;
		private System.Windows.Forms.CheckBox modelCb1;
		private System.Windows.Forms.CheckBox modelCb4;
		private System.Windows.Forms.CheckBox modelCb3;
		private ParameterEditor[] measParameterEditors;
		private GaltaVan.UI.RichTextLabel modelLbl1;
		private GaltaVan.UI.RichTextLabel modelLbl2;
		private GaltaVan.UI.RichTextLabel modelLbl3;
		private GaltaVan.UI.RichTextLabel modelLbl4;
		private System.Windows.Forms.Button bnAddMeasurement;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.Panel measurementPanel;
		private GaltaVan.UI.RichTextLabel measLbl2;
		private GaltaVan.UI.RichTextLabel measLbl1;
		private GaltaVan.UI.FormattedEdit measEdit2;
		private System.Windows.Forms.CheckBox measCb2;
		private GaltaVan.UI.FormattedEdit measEdit1;
		private System.Windows.Forms.CheckBox measCb1;
		private DevExpress.XtraEditors.ComboBoxEdit cbSignal;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TabPage emptyPage;
		private GaltaVan.UI.FormattedEdit amountEdit;
		private GaltaVan.UI.EditUnitSelector editUnitSelector;
		private System.Windows.Forms.Label amontLabel;
		private GaltaVan.UI.RichTextLabel resultsLabel;

		/// <summary>
		/// Results document chosen once and reused by later signal selections, so the user browses
		/// only the first time.
		/// </summary>
		private ResultsDocument lastResultsFile;
		private BackgroundFitter backgroundFitter;
		/// <summary>
		/// Index of the measurement shown in the panel, or -1 when there are none; it equals the
		/// selected tab index while measurements exist.
		/// </summary>
		private int indexSelectedMeasurement=-1;
		/// <summary>
		/// Next request number handed to the fitter; incremented each time a fit is started.
		/// </summary>
		private int currFitCount;
		/// <summary>
		/// Count of the only fit whose result is still wanted; set to 0 after a validation error
		/// and -1 before any fit.
		/// </summary>
		private int expectedFitCount=-1;
    private PlotControl plotControl;
    private TablePlotter plotter;
		private AnalysisSignalCollection signalCollection=new AnalysisSignalCollection();
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button removeMeasurementButton;
    /// <summary>
    /// Baseline-corrected, range-limited copy of the selected signal that is plotted; null when
    /// there is nothing to plot.
    /// </summary>
    private GaltaVan.DataSets.TableValue rangedSourceTable;

		/// <summary>
		/// The editor arrays are built in slot order, so editor i matches slot i of the ModelInfo
		/// key arrays. The fitter thread starts here and runs until Dispose calls Stop.
		/// </summary>
		public KineticsAnalysisForm3() {
			InitializeComponent();

			DisplayStateTracker.TrackForm(this);
		
			this.modelParameterEditors=new ParameterEditor[] { 
				 new ParameterEditor(modelLbl1,modelEdit1,modelCb1),
					new ParameterEditor(modelLbl2,modelEdit2,modelCb2),
					new ParameterEditor(modelLbl3,modelEdit3,modelCb3),
					new ParameterEditor(modelLbl4,modelEdit4,modelCb4)};
			this.measParameterEditors=new ParameterEditor[] { 
				new ParameterEditor(measLbl1,measEdit1,measCb1),
				new ParameterEditor(measLbl2,measEdit2,measCb2)};

			// One shared handler per kind of control. The handler finds the parameter key in the
			// sender's Tag, which UpdateParameterEditors sets.
			for(int i=0; i<this.modelParameterEditors.Length; i++) {
				ParameterEditor editor=this.modelParameterEditors[i];
				editor.ValueEdit.TextChanged+=new EventHandler(ModelValueEdit_TextChanged);
				editor.VaryCheckBox.CheckedChanged+=new EventHandler(ModelVaryCheckBox_CheckedChanged);

			}

			for(int i=0; i<this.measParameterEditors.Length; i++) {
				ParameterEditor editor=this.measParameterEditors[i];
				editor.ValueEdit.TextChanged+=new EventHandler(MeasValueEdit_TextChanged);
				editor.VaryCheckBox.CheckedChanged+=new EventHandler(MeasVaryCheckBox_CheckedChanged);

			}

			this.backgroundFitter=new BackgroundFitter(this);

			// The plotter is created here but only started in OnLoad.
			this.plotter=new TablePlotter(this.plotControl,GaltaVan.LabAssistant.UI.Plots.PlotterOptions.AutoLock,
				new PlotterState(StandardAutoscale.IncludeZero,StandardAutoscale.AxisMaximum));
			this.plotter.AlwaysUseRelativeTimeScaling=true;
			this.plotter.UseRelativeTimeScalingForTimeUnits=true;
		}

		/// <summary>
		/// UpdateModel loads the first equation bitmap and fills the editors before the form is
		/// shown.
		/// </summary>
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			UpdateModel();
			this.plotter.Start();
		}

		/// <summary>
		/// Stops the fitter thread first, so no fit result is posted to a form that is being torn
		/// down.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing) {
				this.backgroundFitter.Stop();
				this.plotter.Stop();
				if(this.eqBitmap!=null)
					this.eqBitmap.Dispose();
				if(components!=null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.modelLbl2 = new GaltaVan.UI.RichTextLabel();
			this.modelEdit4 = new GaltaVan.UI.FormattedEdit();
			this.modelCb4 = new System.Windows.Forms.CheckBox();
			this.modelEdit3 = new GaltaVan.UI.FormattedEdit();
			this.modelCb3 = new System.Windows.Forms.CheckBox();
			this.modelEdit2 = new GaltaVan.UI.FormattedEdit();
			this.modelCb2 = new System.Windows.Forms.CheckBox();
			this.modelEdit1 = new GaltaVan.UI.FormattedEdit();
			this.modelCb1 = new System.Windows.Forms.CheckBox();
			this.equationPicture = new System.Windows.Forms.PictureBox();
			this.rbNg = new System.Windows.Forms.RadioButton();
			this.rbAutocatalytic = new System.Windows.Forms.RadioButton();
			this.rbAC = new System.Windows.Forms.RadioButton();
			this.rbABC = new System.Windows.Forms.RadioButton();
			this.modelLbl1 = new GaltaVan.UI.RichTextLabel();
			this.modelLbl3 = new GaltaVan.UI.RichTextLabel();
			this.modelLbl4 = new GaltaVan.UI.RichTextLabel();
			this.cancelButton = new System.Windows.Forms.Button();
			this.calculateButton = new System.Windows.Forms.Button();
			this.emptyPage = new System.Windows.Forms.TabPage();
			this.label1 = new System.Windows.Forms.Label();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.gcComponentAmount = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gcSignal = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gcQuantity = new DevExpress.XtraGrid.Columns.GridColumn();
			this.repositoryItemTextEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
			this.bnAddMeasurement = new System.Windows.Forms.Button();
			this.removeMeasurementButton = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.checkBox2 = new System.Windows.Forms.CheckBox();
			this.comboBox2 = new System.Windows.Forms.ComboBox();
			this.label8 = new System.Windows.Forms.Label();
			this.measurementPanel = new System.Windows.Forms.Panel();
			this.amontLabel = new System.Windows.Forms.Label();
			this.amountEdit = new GaltaVan.UI.FormattedEdit();
			this.measLbl2 = new GaltaVan.UI.RichTextLabel();
			this.measLbl1 = new GaltaVan.UI.RichTextLabel();
			this.measEdit2 = new GaltaVan.UI.FormattedEdit();
			this.measCb2 = new System.Windows.Forms.CheckBox();
			this.measEdit1 = new GaltaVan.UI.FormattedEdit();
			this.measCb1 = new System.Windows.Forms.CheckBox();
			this.cbSignal = new DevExpress.XtraEditors.ComboBoxEdit();
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.resultsLabel = new GaltaVan.UI.RichTextLabel();
			this.label6 = new System.Windows.Forms.Label();
			this.editUnitSelector = new GaltaVan.UI.EditUnitSelector(this.components);
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.groupBox1.SuspendLayout();
			this.emptyPage.SuspendLayout();
			this.tabControl.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).BeginInit();
			this.groupBox2.SuspendLayout();
			this.measurementPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.cbSignal.Properties)).BeginInit();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.modelLbl2);
			this.groupBox1.Controls.Add(this.modelEdit4);
			this.groupBox1.Controls.Add(this.modelCb4);
			this.groupBox1.Controls.Add(this.modelEdit3);
			this.groupBox1.Controls.Add(this.modelCb3);
			this.groupBox1.Controls.Add(this.modelEdit2);
			this.groupBox1.Controls.Add(this.modelCb2);
			this.groupBox1.Controls.Add(this.modelEdit1);
			this.groupBox1.Controls.Add(this.modelCb1);
			this.groupBox1.Controls.Add(this.equationPicture);
			this.groupBox1.Controls.Add(this.rbNg);
			this.groupBox1.Controls.Add(this.rbAutocatalytic);
			this.groupBox1.Controls.Add(this.rbAC);
			this.groupBox1.Controls.Add(this.rbABC);
			this.groupBox1.Controls.Add(this.modelLbl1);
			this.groupBox1.Controls.Add(this.modelLbl3);
			this.groupBox1.Controls.Add(this.modelLbl4);
			this.groupBox1.Location = new System.Drawing.Point(10, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(520, 138);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Define model";
			this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
			// 
			// modelLbl2
			// 
			this.modelLbl2.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.modelLbl2.Location = new System.Drawing.Point(144, 90);
			this.modelLbl2.Name = "modelLbl2";
			this.modelLbl2.RTF = "n:";
			this.modelLbl2.Size = new System.Drawing.Size(24, 14);
			this.modelLbl2.TabIndex = 7;
			this.modelLbl2.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// modelEdit4
			// 
			this.modelEdit4.Location = new System.Drawing.Point(172, 110);
			this.modelEdit4.Name = "modelEdit4";
			this.modelEdit4.ParsePrefix = false;
			this.modelEdit4.Size = new System.Drawing.Size(44, 20);
			this.modelEdit4.TabIndex = 14;
			// 
			// modelCb4
			// 
			this.modelCb4.Location = new System.Drawing.Point(220, 112);
			this.modelCb4.Name = "modelCb4";
			this.modelCb4.Size = new System.Drawing.Size(46, 16);
			this.modelCb4.TabIndex = 15;
			this.modelCb4.Text = "Vary";
			// 
			// modelEdit3
			// 
			this.modelEdit3.Location = new System.Drawing.Point(38, 110);
			this.modelEdit3.Name = "modelEdit3";
			this.modelEdit3.ParsePrefix = false;
			this.modelEdit3.Size = new System.Drawing.Size(44, 20);
			this.modelEdit3.TabIndex = 11;
			// 
			// modelCb3
			// 
			this.modelCb3.Location = new System.Drawing.Point(86, 112);
			this.modelCb3.Name = "modelCb3";
			this.modelCb3.Size = new System.Drawing.Size(46, 16);
			this.modelCb3.TabIndex = 12;
			this.modelCb3.Text = "Vary";
			// 
			// modelEdit2
			// 
			this.modelEdit2.Location = new System.Drawing.Point(172, 86);
			this.modelEdit2.Name = "modelEdit2";
			this.modelEdit2.ParsePrefix = false;
			this.modelEdit2.Size = new System.Drawing.Size(44, 20);
			this.modelEdit2.TabIndex = 8;
			// 
			// modelCb2
			// 
			this.modelCb2.Location = new System.Drawing.Point(220, 88);
			this.modelCb2.Name = "modelCb2";
			this.modelCb2.Size = new System.Drawing.Size(46, 16);
			this.modelCb2.TabIndex = 9;
			this.modelCb2.Text = "Vary";
			// 
			// modelEdit1
			// 
			this.modelEdit1.Location = new System.Drawing.Point(38, 86);
			this.modelEdit1.Name = "modelEdit1";
			this.modelEdit1.ParsePrefix = false;
			this.modelEdit1.Size = new System.Drawing.Size(44, 20);
			this.modelEdit1.TabIndex = 5;
			// 
			// modelCb1
			// 
			this.modelCb1.Location = new System.Drawing.Point(86, 88);
			this.modelCb1.Name = "modelCb1";
			this.modelCb1.Size = new System.Drawing.Size(46, 16);
			this.modelCb1.TabIndex = 6;
			this.modelCb1.Text = "Vary";
			// 
			// equationPicture
			// 
			this.equationPicture.Location = new System.Drawing.Point(32, 44);
			this.equationPicture.Name = "equationPicture";
			this.equationPicture.Size = new System.Drawing.Size(355, 40);
			this.equationPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.equationPicture.TabIndex = 24;
			this.equationPicture.TabStop = false;
			this.equationPicture.Paint += new System.Windows.Forms.PaintEventHandler(this.equationPicture_Paint);
			// 
			// rbNg
			// 
			this.rbNg.Location = new System.Drawing.Point(296, 22);
			this.rbNg.Name = "rbNg";
			this.rbNg.Size = new System.Drawing.Size(80, 16);
			this.rbNg.TabIndex = 3;
			this.rbNg.Text = "Ng (solid)";
			this.rbNg.CheckedChanged += new System.EventHandler(this.rbModels_CheckedChanged);
			// 
			// rbAutocatalytic
			// 
			this.rbAutocatalytic.Location = new System.Drawing.Point(200, 22);
			this.rbAutocatalytic.Name = "rbAutocatalytic";
			this.rbAutocatalytic.Size = new System.Drawing.Size(104, 16);
			this.rbAutocatalytic.TabIndex = 2;
			this.rbAutocatalytic.Text = "Autocatalytic";
			this.rbAutocatalytic.CheckedChanged += new System.EventHandler(this.rbModels_CheckedChanged);
			// 
			// rbAC
			// 
			this.rbAC.Location = new System.Drawing.Point(118, 22);
			this.rbAC.Name = "rbAC";
			this.rbAC.Size = new System.Drawing.Size(80, 16);
			this.rbAC.TabIndex = 1;
			this.rbAC.Text = "aA <-> cC";
			this.rbAC.CheckedChanged += new System.EventHandler(this.rbModels_CheckedChanged);
			// 
			// rbABC
			// 
			this.rbABC.Checked = true;
			this.rbABC.Location = new System.Drawing.Point(10, 22);
			this.rbABC.Name = "rbABC";
			this.rbABC.Size = new System.Drawing.Size(104, 16);
			this.rbABC.TabIndex = 0;
			this.rbABC.TabStop = true;
			this.rbABC.Text = "aA + bB <-> cC";
			this.rbABC.CheckedChanged += new System.EventHandler(this.rbModels_CheckedChanged);
			// 
			// modelLbl1
			// 
			this.modelLbl1.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.modelLbl1.Location = new System.Drawing.Point(10, 88);
			this.modelLbl1.Name = "modelLbl1";
			this.modelLbl1.RTF = "m:";
			this.modelLbl1.Size = new System.Drawing.Size(24, 14);
			this.modelLbl1.TabIndex = 4;
			this.modelLbl1.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// modelLbl3
			// 
			this.modelLbl3.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.modelLbl3.Location = new System.Drawing.Point(10, 114);
			this.modelLbl3.Name = "modelLbl3";
			this.modelLbl3.RTF = "a/c:";
			this.modelLbl3.Size = new System.Drawing.Size(24, 14);
			this.modelLbl3.TabIndex = 10;
			this.modelLbl3.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// modelLbl4
			// 
			this.modelLbl4.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.modelLbl4.Location = new System.Drawing.Point(144, 114);
			this.modelLbl4.Name = "modelLbl4";
			this.modelLbl4.RTF = "b/c:";
			this.modelLbl4.Size = new System.Drawing.Size(24, 14);
			this.modelLbl4.TabIndex = 13;
			this.modelLbl4.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(540, 490);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(118, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Close";
			// 
			// calculateButton
			// 
			this.calculateButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.calculateButton.Location = new System.Drawing.Point(540, 462);
			this.calculateButton.Name = "calculateButton";
			this.calculateButton.Size = new System.Drawing.Size(118, 23);
			this.calculateButton.TabIndex = 2;
			this.calculateButton.Text = "Generate report";
			this.calculateButton.Click += new System.EventHandler(this.calculateButton_Click);
			// 
			// emptyPage
			// 
			this.emptyPage.Controls.Add(this.label1);
			this.emptyPage.Location = new System.Drawing.Point(4, 22);
			this.emptyPage.Name = "emptyPage";
			this.emptyPage.Size = new System.Drawing.Size(644, 270);
			this.emptyPage.TabIndex = 0;
			this.emptyPage.Text = "Measurements";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(470, 23);
			this.label1.TabIndex = 1;
			this.label1.Tag = "";
			this.label1.Text = "Click \"Add measurment(s)\" to add measurments for kinetics analysis";
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.emptyPage);
			this.tabControl.ItemSize = new System.Drawing.Size(85, 18);
			this.tabControl.Location = new System.Drawing.Point(8, 156);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(652, 296);
			this.tabControl.TabIndex = 5;
			this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
			// 
			// gcComponentAmount
			// 
			this.gcComponentAmount.Caption = "Bo";
			this.gcComponentAmount.FieldName = "Amount";
			this.gcComponentAmount.Name = "gcComponentAmount";
			this.gcComponentAmount.Options = DevExpress.XtraGrid.Columns.ColumnOptions.ReadOnly;
			this.gcComponentAmount.StyleName = "RightColumn";
			this.gcComponentAmount.VisibleIndex = 2;
			this.gcComponentAmount.Width = 98;
			// 
			// gcSignal
			// 
			this.gcSignal.Caption = "Signal";
			this.gcSignal.FieldName = "Signal";
			this.gcSignal.Name = "gcSignal";
			this.gcSignal.Options = DevExpress.XtraGrid.Columns.ColumnOptions.ReadOnly;
			this.gcSignal.VisibleIndex = 0;
			this.gcSignal.Width = 150;
			// 
			// gcQuantity
			// 
			this.gcQuantity.Caption = "Ao";
			this.gcQuantity.FieldName = "AmountQuantity";
			this.gcQuantity.Name = "gcQuantity";
			this.gcQuantity.VisibleIndex = 1;
			// 
			// repositoryItemTextEdit1
			// 
			this.repositoryItemTextEdit1.AllowFocused = false;
			this.repositoryItemTextEdit1.AutoHeight = false;
			this.repositoryItemTextEdit1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			this.repositoryItemTextEdit1.Name = "repositoryItemTextEdit1";
			// 
			// bnAddMeasurement
			// 
			this.bnAddMeasurement.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnAddMeasurement.Location = new System.Drawing.Point(540, 14);
			this.bnAddMeasurement.Name = "bnAddMeasurement";
			this.bnAddMeasurement.Size = new System.Drawing.Size(118, 23);
			this.bnAddMeasurement.TabIndex = 0;
			this.bnAddMeasurement.Text = "Add measurement(s)";
			this.bnAddMeasurement.Click += new System.EventHandler(this.bnAddMeasurement_Click);
			// 
			// removeMeasurementButton
			// 
			this.removeMeasurementButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.removeMeasurementButton.Location = new System.Drawing.Point(540, 42);
			this.removeMeasurementButton.Name = "removeMeasurementButton";
			this.removeMeasurementButton.Size = new System.Drawing.Size(118, 23);
			this.removeMeasurementButton.TabIndex = 1;
			this.removeMeasurementButton.Text = "Remove measurement";
			this.removeMeasurementButton.Click += new System.EventHandler(this.removeMeasurementButton_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.checkBox2);
			this.groupBox2.Controls.Add(this.comboBox2);
			this.groupBox2.Controls.Add(this.label8);
			this.groupBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox2.Location = new System.Drawing.Point(10, 456);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(520, 60);
			this.groupBox2.TabIndex = 7;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Report settings";
			// 
			// checkBox2
			// 
			this.checkBox2.Enabled = false;
			this.checkBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBox2.Location = new System.Drawing.Point(366, 28);
			this.checkBox2.Name = "checkBox2";
			this.checkBox2.Size = new System.Drawing.Size(144, 16);
			this.checkBox2.TabIndex = 2;
			this.checkBox2.Text = "Overwrite current report";
			// 
			// comboBox2
			// 
			this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox2.Enabled = false;
			this.comboBox2.ItemHeight = 13;
			this.comboBox2.Items.AddRange(new object[] {
														 "Simple compatibility analysis report",
														 "Extensive compatibility analysis report"});
			this.comboBox2.Location = new System.Drawing.Point(102, 24);
			this.comboBox2.Name = "comboBox2";
			this.comboBox2.Size = new System.Drawing.Size(256, 21);
			this.comboBox2.TabIndex = 1;
			// 
			// label8
			// 
			this.label8.Enabled = false;
			this.label8.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label8.Location = new System.Drawing.Point(12, 28);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(90, 14);
			this.label8.TabIndex = 0;
			this.label8.Text = "Report template:";
			// 
			// measurementPanel
			// 
			this.measurementPanel.Controls.Add(this.amontLabel);
			this.measurementPanel.Controls.Add(this.amountEdit);
			this.measurementPanel.Controls.Add(this.measLbl2);
			this.measurementPanel.Controls.Add(this.measLbl1);
			this.measurementPanel.Controls.Add(this.measEdit2);
			this.measurementPanel.Controls.Add(this.measCb2);
			this.measurementPanel.Controls.Add(this.measEdit1);
			this.measurementPanel.Controls.Add(this.measCb1);
			this.measurementPanel.Controls.Add(this.cbSignal);
			this.measurementPanel.Controls.Add(this.plotControl);
			this.measurementPanel.Controls.Add(this.progressBar);
			this.measurementPanel.Controls.Add(this.groupBox3);
			this.measurementPanel.Controls.Add(this.label6);
			this.measurementPanel.Location = new System.Drawing.Point(12, 178);
			this.measurementPanel.Name = "measurementPanel";
			this.measurementPanel.Size = new System.Drawing.Size(644, 270);
			this.measurementPanel.TabIndex = 6;
			this.measurementPanel.Visible = false;
			// 
			// amontLabel
			// 
			this.amontLabel.Location = new System.Drawing.Point(68, 44);
			this.amontLabel.Name = "amontLabel";
			this.amontLabel.Size = new System.Drawing.Size(58, 14);
			this.amontLabel.TabIndex = 2;
			this.amontLabel.Text = "Volume";
			// 
			// amountEdit
			// 
			this.amountEdit.DefaultPrefix = "m";
			this.amountEdit.Format = "#####.";
			this.amountEdit.Location = new System.Drawing.Point(130, 40);
			this.amountEdit.Name = "amountEdit";
			this.amountEdit.Size = new System.Drawing.Size(44, 20);
			this.amountEdit.TabIndex = 3;
			this.amountEdit.UsePrefix = true;
			this.amountEdit.ValueUnit = "l";
			this.amountEdit.TextChanged += new System.EventHandler(this.amountEdit_TextChanged);
			// 
			// measLbl2
			// 
			this.measLbl2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.measLbl2.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.measLbl2.Location = new System.Drawing.Point(292, 68);
			this.measLbl2.Name = "measLbl2";
			this.measLbl2.RTF = "[B]{\\sub 0}:";
			this.measLbl2.Size = new System.Drawing.Size(24, 17);
			this.measLbl2.TabIndex = 7;
			this.measLbl2.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// measLbl1
			// 
			this.measLbl1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.measLbl1.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.measLbl1.Location = new System.Drawing.Point(86, 68);
			this.measLbl1.Name = "measLbl1";
			this.measLbl1.RTF = "[A]{\\sub 0}:";
			this.measLbl1.Size = new System.Drawing.Size(24, 17);
			this.measLbl1.TabIndex = 4;
			this.measLbl1.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			// 
			// measEdit2
			// 
			this.measEdit2.DefaultPrefix = "m";
			this.measEdit2.Format = "#####.";
			this.measEdit2.Location = new System.Drawing.Point(320, 66);
			this.measEdit2.Name = "measEdit2";
			this.measEdit2.Size = new System.Drawing.Size(44, 20);
			this.measEdit2.TabIndex = 8;
			this.measEdit2.UsePrefix = true;
			this.measEdit2.ValueUnit = "mol/l";
			// 
			// measCb2
			// 
			this.measCb2.Location = new System.Drawing.Point(408, 68);
			this.measCb2.Name = "measCb2";
			this.measCb2.Size = new System.Drawing.Size(46, 16);
			this.measCb2.TabIndex = 9;
			this.measCb2.Text = "Vary";
			// 
			// measEdit1
			// 
			this.measEdit1.DefaultPrefix = "m";
			this.measEdit1.Format = "#####.";
			this.measEdit1.Location = new System.Drawing.Point(130, 66);
			this.measEdit1.Name = "measEdit1";
			this.measEdit1.Size = new System.Drawing.Size(44, 20);
			this.measEdit1.TabIndex = 5;
			this.measEdit1.UsePrefix = true;
			this.measEdit1.ValueUnit = "mol/l";
			// 
			// measCb1
			// 
			this.measCb1.Location = new System.Drawing.Point(220, 68);
			this.measCb1.Name = "measCb1";
			this.measCb1.Size = new System.Drawing.Size(46, 16);
			this.measCb1.TabIndex = 6;
			this.measCb1.Text = "Vary";
			// 
			// cbSignal
			// 
			this.cbSignal.Location = new System.Drawing.Point(68, 12);
			this.cbSignal.Name = "cbSignal";
			this.cbSignal.Properties.ActionButtonIndex = 1;
			this.cbSignal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
																											new DevExpress.XtraEditors.Controls.EditorButton(),
																											new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)});
			this.cbSignal.Properties.CycleOnDblClick = false;
			this.cbSignal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
			this.cbSignal.Size = new System.Drawing.Size(568, 22);
			this.cbSignal.TabIndex = 1;
			this.cbSignal.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.cbSignal_ButtonClick);
			this.cbSignal.SelectedIndexChanged += new System.EventHandler(this.cbSignal_SelectedIndexChanged);
			// 
			// plotControl
			// 
			this.plotControl.AxisTextFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl.DrawMajorGridLines = true;
			this.plotControl.Location = new System.Drawing.Point(216, 100);
			this.plotControl.MajorGridLineColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(96)), ((System.Byte)(96)));
			this.plotControl.MajorTickColor = System.Drawing.Color.White;
			this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MinorTickColor = System.Drawing.Color.White;
			this.plotControl.Name = "plotControl";
			this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Plot;
			this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Size = new System.Drawing.Size(422, 158);
			this.plotControl.TabIndex = 11;
			this.plotControl.TickFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 234);
			this.progressBar.Maximum = 14;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(200, 23);
			this.progressBar.TabIndex = 12;
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.resultsLabel);
			this.groupBox3.Location = new System.Drawing.Point(12, 96);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(200, 134);
			this.groupBox3.TabIndex = 10;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Results";
			// 
			// resultsLabel
			// 
			this.resultsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.resultsLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.resultsLabel.Location = new System.Drawing.Point(12, 18);
			this.resultsLabel.Name = "resultsLabel";
			this.resultsLabel.RTF = "k:\\tab 1.23\\line {\\f1 D}H:\\tab 0.923\\line P{\\sub 0}:\\tab 987 \\\'b5W\\line [A]{\\sub " +
				"0}:\\tab 123.23 mmol/l";
			this.resultsLabel.Size = new System.Drawing.Size(180, 106);
			this.resultsLabel.TabIndex = 31;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(6, 16);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(46, 14);
			this.label6.TabIndex = 0;
			this.label6.Text = "Signal:";
			// 
			// editUnitSelector
			// 
			this.editUnitSelector.CurrentUnit = "l";
			this.editUnitSelector.Edit = this.amountEdit;
			this.editUnitSelector.QuantityLabel = this.amontLabel;
			this.editUnitSelector.QuantityStrings = new string[] {
																	 "Mass",
																	 "Volume",
																	 "Amount"};
			this.editUnitSelector.UnitStrings = new string[] {
																 "g",
																 "l",
																 "mol"};
			this.editUnitSelector.CurrentUnitChanged += new System.EventHandler(this.editUnitSelector_CurrentUnitChanged);
			// 
			// timer
			// 
			this.timer.Interval = 50;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// KineticsAnalysisForm3
			// 
			this.AcceptButton = this.calculateButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(668, 526);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.removeMeasurementButton);
			this.Controls.Add(this.bnAddMeasurement);
			this.Controls.Add(this.calculateButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.measurementPanel);
			this.Controls.Add(this.tabControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "KineticsAnalysisForm3";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Kinetics Analysis";
			this.groupBox1.ResumeLayout(false);
			this.emptyPage.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).EndInit();
			this.groupBox2.ResumeLayout(false);
			this.measurementPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.cbSignal.Properties)).EndInit();
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Update methods
		/// <summary>
		/// Shows or hides each editor row according to its key. With onlyVaries set, only the Vary
		/// boxes are refreshed; ValidateUIParameters relies on this after CheckSingleParameter may
		/// have cleared Vary flags. A parameter missing from the dictionary shows an undefined
		/// value and an unchecked box.
		/// </summary>
		private void UpdateParameterEditors(string[] parameterKeys,ParameterEditor[] editors,KineticsParameterDictionary parameters,bool onlyVaries) {
			for(int i=0; i<parameterKeys.Length; i++) {
				ParameterEditor editor=editors[i];
				string parameterKey=parameterKeys[i];
				bool visible=(parameterKey!=null);
				if(visible) {
					if(!onlyVaries) {
						RichTextString parameterName=KineticsAnalyser.GetParameterName(parameterKey);
						if(parameterName.IsSourcePlainText) {
							editor.Label.Text=parameterName.PlainText;
						} else {
							editor.Label.RTF=parameterName.Rtf;
						}
					}
					// The tags carry the key so the shared change handlers know which parameter to
					// write.
					editor.ValueEdit.Tag=parameterKey;
					editor.VaryCheckBox.Tag=parameterKey;
					KineticsParameter parameter=parameters[parameterKey];
					if(parameter!=null) {
						if(!onlyVaries) {
							editor.ValueEdit.ValueEx=parameter.Value;
						}
						// Setting Checked raises CheckedChanged when the value actually changes,
						// which re-enters the vary handler and ValidateUIParameters.
						editor.VaryCheckBox.Checked=parameter.Vary;
					} else {
						if(!onlyVaries) {
							editor.ValueEdit.Undefined=true;
						}
						editor.VaryCheckBox.Checked=false;
					}
				}
				editor.Label.Visible=visible;
				editor.ValueEdit.Visible=visible;
				editor.VaryCheckBox.Visible=visible;
			}
		}

		/// <summary>
		/// Measurement editors are refreshed only when a measurement is selected, because their
		/// values come from that measurement.
		/// </summary>
		private void UpdateAllParameterEditors(bool onlyVaries) {
			ModelInfo modelInfo=modelInfos[(int)this.model.Type];

			UpdateParameterEditors(modelInfo.ModelParameterKeys,this.modelParameterEditors,this.model.Parameters,onlyVaries);

			if(indexSelectedMeasurement>=0) {
				UpdateParameterEditors(modelInfo.MeasParameterKeys,this.measParameterEditors,this.measurements[indexSelectedMeasurement].Parameters,onlyVaries);
			}
		}

		/// <summary>
		/// Disposes the previous bitmap before loading the one for the new model type, then
		/// repaints, refills all editors, switches the amount labels and revalidates.
		/// </summary>
		private void UpdateModel() {
			if(this.eqBitmap!=null)
				this.eqBitmap.Dispose();
			// Bitmap(Type, string) loads the named manifest resource scoped to this type's
			// namespace.
			this.eqBitmap=new Bitmap(typeof(KineticsAnalysisForm3),EqBitmapNames[(int)this.model.Type]);
			this.equationPicture.Invalidate();

			UpdateAllParameterEditors(false);

			if(model.Type==KineticsModelType.Ng)
				this.editUnitSelector.QuantityStrings=NgAmountQuantities;
			else
				this.editUnitSelector.QuantityStrings=OtherAmountQuantities;
			ValidateUIParameters(null);
			
		}

		/// <summary>
		/// Redraws only the measured signal; NewFit adds the fitted curve later, so every call here
		/// also removes any earlier fitted curve.
		/// </summary>
		private void UpdatePlot() {
      if(indexSelectedMeasurement<0) return;

      KineticsMeasurement measurement=measurements[indexSelectedMeasurement];

      TableValue sourceTable=measurement.Signal.SignalReference.GetReferencedValue(false) as TableValue;
      GaltaVan.Util.Range range=measurement.Signal.Range;

      // Both the referenced table and a valid range are needed; otherwise nothing is plotted.
      if(sourceTable!=null && range.IsValid) {
        this.rangedSourceTable=measurement.Signal.GetBaselineCorrectedTable(true,true);
      } else {
        this.rangedSourceTable=null;
      }

      this.plotter.removeAllEntries();
      if(this.rangedSourceTable!=null) {
        TablePlotter.TablePlotEntry plotEntry=new TablePlotter.TablePlotEntry(
          LabAssistantResources.GetDefaultString("signal"),
          this.rangedSourceTable,
          "time",
          measurement.Signal.YColumn,
          Color.Red);
        this.plotter.AddEntry(plotEntry);
      }
		}
 
		/// <summary>
		/// Syncs the panel with the selected tab. It picks the combo item whose signal is the
		/// measurement's own by reference, loads amount and unit, fills the measurement editors,
		/// replots and revalidates. With no measurements it hides the panel and gives the empty
		/// page its default title back.
		/// </summary>
		private void UpdateSelectedMeasurement() {		
			if(this.measurements.Length==0) {
				this.indexSelectedMeasurement=-1;
				this.measurementPanel.Visible=false;
				this.emptyPage.Text=LabAssistantResources.GetDefaultString("measurements");

			} else {
				ModelInfo modelInfo=modelInfos[(int)this.model.Type];
				this.indexSelectedMeasurement=this.tabControl.SelectedIndex;
				this.measurementPanel.Visible=true;
				KineticsMeasurement measurement=this.measurements[indexSelectedMeasurement];
				if(measurement.Signal!=null) {
					for(int i=0;i<this.cbSignal.Properties.Items.Count;i++) {
						SignalValue signalValue=(SignalValue)this.cbSignal.Properties.Items[i];
						if(signalValue.Signal==measurement.Signal) {
							this.cbSignal.SelectedIndex=i;
							break;
						}
					}
				} else {
					this.cbSignal.SelectedIndex=-1;
				}
				this.amountEdit.ValueEx=measurement.Amount;
				this.editUnitSelector.CurrentUnit=measurement.AmountUnit.Unit.GetSymbolString(true);

				UpdateParameterEditors(modelInfo.MeasParameterKeys,this.measParameterEditors,measurement.Parameters,false);

				UpdatePlot();
				ValidateUIParameters(null);
			}
		}

		/// <summary>
		/// Removes the measurement at the selected index but drops the last tab page, since tabs
		/// are positional and their titles 1..n stay correct. Example: tabs 1, 2 and 3 with 2
		/// selected; measurement 2 and tab "3" go, and tab 2 now shows the former third
		/// measurement. The first page is never removed, and the index becomes -1 once no
		/// measurement is left.
		/// </summary>
		private void removeMeasurementButton_Click(object sender, System.EventArgs e) {
			if(indexSelectedMeasurement>=0) {
				this.measurements=GaltaVan.Util.ArrayUtilities.
					RemoveAt(measurements,this.indexSelectedMeasurement);
				if(this.tabControl.TabPages.Count>1)
					this.tabControl.TabPages.RemoveAt(this.tabControl.TabPages.Count-1);
				if(indexSelectedMeasurement>=measurements.Length)
					indexSelectedMeasurement=measurements.Length-1;
				// Changing SelectedIndex raises SelectedIndexChanged, which refreshes the panel;
				// when the index is unchanged no event fires, so the refresh is called directly.
				if(this.tabControl.SelectedIndex!=indexSelectedMeasurement) {
					this.tabControl.SelectedIndex=indexSelectedMeasurement;
				} else {
					this.UpdateSelectedMeasurement();
				}
			}
		}
		#endregion

		#region Check methods
		/// <summary>
		/// Across a/c, b/c, A0 and B0, at most one parameter may be varied; variedParameter carries
		/// the first varied one found. When a second one turns up, the one just edited wins.
		/// Example: a/c is varied and the user ticks B0, so a/c.Vary is cleared; had
		/// changedParameter been a/c, B0 would be cleared instead. Returns an RTF error line when
		/// the value is missing or not positive, otherwise an empty string.
		/// </summary>
		private string CheckSingleParameter(KineticsParameterDictionary parameters,string parameterKey,ref KineticsParameter variedParameter,string changedParameter) {
			KineticsParameter parameter=parameters[parameterKey];
			if(parameter!=null && parameter.Vary) {
				if(variedParameter!=null) {
					if(parameterKey==changedParameter) {
						variedParameter.Vary=false;
					} else {
						parameter.Vary=false;
					}
				} else {
					variedParameter=parameter;
				}
			}

			if(parameter==null || !parameter.Value.Valid) {
				return "Missing value: "+KineticsAnalyser.GetParameterName(parameterKey).Rtf+"\\line ";
			}
			if(parameter.Value.Value<=0) {
				return "Invalid value: "+KineticsAnalyser.GetParameterName(parameterKey).Rtf+"\\line ";
			}
			return "";
		}

		/// <summary>
		/// The same value check for parameters outside the one-varied rule (m and n), which may be
		/// varied freely.
		/// </summary>
		private string CheckSingleParameter(KineticsParameterDictionary parameters,string parameterKey) {
			KineticsParameter parameter=parameters[parameterKey];

			if(parameter==null || !parameter.Value.Valid) {
				return "Missing value: "+KineticsAnalyser.GetParameterName(parameterKey).Rtf+"\\line ";
			}
			if(parameter.Value.Value<=0) {
				return "Invalid value: "+KineticsAnalyser.GetParameterName(parameterKey).Rtf+"\\line ";
			}
			return "";
		}

		/// <summary>
		/// Copies the Vary flags of the selected measurement's parameters to every other
		/// measurement, creating empty parameters where needed, so all measurements vary the same
		/// keys. A key the selected measurement lacks turns Vary off elsewhere.
		/// </summary>
		private void MergeMeasurementVaries() {
			if(indexSelectedMeasurement>=0) {
				KineticsParameterDictionary measParameters=measurements[indexSelectedMeasurement].Parameters;
				for(int i=0;i<this.measurements.Length;i++) {
					if(i!=indexSelectedMeasurement) {
						for(int j=0;j<AllMeasParameterKeys.Length;j++) {
							string key=AllMeasParameterKeys[j];
							KineticsParameter parameter=measParameters[key];
							KineticsParameter parameter2=measurements[i].Parameters[key];
							if(parameter!=null) {
								if(parameter2==null) {
									parameter2=new KineticsParameter();
									measurements[i].Parameters[key]=parameter2;
								}
								parameter2.Vary=parameter.Vary;
							} else if(parameter2!=null) {
								parameter2.Vary=false;
							}
						}
					}
				}

			}
		}

		/// <summary>
		/// Checks the model parameters of the current type and returns the error lines joined; an
		/// empty string means valid.
		/// </summary>
		private string ValidateModelParameters(string changedParameter,ref KineticsParameter variedParameter) {
			KineticsParameterDictionary parameters=this.model.Parameters;
			string changedModelKey=changedParameter;
			StringBuilder checkResult=new StringBuilder();
			switch(this.model.Type) {
				case KineticsModelType.ABC:
					checkResult.Append(CheckSingleParameter(parameters,"a/c",ref variedParameter,changedModelKey));
					checkResult.Append(CheckSingleParameter(parameters,"b/c",ref variedParameter,changedModelKey));
					checkResult.Append(CheckSingleParameter(parameters,"m"));
					checkResult.Append(CheckSingleParameter(parameters,"n"));
					break;
				case KineticsModelType.AC:
					checkResult.Append(CheckSingleParameter(parameters,"a/c",ref variedParameter,changedModelKey));
					checkResult.Append(CheckSingleParameter(parameters,"m"));
					break;
				case KineticsModelType.Autocatalytic:
					checkResult.Append(CheckSingleParameter(parameters,"a/c",ref variedParameter,changedModelKey));
					break;
				case KineticsModelType.Ng:
					checkResult.Append(CheckSingleParameter(parameters,"m"));
					checkResult.Append(CheckSingleParameter(parameters,"n"));
					break;
			}
			return checkResult.ToString();

		}

		/// <summary>
		/// Checks the measurement's A0/B0 (none for Ng), its amount, and that its signal exists
		/// with a defined range and reaction start. variedParameter continues from the model check,
		/// so the one-varied rule spans model and measurement.
		/// </summary>
		private string ValidateParameters(string changedParameter,KineticsMeasurement measurement,ref KineticsParameter variedParameter) {
			StringBuilder checkResult=new StringBuilder();
			string changedModelKey=changedParameter;
			KineticsParameterDictionary parameters=measurement.Parameters;
			KineticsParameterDictionary modelParameters=this.model.Parameters;
			switch(this.model.Type) {
				case KineticsModelType.ABC:
					checkResult.Append(CheckSingleParameter(parameters,"A0",ref variedParameter,changedModelKey));
					checkResult.Append(CheckSingleParameter(parameters,"B0",ref variedParameter,changedModelKey));
					break;
				case KineticsModelType.AC:
					checkResult.Append(CheckSingleParameter(parameters,"A0",ref variedParameter,changedModelKey));
					break;
				case KineticsModelType.Autocatalytic:
					checkResult.Append(CheckSingleParameter(parameters,"A0",ref variedParameter,changedModelKey));
					break;
				case KineticsModelType.Ng:
					break;
			}
			if(!measurement.Amount.Valid) {
				checkResult.Append("Missing value: "+editUnitSelector.CurrentQuantity+".\\line ");
			} else if(measurement.Amount.Value<=0) {
				checkResult.Append("Invalid value: "+editUnitSelector.CurrentQuantity+".\\line ");
			}
			if(measurement.Signal!=null) {
				if(!measurement.Signal.Range.IsValid) {
					checkResult.Append("Range of measurement {0} is not defined.");
				}
				if(!measurement.Signal.ReactionStart.Valid) {
					checkResult.Append("Reaction start of measurement {0} is not defined.");
				}
			} else {
				checkResult.Append("Measurement signal not defined.\\line ");
			}

			return checkResult.ToString();
		}

		/// <summary>
		/// Central revalidation run after every edit. changedParameter is the key just edited, or
		/// null when no key should win a Vary conflict. Errors stop the fitting and are shown in
		/// the results label; otherwise a new fit is queued with a fresh count and the progress
		/// timer starts.
		/// </summary>
		private void ValidateUIParameters(string changedParameter) {
			string result;

			if(indexSelectedMeasurement>=0) {
				KineticsMeasurement measurement=measurements[indexSelectedMeasurement];
				KineticsParameter variedParameter=null;

				result=ValidateModelParameters(changedParameter,ref variedParameter);
				result+=ValidateParameters(changedParameter,measurement,ref variedParameter);
			} else {
				result="No measurement selected";
			}

			// Refresh the Vary boxes after CheckSingleParameter may have cleared a flag, and
			// replot, which also removes the previous fitted curve.
			UpdateAllParameterEditors(true);
			UpdatePlot();

			if(result.Length>0) {
				resultsLabel.Font=this.Font;
				resultsLabel.RTF=result;
				this.backgroundFitter.Interrupt();
				this.expectedFitCount=0;
				this.timer.Enabled=false;
				this.progressBar.Value=0;
			} else {
				resultsLabel.RTF=LabAssistantResources.GetDefaultString("calculating...");
				if(indexSelectedMeasurement>=0) {
					KineticsMeasurement measurement=measurements[indexSelectedMeasurement];
					// Setting expectedFitCount and queuing under the same lock as NewFit's check
					// stops a result of the previous request from being accepted in between.
					// Example: with currFitCount 5, request 5 is queued, expectedFitCount becomes
					// 5 and currFitCount 6.
					lock(this) {
						this.backgroundFitter.StartFitting(this.expectedFitCount=this.currFitCount++,measurement,model);								
					}
					this.timer.Enabled=true;
				}
			}
			MergeMeasurementVaries();
			
		}
		#endregion

		#region ValidateForCalculate method
		/// <summary>
		/// Checks the model and every measurement before report generation and collects the errors
		/// per section as RTF with a hanging indent. If there are any, it shows them in an error
		/// dialog and returns false. Each measurement starts from the model's varied parameter on
		/// its own, so measurements are not checked against one another.
		/// </summary>
		private bool ValidateForCalculate() {
			StringBuilder allResult=new StringBuilder();
			KineticsParameter variedParameter=null;
			string modelResult=ValidateModelParameters(null,ref variedParameter);

			if(modelResult.Length>0) {
				allResult.Append("\\li200\\fi-200 {\\b ");
				allResult.Append(LabAssistantResources.GetDefaultString("kr_model"));
				allResult.Append(":}\\line ");
				allResult.Append(modelResult);
				allResult.Append("\\par ");
			}
			if(measurements.Length>0) {
				for(int i=0;i<measurements.Length;i++) {
					KineticsMeasurement measurement=measurements[i];
					KineticsParameter measVariedParameter=variedParameter;
					string measStr=ValidateParameters(null,measurement,ref measVariedParameter);
					if(measStr.Length>0) {
						allResult.Append("\\li200\\fi-200 {\\b ");
						allResult.Append(String.Format(LabAssistantResources.GetDefaultString("ka_measurementName"),i+1));
						allResult.Append(":}\\line ");
						allResult.Append(measStr);
						allResult.Append("\\par ");
					}
				}
			} else {
				allResult.Append(LabAssistantResources.GetDefaultString("ka_NoMeasurements"));
			}

			if(allResult.Length>0) {
				using(AnalysisErrorForm errorForm=new AnalysisErrorForm()) {
					errorForm.ErrorRtf=allResult.ToString();
					errorForm.ShowDialog(this);
				}
				return false;
			}
			return true;
		}
		#endregion
	
		/// <summary>
		/// Runs on the fitter thread. It drops results of superseded requests and posts accepted
		/// ones to the UI thread through the delegate overload.
		/// </summary>
		private void NewFit(int fitCount,KineticsFitEventArgs e) {
			lock(this) {
				if(this.expectedFitCount==fitCount) {
					this.BeginInvoke(new KineticsFitEventHandler(NewFit),new object[] {this,e});
				}
			}
		}

		/// <summary>
		/// UI-thread part of a failed fit: stops the animation and reports the failure.
		/// </summary>
		private void FitFailed() {
			this.timer.Enabled=false;
			this.progressBar.Value=0;
			resultsLabel.RTF="Calculation failed";
		}

		private void FitFailed(int fitCount) {
			lock(this) {
				if(this.expectedFitCount==fitCount) {
					this.BeginInvoke(new MethodInvoker(FitFailed));
				}
			}
		}

    /// <summary>
    /// Returns the display unit for a result key, or null for dimensionless values and for rate
    /// constants whose order gives no listed unit. For k the time exponent is 1 - m - n (ABC) or 1
    /// - m (AC), using the fitted m and n when they are varied. Example: m=1 and n=0 give 0, so
    /// 1/s; m=1 and n=1 give -1, so mol^-1*l/s for amount unit "l"; m=1.5 for AC gives -0.5, so
    /// null. Unknown keys throw ArgumentException.
    /// </summary>
    private GaltaVan.Util.Unit GetParameterUnit(string key,string amountUnit,KineticsModel model,
      KineticsParameterDictionary parameters,
      OptimizedParameterDictionary optimizedParameters) {
      switch(key) {
        case "A0":
        case "B0":
        case "C0":
          return Unit.Create("mol/"+amountUnit);
        case "m":
        case "n":
        case "a/c":
        case "b/c":
          return null;
        case "P0":
        case "stdDev":
          return Unit.Create("W");
        case "k":
          double timeExponent;
          switch(model.Type) {
            case KineticsModelType.ABC: // A+B->C
              DoubleEx m;
              if(model.Parameters["m"].Vary)
                m=optimizedParameters["m"].Value;
              else
                m=model.Parameters["m"].Value;
              DoubleEx n;
              if(model.Parameters["n"].Vary)
                n=optimizedParameters["n"].Value;
              else
                n=model.Parameters["n"].Value;
          
              if(!m.Valid || !n.Valid)
                return null;
          
              timeExponent=1-m.Value-n.Value;
              break;
            case KineticsModelType.AC: // A->C
              DoubleEx m2;
              if(model.Parameters["m"].Vary)
                m2=optimizedParameters["m"].Value;
              else
                m2=model.Parameters["m"].Value;
          
              if(!m2.Valid)
                return null;
          
              timeExponent=1-m2.Value;
              break;
            case KineticsModelType.Ng: // sigmoid
              timeExponent=0;
              break;
            case KineticsModelType.Autocatalytic:
              timeExponent=-1;
              break;
            default:
              timeExponent=0;
              break;
          }
          if(timeExponent==0.0)
            return Unit.Create("1/s");
          else if(timeExponent==-1.0)
            return Unit.Create("mol^-1*"+amountUnit+""+"/s");
          else
            return null;
        case "dH":
          return Unit.Create("J/mol");
        default:
          throw new ArgumentException("The supplied key is not recognized as a Kinetics parameter key.");
      }
    }

    /// <summary>
    /// Writes one RTF line "name: value ±error unit". With usePrefix and a unit, the value and
    /// error are scaled by the SI prefix that Prefix.CalcPrefix picks. When no prefix fits, when
    /// prefixes are off or when there is no unit, the value uses the exponential format instead. An
    /// invalid value leaves only the name.
    /// </summary>
    private void AppendParameter(StringBuilder sb,string key,UncertainValue pr,GaltaVan.Util.Unit unit,bool usePrefix) {
      sb.Append(KineticsAnalyser.GetParameterName(key).Rtf);
      sb.Append(":\\tab ");
      if(pr.Value.Valid) {
        string value=null;
        string error=null;
        string unitStr=null;
        if(unit!=null) {
          if(usePrefix) {
            Prefix p=Prefix.CalcPrefix(pr.Value.Value,unit);
            if(p!=Prefix.ERROR) {
              value=NumberConvert.DoubleToString(pr.Value.Value*Prefix.getMultiplier(p),"000###.");
              if(pr.Error.Valid) {
                error=NumberConvert.DoubleToString(pr.Error.Value*Prefix.getMultiplier(p),"0#.");
              }
              unitStr=" "+Prefix.getStr(p)+unit.GetRtfSymbolString(false);
            } else {
              unitStr=unit.GetRtfSymbolString(true);
            }
          } else {
            unitStr=" "+unit.GetRtfSymbolString(true);
          }
        }
        if(value==null) {
          value=NumberConvert.DoubleToString(pr.Value.Value,"000###e");
          if(pr.Error.Valid) {
            error=NumberConvert.DoubleToString(pr.Error.Value,"0#e");
          }
        }
        sb.Append(value);
        sb.Append("\\tab ");
        if(error!=null)
          sb.Append("±"+error);
        if(unitStr!=null)
          sb.Append(unitStr);
      }
      sb.Append("\\line ");
    }

    /// <summary>
    /// Appends only parameters that were varied and for which the fit produced a value; null slots
    /// from ModelInfo are skipped.
    /// </summary>
    private void AppendVariedParameters(StringBuilder sb,string[] keys,KineticsModel model,
      KineticsParameterDictionary parameters,
      OptimizedParameterDictionary optimizedParameters) {
      for(int i=0;i<keys.Length;i++) {
        string key=keys[i];
        if(key!=null) {
          KineticsParameter kp=parameters[key];
          if(kp.Vary) {
            UncertainValue pr=optimizedParameters[key];
            if(pr!=null) {
              Unit unit=GetParameterUnit(key,editUnitSelector.CurrentUnit,model,parameters,optimizedParameters);
          
              AppendParameter(sb,key,pr,unit,true);
            }
          }
        }
      }
    }

    /// <summary>
    /// UI-thread half of a successful fit. It stops the progress animation and writes P0, k, dH,
    /// the varied parameters, the standard deviation and the degrees of freedom. It then overlays
    /// the simulated curve in yellow on the signal that UpdatePlot drew.
    /// </summary>
    private void NewFit(object source,KineticsFitEventArgs e) {
      this.timer.Enabled=false;
      this.progressBar.Value=0;

      StringBuilder text=new StringBuilder();
      text.Append(ParameterLineStart);
      ModelInfo modelInfo=modelInfos[(int)e.model.Type];
      
      // Units are derived from the amount unit currently selected, not from one stored with the
      // fit.
      AppendParameter(text,"P0",e.results.MeasurementParameters["P0"],
        GetParameterUnit("P0",editUnitSelector.CurrentUnit,e.model,e.model.Parameters,e.results.ModelParameters),true);
      AppendParameter(text,"k",e.results.ModelParameters["k"],
        GetParameterUnit("k",editUnitSelector.CurrentUnit,e.model,e.model.Parameters,e.results.ModelParameters),false);
      AppendParameter(text,"dH",e.results.ModelParameters["dH"],
        GetParameterUnit("dH",editUnitSelector.CurrentUnit,e.model,e.model.Parameters,e.results.ModelParameters),true);

      AppendVariedParameters(text,modelInfo.ModelParameterKeys,e.model,e.model.Parameters,e.results.ModelParameters);
      AppendVariedParameters(text,modelInfo.MeasParameterKeys,e.model,e.measurement.Parameters,e.results.MeasurementParameters);

      AppendParameter(text,"stdDev",new UncertainValue(e.results.Result.output.stdDev),
      GetParameterUnit("stdDev",editUnitSelector.CurrentUnit,e.model,e.model.Parameters,e.results.ModelParameters),true);
      AppendParameter(text,"ndf",new UncertainValue(e.results.Result.NDF),null,false);
      resultsLabel.RTF=text.ToString();

      TableValue simTable=KineticsAnalyser.Simulate(e.measurement,e.results.Result);
      TablePlotter.PlotEntry simulatedEntry=new TablePlotter.TablePlotEntry("Fitted signal",
        simTable,
        e.measurement.Signal.TimeColumn,
        e.measurement.Signal.YColumn,
        Color.Yellow);
      this.plotter.AddEntry(simulatedEntry);
    }

		/// <summary>
		/// Grows the measurements array and adds one tab per signal. The very first measurement
		/// reuses emptyPage as its tab, so pages[0] is not added a second time. Example: on an
		/// empty form, three signals rename emptyPage to number 1 and add new tabs numbered 2 and
		/// 3.
		/// </summary>
		private void AddMeasurements(AmpouleAnalysisSignal[] signals) {
			int prevLength=this.measurements.Length;
			this.measurements=GaltaVan.Util.MemUtilities.realloc(this.measurements,prevLength+signals.Length);
			TabPage[] pages=new TabPage[signals.Length];
			for(int i=0;i<signals.Length;i++) {
				this.measurements[i+prevLength]=new KineticsMeasurement(signals[i]);
				if(prevLength==0 && i==0)
					pages[0]=emptyPage;
				else
					pages[i]=new TabPage();
				pages[i].Text=string.Format(LabAssistantResources.GetDefaultString("ka_tabPageName"),i+prevLength+1);
			}
			
			this.tabControl.SuspendLayout();
			// Skip the first page when it is the already added empty page
			for(int i=(prevLength==0?1:0); i<signals.Length; i++) {
				this.tabControl.TabPages.Add(pages[i]);
			}
			this.tabControl.ResumeLayout(true);
			UpdateSelectedMeasurement();
		}

		/// <summary>
		/// Adds to the collection and the combo only signals not already present by Equals, so
		/// repeated selections from the same document do not duplicate items.
		/// </summary>
		private void AddSignals(AmpouleAnalysisSignal[] newSignals) {
			ArrayList newItems=new ArrayList();
			for(int i=0;i<newSignals.Length;i++) {
				AmpouleAnalysisSignal newSignal=newSignals[i];
				bool add=true;
				for(int j=0;j<this.signalCollection.Count && add;j++) {
					AnalysisSignal otherSignal=signalCollection[j];
					if(otherSignal.Equals(newSignal)) {
						add=false;
					}
				}
				if(add) {
					signalCollection.Add(newSignal);
					SignalValue signalValue=new SignalValue(signalCollection,newSignal);
					newItems.Add(signalValue);
				}
			}
			cbSignal.Properties.Items.AddRange(newItems.ToArray());
		}

		/// <summary>
		/// Opens the signal picker for the selected measurement, browsing for a results document
		/// first when none is known and no signal is set. On OK it adds all offered signals and
		/// selects the chosen one; if that one is already selected, the handler is called directly
		/// because setting the same index raises no event.
		/// </summary>
		private void SelectSignal() {
			AmpouleAnalysisSignal currentSignal=null;
			if(this.cbSignal.SelectedItem!=null)
				currentSignal=((SignalValue)this.cbSignal.SelectedItem).Signal;
			if(currentSignal==null && this.lastResultsFile==null)
				lastResultsFile=(ResultsDocument)BaseUIProvider.DocumentBrowser.
					BrowseAndOpenDocument(this,new Type[] {typeof(ResultsDocument)},"ResultsBrowser");
			if(lastResultsFile!=null) {
				using(SelectSignalForm form2=new SelectKineticsSignalForm(this.signalCollection.ToArray())) {
					if(currentSignal!=null) {
						form2.SetSelectedSignal(currentSignal);
					} else {
						form2.ResultsFile=this.lastResultsFile;
					}
					if(form2.ShowDialog(this)==DialogResult.OK) {
						this.lastResultsFile=form2.ResultsFile;
						AddSignals(form2.GetAllSignals());
						AmpouleAnalysisSignal newSignal=form2.GetSelectedSignal();
						for(int j=0;j<this.cbSignal.Properties.Items.Count;j++) {
							SignalValue signalValue=(SignalValue)this.cbSignal.Properties.Items[j];
							if(signalValue.Signal.Equals(newSignal)) {
								if(this.cbSignal.SelectedIndex!=j) {
									this.cbSignal.SelectedIndex=j;
									break;
								} else {
									cbSignal_SelectedIndexChanged(cbSignal,EventArgs.Empty);
									break;
								}
							}
						}
					}
				}
			}
		}

		#region Event handlers
		/// <summary>
		/// Creates the parameter on first edit, stores the value and revalidates with this key so
		/// that it wins any Vary conflict.
		/// </summary>
		private void ModelValueEdit_TextChanged(object sender, System.EventArgs e) {
			FormattedEdit edit=(FormattedEdit)sender;
			string key=(string)edit.Tag;
			KineticsParameter parameter=this.model.Parameters[key];
			if(parameter==null) {
				parameter=new KineticsParameter();
				this.model.Parameters[key]=parameter;
			}
			parameter.Value=edit.ValueEx;
			ValidateUIParameters(key);
		}

		private void ModelVaryCheckBox_CheckedChanged(object sender, System.EventArgs e) {
			CheckBox checkBox=(CheckBox)sender;
			string key=(string)checkBox.Tag;
			KineticsParameter parameter=this.model.Parameters[key];
			if(parameter==null) {
				parameter=new KineticsParameter();
				this.model.Parameters[key]=parameter;
			}
			parameter.Vary=checkBox.Checked;
			ValidateUIParameters(key);

		}

		/// <summary>
		/// Edits go to the selected measurement; these editors are visible only while one is
		/// selected.
		/// </summary>
		private void MeasValueEdit_TextChanged(object sender, System.EventArgs e) {
			FormattedEdit edit=(FormattedEdit)sender;
			string key=(string)edit.Tag;
			KineticsParameter parameter=this.measurements[indexSelectedMeasurement].Parameters[key];
			if(parameter==null) {
				parameter=new KineticsParameter();
				this.measurements[indexSelectedMeasurement].Parameters[key]=parameter;
			}
			parameter.Value=edit.ValueEx;
			ValidateUIParameters(key);

		}

		private void MeasVaryCheckBox_CheckedChanged(object sender, System.EventArgs e) {
			CheckBox checkBox=(CheckBox)sender;
			string key=(string)checkBox.Tag;
			KineticsParameter parameter=this.measurements[indexSelectedMeasurement].Parameters[key];
			if(parameter==null) {
				parameter=new KineticsParameter();
				this.measurements[indexSelectedMeasurement].Parameters[key]=parameter;
			}
			parameter.Vary=checkBox.Checked;
			ValidateUIParameters(key);
		}


		private void groupBox1_Enter(object sender, System.EventArgs e) {
		}

		/// <summary>
		/// CheckedChanged also fires for the button being unchecked; only the newly checked button
		/// updates the model type.
		/// </summary>
		private void rbModels_CheckedChanged(object sender, System.EventArgs e) {
			RadioButton rb=(RadioButton)sender;
			if(rb.Checked) {
				if(rb==rbABC) {
					model.Type=KineticsModelType.ABC;
				} else if(rb==rbAC) {
					model.Type=KineticsModelType.AC;
				} else if(rb==rbAutocatalytic) {
					model.Type=KineticsModelType.Autocatalytic;
				} else if(rb==rbNg) {
					model.Type=KineticsModelType.Ng;
				}

				ValidateUIParameters(null);
				UpdateModel();

			}
		}


		/// <summary>
		/// Collects the signals already in use for the add dialog, then adds the chosen signals as
		/// new measurements. Cancelling the document browser leaves everything unchanged.
		/// </summary>
		private void bnAddMeasurement_Click(object sender, System.EventArgs e) {
			if(this.lastResultsFile==null)
				lastResultsFile=(ResultsDocument)BaseUIProvider.DocumentBrowser.
					BrowseAndOpenDocument(this,new Type[] {typeof(ResultsDocument)},"ResultsBrowser");
			if(lastResultsFile!=null) {
				AmpouleAnalysisSignal[] currentSignals=new AmpouleAnalysisSignal[measurements.Length];
				for(int i=0;i<currentSignals.Length;i++) {
					currentSignals[i]=measurements[i].Signal;
				}
				using(AddMeasurementForm form=new AddMeasurementForm(this.signalCollection.ToArray(),currentSignals)) {
					form.ResultsFile=this.lastResultsFile;
					if(form.ShowDialog(this)==DialogResult.OK) {
						this.lastResultsFile=form.ResultsFile;
						AddSignals(form.GetAllSignals());
						AddMeasurements(form.GetSelectedSignals());
					}
				}
			}
		}

		private void tabControl_SelectedIndexChanged(object sender, System.EventArgs e) {
			UpdateSelectedMeasurement();
		}

		/// <summary>
		/// Draws the equation at the control's height and keeps its aspect ratio: a 400×50 bitmap
		/// in a 40-pixel-high box is drawn 320 wide.
		/// </summary>
		private void equationPicture_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
			e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			Rectangle rect=equationPicture.ClientRectangle;
			rect.Width=this.eqBitmap.Width*rect.Height/this.eqBitmap.Height;
			e.Graphics.DrawImage(this.eqBitmap,rect,0,0,this.eqBitmap.Width,this.eqBitmap.Height,GraphicsUnit.Pixel);
		}

		/// <summary>
		/// Only the first of the two editor buttons opens the selection dialog.
		/// </summary>
		private void cbSignal_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e) {
			if(this.cbSignal.Properties.Buttons.IndexOf(e.Button)==0) {
				SelectSignal();
			}
		}

		/// <summary>
		/// The concentration edits follow the amount unit, so "g" gives "mol/g"; the unit is also
		/// stored on the selected measurement.
		/// </summary>
		private void editUnitSelector_CurrentUnitChanged(object sender, System.EventArgs e) {
			string newUnit="mol/"+editUnitSelector.CurrentUnit;
			this.measEdit1.ValueUnit=newUnit;
			this.measEdit2.ValueUnit=newUnit;
			if(this.indexSelectedMeasurement>=0) {
				KineticsMeasurement measurement=this.measurements[indexSelectedMeasurement];
          measurement.AmountUnit=new QuantifiedUnit(this.editUnitSelector.CurrentQuantity,this.editUnitSelector.CurrentUnit);
			}
		}

		private void amountEdit_TextChanged(object sender, System.EventArgs e) {
			if(this.indexSelectedMeasurement>=0) {
				KineticsMeasurement measurement=this.measurements[indexSelectedMeasurement];
				measurement.Amount=this.amountEdit.ValueEx;
				ValidateUIParameters(null);
			}

		}

		/// <summary>
		/// Fits every measurement synchronously on the UI thread with the full calculator, builds
		/// the report and opens it. Setting DialogResult closes the form when it is shown modally,
		/// and a null report leaves the form open.
		/// </summary>
		private void calculateButton_Click(object sender, System.EventArgs e) {
			if(ValidateForCalculate()) {
				try {
					KineticsCalculator.Result[] results=new KineticsCalculator.Result[measurements.Length];
					for(int i=0;i<measurements.Length;i++) {
						KineticsMeasurement measurement=measurements[i];
						results[i]=KineticsCalculator.Fit(measurement,model);
					}
					KineticsReportGenerator reportGenerator=new KineticsReportGenerator();
					GaltaVan.LabAssistant.Report.ReportDocument reportDocument=reportGenerator.GenerateReport(model,measurements,results);
					if(reportDocument==null)
						return;

					BaseUIProvider.DocumentFormShower.ShowDocumentForm(new GaltaVan.LabAssistant.Report.ReportForm(reportDocument));
					DialogResult=DialogResult.OK;
				} catch(StdMath.CalculationFailedException ex) {
					MessageBox.Show(this,"Failed to perform calculation: "+ex.Message,LabAssistantCore.ApplicationName,MessageBoxButtons.OK,MessageBoxIcon.Warning);
				} catch(Exception ex) {
					Unexpected.exception(ex);
				}

			}
		}

		/// <summary>
		/// Every 50 ms the bar advances while a fit runs; past the maximum of 14 it wraps to 0.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e) {
			lock(this) {
				if(this.backgroundFitter.FitInProgress) {
					int value=this.progressBar.Value+1;
					if(value>this.progressBar.Maximum)
						value=0;
					this.progressBar.Value=value;

				} else {
					this.progressBar.Value=0;
				}
			}
		}

		#endregion

    /// <summary>
    /// Stores the chosen signal on the selected measurement, or null when cleared, then replots and
    /// revalidates, which starts a new fit when everything is valid.
    /// </summary>
    private void cbSignal_SelectedIndexChanged(object sender, System.EventArgs e) {
			if(indexSelectedMeasurement>=0) {
				KineticsMeasurement measurement=this.measurements[indexSelectedMeasurement];
				if(this.cbSignal.SelectedItem!=null)
					measurement.Signal=((SignalValue)this.cbSignal.SelectedItem).Signal;
				else
					measurement.Signal=null;
				UpdatePlot();
				ValidateUIParameters(null);
			}

		}
	}
}
