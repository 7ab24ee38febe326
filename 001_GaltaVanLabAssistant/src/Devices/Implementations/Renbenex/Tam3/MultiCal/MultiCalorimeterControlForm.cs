/*
 * Builds the embedded control view for a multi-calorimeter device, with an overview plot of each
 * channel's signal and optional ampoule pressure, a signals page with a stability indicator, and a
 * control page for heater pulses, gain and dynamic calibration and the measurement principle. Two
 * calorimeter selectors, one for plotting and one for control, mirror each other's selection, and
 * every control-page action applies to the channels picked in the control selector. A
 * CalorimeterStateTracker reports what the selected channels are doing, and UpdateControlForm
 * turns that state into button captions, start/abort flags and enabled states that the click
 * handlers then read. While the form is shown, a one-second timer fills the remaining-time labels
 * through a MainThreadMarshaller. Permission and user-level events add or remove the advanced and
 * command-interface tabs.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Communication.Rpc;
using GaltaVan.FileSystem;
using GaltaVan.Configuration;
using GaltaVan.Communication;
using GaltaVan.Communication.NamedPipes;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Generic;
using GaltaVan.LabAssistant.Devices.Com.Conditions;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.LabAssistant.UI.Controls;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
  public class MultiCalorimeterControlForm: Form, IValueProvider, IDisplayStateListener {
    /// <summary>
    /// Default length of the overview plot's time axis, handed to the TablePlotter in the
    /// constructor.
    /// </summary>
    private const double TIME_AXIS_RANGE = 3600.0;

    /// <summary>
    /// Base for plot helpers that must reach back into the form for a given calorimeter index.
    /// </summary>
    private class CalorimeterRef {
      protected readonly MultiCalorimeterControlForm Owner;
      protected readonly int Index;

      internal CalorimeterRef(MultiCalorimeterControlForm owner, int index) {
        Owner = owner;
        Index = index;
      }
    }

    /// <summary>
    /// Decides whether one overview curve is drawn; the plotter asks for Selected each time it
    /// redraws, so changing the selector or the checkbox only needs an UpdatePlot call.
    /// </summary>
    private class SelectableSignal: CalorimeterRef, ISelectableObject {
      private readonly CheckBox m_checkbox;


      internal SelectableSignal(MultiCalorimeterControlForm owner, int index, CheckBox checkbox) : base(owner, index) {
        m_checkbox = checkbox;
      }

      #region ISelectableObject Members

      public bool Selected {
        get {
          // A curve is hidden whenever its calorimeter is not picked in the plot selector,
          // whatever the checkbox says.
          if (!Owner.plotCalorimeterSelector.getSelected(Index))
            return false;
          // With no checkbox attached (no pressure sensors on the device), the plot selector alone
          // decides.
          if (m_checkbox == null)
            return true;
          return m_checkbox.Checked;
        }
      }

      #endregion
    };

    /// <summary>
    /// Adapter handed to InteractiveGainAndOffsetCalculator, so offset and gain picked
    /// interactively on the overview plot are applied to the device's channels.
    /// </summary>
    private sealed class ManualGainAndOffsetCalculator: IManualGainAndOffsetCalculator {
      private MultiCalorimeterControlForm owner;

      internal ManualGainAndOffsetCalculator(MultiCalorimeterControlForm owner) {
        this.owner = owner;
      }

      #region IManualGainAndOffsetCalculator Members

      public void CalculateAndSetOffset(double from, double to) {
        try {
          // The offset goes to the channels picked in the plot selector; a device failure is
          // reported rather than thrown back into the plot interaction.
          owner.device.CalculateAndSetOffset(owner.plotCalorimeterSelector.getSelectedIndices(), from, to);
        }
        catch(Exception x) {
          DeviceExceptionManager.ActionFailed(x);
        };
      }

      public void CalculateAndSetGain(double from, double to, double expectedSignal) {
        try {
          // Gain is defined for the control selector's channels, each given the same expected
          // signal: indices {1, 3} with expectedSignal 2.5 give expectedSignals {2.5, 2.5}.
          int[] indices = owner.calorimeterSelector.getSelectedIndices();
          double[] expectedSignals = new double[indices.Length];

          for (int i = 0; i < expectedSignals.Length; i++)
            expectedSignals[i] = expectedSignal;

          owner.device.CalculateAndDefineGain(indices, from, to, expectedSignals);
        }
        catch (Exception x) {
          DeviceExceptionManager.ActionFailed(x);
        }
      }

      public DoubleEx GetCommonOutputPower() {
        try {
          return owner.device.GetCurrentHeaterOutput(owner.plotCalorimeterSelector.getSelectedIndices());
        }
        catch (Exception x) {
          // Lack of access or a lost connection yields Undefined so the interactive calculator
          // keeps running; any other exception still propagates.
          if ( x is System.UnauthorizedAccessException
            || ExceptionManager.IsCommunicationException(x)) {
            return DoubleEx.Undefined;
          }
          else
            throw;
        }
      }

      #endregion
    }


    #region Members
    MultiCalorimeterDevice device;
    MultiCalorimeterDeviceCache deviceCache;
    TablePlotter infoPlotter;
    AdvancedAccessSelectorPage advancedAccessSelectorPage;
    /// <summary>
    /// TabPages added by AddAdvancedTabPage, kept so UpdateSecurityUI can dispose them all when
    /// access is withdrawn.
    /// </summary>
    ArrayList advancedPages = new ArrayList();
    /// <summary>
    /// Command-interface TabPages; null means none are shown, and that null test is what stops them
    /// being created twice.
    /// </summary>
    ArrayList commandInterfacePages;
    bool m_isShowingAdvancedPages;
    GaltaVan.Util.ITimer updateTimer;

    // Cannot use the same GUI components directly from different threads.
    // mainThreadMarshaller is used to update GUI components that is visible even if form is not shown.
    MainThreadMarshaller mainThreadMarshaller;

    /// <summary>
    /// Item type for the stability combo; ToString supplies the localized text shown, and Level is
    /// what the selection handler reads.
    /// </summary>
    private sealed class StabilityEntry {
      SignalConditionsLevel level;

      internal StabilityEntry(SignalConditionsLevel level) {
        this.level = level;
      }

      internal SignalConditionsLevel Level {
        get {return level;}
      }

      public override string ToString() {
        switch (level) {
          case SignalConditionsLevel.LooseBoundaryCondition:
            return LabAssistantResources.GetDefaultString("loose");
          case SignalConditionsLevel.Medium:
            return LabAssistantResources.GetDefaultString("medium");
          case SignalConditionsLevel.TightBoundaryCondition:
            return LabAssistantResources.GetDefaultString("tight");
          default:
            // Only the three levels the constructor puts in the combo can reach here, so any other
            // value is treated as a programming error.
            throw new InvalidOperationException("Illegal level in StabilityEntry");
        }
      }
    }


    /// <summary>
    /// Starts live updates when the form becomes visible; the isShown flag makes repeated calls
    /// harmless.
    /// </summary>
    void IDisplayStateListener.OnShow() {
      try {
        if (!isShown) {
          isShown = true;
          infoPlotter.Start();
          // The marshaller must be enabled before the timer, because each tick reads and writes
          // controls through it.
          mainThreadMarshaller.Enabled = true;
          updateTimer.Enabled = true;
          // The handler is attached only while shown and detached in OnHide, so hidden forms do
          // not refresh their control page on state changes.
          stateTracker.StateChanged += new EventHandler(stateTracker_StateChanged);
          stateTracker.Enabled = true;
          gainAndOffsetCalculator.Start();
          UpdateControlForm();
          // One direct tick fills the remaining-time labels at once instead of after the first
          // timer interval.
          updateTimer_Tick(null, EventArgs.Empty);

          // now light LEDs on embedded device (we hope)
          if (LabAssistantCore.IsEmbedded) {
            // On an embedded build, front-panel LEDs 0 to 3 are switched on while this form is
            // visible and off again in OnHide.
            for (int i = 0; i < 4; i++) {
              device.SetGreenFrontpanelLed(i, true);
            }
          }
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.OnShowFailed(x);
      }
    }

    void IDisplayStateListener.OnHide() {
      try {
        if (isShown) {
          // Disabling the marshaller first makes a tick that is still running throw
          // MainThreadMarshallerDisabledException, which updateTimer_Tick silently ignores.
          mainThreadMarshaller.Enabled = false;
          updateTimer.Enabled = false;
          isShown = false;
          gainAndOffsetCalculator.Stop();
          stateTracker.Enabled = false;
          // Removing a new delegate works because delegates to the same method on the same
          // instance compare equal.
          stateTracker.StateChanged -= new EventHandler(stateTracker_StateChanged);

          // now black out LEDs on embedded device (we hope)
          if (LabAssistantCore.IsEmbedded) {
            for (int i = 0; i < 4; i++) {
              device.SetGreenFrontpanelLed(i, false);
            }
          }

          infoPlotter.Stop();
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.OnHideFailed(x);
      }
    }

    bool isShown;

    /// <summary>
    /// Fixed in the constructor; when true the feedback radio buttons are removed and
    /// updateMeasurementType no longer feeds the counter-power edits.
    /// </summary>
    bool hideFeedback;
    bool hideDynCorr;
    bool m_anyPressureSensors;
    String m_pressureSensorIdFormat;

    CalorimeterStateTracker stateTracker;
    /// <summary>
    /// The next three flags are set by UpdateControlForm together with the button captions; the
    /// click handlers read them to choose between starting and aborting.
    /// </summary>
    bool isADCalibrateAbort;
    bool isStaticCalibrateAbort;
    bool isRawDynCalibrateAbort;
    /// <summary>
    /// Selection last loaded by updateHeatflowCorrectionData; the data is re-bound only when the
    /// selection differs from this copy.
    /// </summary>
    int[] lastSelectedIndices;
    /// <summary>
    /// Selection last loaded by updateMeasurementType, used the same way together with
    /// measurementTypeChanged_mt.
    /// </summary>
    int[] lastSelectedIndices_mt;
    /// <summary>
    /// Set when the current measurement type changes on the device, forcing the next
    /// updateMeasurementType to reload even if the selection is unchanged.
    /// </summary>
    bool measurementTypeChanged_mt;

    private System.ComponentModel.IContainer components;
    private TabControl tabControl;
    private TabPage infoPage;
    private TabPage controlPage;
    private Panel infoPanel;

    private Label label3;
    private Label label4;

    private GaltaVan.UI.Plots.PlotControl infoPlot;
    private MultiCalControl calorimeterSelector;
    private MultiCalControl plotCalorimeterSelector;

    /// <summary>
    /// Re-entrancy guard: each selector's handler sets the other selector's indices, which raises
    /// that selector's SelectionChanged in turn; the flag stops the echo after one hop.
    /// </summary>
    private bool settingIndices;

    private TabPage signalsPage;
    private ComboBox signalStabilityCombo;
    private Label label27;
    private MultiCalSignalsControl multiCalSignalsControl;
    private InteractiveGainAndOffsetCalculator gainAndOffsetCalculator;

    private Button setCounterPowerButton;
    private SubscriberGroup subscriberGroup4;
    private SubscriberEdit currentCounterPower;
    private Label label44;
    private SubscriberGroup subscriberGroup2;
    private SubscriberEdit counterPower;
    private Label label41;
    private SubscriberGroup currentMeasurementType;
    private Button setMeasurementType;
    private SubscriberGroup measurementType;
    private GroupBox groupBox1;
    private Label labelGainCalTimeRemaining;
    private Label labelGainCalTimeRemainingLabel;
    private Button buttonCalibrateGain;
    private SubscriberEdit editOffset;
    private Label label6;
    private Label label7;
    private Label label10;
    private SubscriberDateTimeLabel dateTimeLabelTimeCalibration;
    private Label label11;
    private SubscriberEdit editGain;
    private SubscriberGroup groupHeaterPulse;
    private Label labelPulseTimeRemaining;
    private Label labelPulseTimeRemainingLabel;
    private FormattedEdit editWouldBePower;
    private TaggedRadioButton taggedRadioButton2;
    private TaggedRadioButton taggedRadioButton1;
    private Button bnStaticCalibration;
    private Label label5;
    private SubscriberEdit pulseDuration;
    private Label label2;
    private SubscriberEdit pulsePower;
    private Label label1;
    private Label readonlyMsgLabel;
    private Panel controlPanel;
    private TaggedRadioButton radioCurrDynCorr;
    private TaggedRadioButton radioCurrHeatFlow;
    private TaggedRadioButton radioSetDynCorr;
    private TaggedRadioButton radioSetHeatFlow;
    private TaggedRadioButton radioSetFeedback;
    private Label label8;
    private Panel panelHeatflow;
    private Panel panelDynCorr;
    private GroupBox groupBox2;
    private Label label13;
    private Label label14;
    private Label label15;
    private Label label16;
    private Button buttonCalibrateFullDynamics;
    private Button buttonCalibrateTimeConstants;
    private Label label17;
    private RichTextLabel richTextLabel4;
    private RichTextLabel richTextLabel2;
    private Panel panelFeedback;
    private GroupBox groupBox3;
    private Label label9;
    private Label label12;
    private Button button1;
    private Label label18;
    private Label label19;
    private Label label20;
    private Label label21;
    private SubscriberEdit editGainDynCorr;
    private SubscriberEdit editTau1MulTau2;
    private SubscriberEdit editTau1PlusTau2;
    private SubscriberEdit editOffsetFeedback;
    private SubscriberEdit editGainFeedback;
    private SubscriberEdit editOffsetDynCorr;
    private SubscriberDateTimeLabel dateTimeLastGainCalibrationFeedback;
    private SubscriberDateTimeLabel dateTimeLastGainCalibrationDynCorr;
    private TaggedRadioButton radioCurrFeedback;
    private System.Windows.Forms.Label labelRawDynCalTimeRemaining;
    private Panel panelOverviewCurveTypeSelector;
    private CheckBox checkBoxPressure;
    private CheckBox checkBoxSignal;
    private Label labelPressureId;
    private System.Windows.Forms.Label labelRawDynCalTimeRemainingLabel;

    /// <summary>
    /// Top and bottom pixel edges spanned by a group of controls, used when controls are removed
    /// and the layout is closed up.
    /// </summary>
    struct VerticalRange {
      public int top;
      public int bottom;

      public VerticalRange(int top, int bottom) {
        this.top = top;
        this.bottom = bottom;
      }
    }
    #endregion Members


    /// <summary>
    /// Builds and wires the whole view; the order matters because later steps read fields set by
    /// earlier ones (the device cache, the plotter, the state tracker).
    /// </summary>
    public MultiCalorimeterControlForm(Device device) {
      InitializeComponent();
      // Not a top-level window, so the form can be hosted as a child control inside another
      // container.
      TopLevel = false;

      #region Initialize
      this.device = (MultiCalorimeterDevice)device;
      deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
      // Each radio button's Tag holds the integer value of its MultiMeasurementType, so a
      // SubscriberGroup's Value maps straight onto that enum.
      radioCurrHeatFlow.Tag = radioSetHeatFlow.Tag = (int)MultiMeasurementType.HEAT_FLOW;
      radioCurrDynCorr.Tag = radioSetDynCorr.Tag = (int)MultiMeasurementType.DYN_CORR;
      radioCurrFeedback.Tag = radioSetFeedback.Tag = (int)MultiMeasurementType.FEEDBACK;
      // The designer text of labelPressureId, which has a {0} slot, is kept as the String.Format
      // pattern that UpdatePressureSensorId fills in later.
      this.m_pressureSensorIdFormat = labelPressureId.Text;

      updateTimer = new VanillaTimer(
        new EventHandler(updateTimer_Tick),
        1000);

      mainThreadMarshaller = new MainThreadMarshaller();
      #endregion Initialize

      initControlPage();

      #region infoPlot
      infoPlotter = new TablePlotter(
        infoPlot, infoPage, null, 
        PlotterOptions.VerticalScroller | PlotterOptions.VerticalZoom | PlotterOptions.DeviceSelector
          | PlotterOptions.TimeAxis | PlotterOptions.FollowCurve | PlotterOptions.Cursor | PlotterOptions.BoundingRectangle,
        TablePlotter.DeviceViewerState);
      UICommandManager.AddControlBar(infoPage,
        new StaticCommandSet(LabAssistantCommand.SUBTRACT_OFFSET, LabAssistantCommand.DEFINE_GAIN));
      infoPlotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;

      // The pressure checkboxes only make sense if at least one channel has an ampoule pressure
      // sensor, so every channel is checked first.
      int countCalorimeters = deviceCache.GetNumCalorimeters();
      bool m_anyPressureSensors_ = false;
      for (int i = 0; i < countCalorimeters; i++) {
        if (deviceCache.HasAmpoulePressureSensor(i))
          m_anyPressureSensors_ = true;
      }
      this.m_anyPressureSensors = m_anyPressureSensors_;
      if (!m_anyPressureSensors_)
        panelOverviewCurveTypeSelector.Dispose();
      if (!m_anyPressureSensors_)
        this.calorimeterSelector.Width = this.readonlyMsgLabel.Right-this.calorimeterSelector.Left;
      // Must run after m_anyPressureSensors is set, since addCurves reads it to decide which
      // curves and checkboxes to use.
      addCurves();
      #endregion infoPlot


      #region Initialize Security
      deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);
      LabAssistantSettings.UserLevelChanged += new EventHandler(LabAssistantSettings_UserLevelChanged);
      UpdateSecurityUI();
      #endregion Initialize Security


      #region Calibration Control
      // The tracker follows the control selector's channels and reports only the four listed state
      // bits to UpdateControlForm.
      stateTracker = new CalorimeterStateTracker(this.device, calorimeterSelector, 
        MultiCalStateBits.BitCalibratingRawDyn 
          | MultiCalStateBits.BitPerformingHeaterPulse
          | MultiCalStateBits.BitCalibratingGain 
          | MultiCalStateBits.BitReadonly
      );
      #endregion Calibration Control

      ManualGainAndOffsetCalculator manualGainAndOffsetCalculator = new ManualGainAndOffsetCalculator(this);
      this.gainAndOffsetCalculator = new InteractiveGainAndOffsetCalculator(this.infoPlotter, manualGainAndOffsetCalculator);

      // When the control page is not the selected tab this call returns at once; the tab-change
      // handler refreshes it later.
      UpdateControlForm();

      multiCalSignalsControl.Device = this.device;

      signalStabilityCombo.Items.AddRange(new object[]{
        new StabilityEntry(SignalConditionsLevel.LooseBoundaryCondition),
        new StabilityEntry(SignalConditionsLevel.Medium),
        new StabilityEntry(SignalConditionsLevel.TightBoundaryCondition),
        LabAssistantResources.GetDefaultString("none")
      });
      // Index 1 is the Medium entry, so signal stability is indicated at the medium level by
      // default.
      signalStabilityCombo.SelectedIndex = 1;

      // Feedback controls are removed and dynamic-correction ones kept; the measurement-type
      // selector is removed only when both are hidden.
      hideFeedback = true;
      hideDynCorr = false;
      if (hideFeedback && hideDynCorr)
        HideMeasurementTypeSelector();
      if (hideFeedback)
        HideFeedbackControl();
      if (hideDynCorr)
        HideDynCorr();
    }

    /// <summary>
    /// Adds or removes the advanced tabs and the command-interface tabs to match the current user
    /// level and device permissions, inside Suspend/ResumeLayout so the tab strip is laid out once.
    /// </summary>
    private void UpdateSecurityUI() {
      tabControl.SuspendLayout();
      try {
        // Advanced pages need both a Normal or higher user level and device permission to change
        // advanced settings; the m_isShowingAdvancedPages flag keeps them from being added twice.
        if ((LabAssistantSettings.UserLevel >= UserLevel.Normal) && deviceCache.CanChangeAdvancedSettings()) {
          if (!m_isShowingAdvancedPages) {
            MulticalAdditionalDataPage additionalDataPage = new MulticalAdditionalDataPage(device);
            AddAdvancedTabPage(this.tabControl, additionalDataPage, "Additional data");
            additionalDataPage.Visible = true;

            advancedAccessSelectorPage = new AdvancedAccessSelectorPage(device);
            AddAdvancedTabPage(this.tabControl, advancedAccessSelectorPage, "Advanced settings");
            advancedAccessSelectorPage.Visible = true;
            m_isShowingAdvancedPages = true;
          }
        }
        else {
          if (m_isShowingAdvancedPages) {
            // Disposing each TabPage also removes it from tabControl, so nothing else has to
            // detach it.
            foreach (Control ctrl in advancedPages) {
              ctrl.Dispose();
            }
            advancedAccessSelectorPage = null;
            this.advancedPages.Clear();
            m_isShowingAdvancedPages = false;
          }
        }
        // Command-interface tabs use a separate rule: device permission plus
        // CommandInterfaceForm's own access check, regardless of user level.
        if (deviceCache.CanChangeAdvancedSettings() 
          && CommandInterfaceForm.doesUserHaveAccess()
        ) {
          if (commandInterfacePages == null) {
            commandInterfacePages = new ArrayList();
            int countCalorimeters = device.GetNumCalorimeters();
            for (int channel = 0; channel < countCalorimeters; channel++) {
              RPCCommander commander = device.GetMultiCalorimeterRPCCommander(channel);
              // Channels without an RPC commander get no tab; tab titles number channels from 1,
              // so channel 0 appears as "(1)".
              if (commander != null) {
                commandInterfacePages.Add(
                  CommandInterfaceForm.AddTabPage(
                    this.tabControl, 
                    commander, 
                    LabAssistantResources.GetDefaultString("commandInterface") + " (" + (channel+1) + ")"));
              }
            }
            commandInterfacePages.Add(CommandInterfaceForm.AddTabPage(
              this.tabControl, device.GetSupervisorRPCCommander(), 
              LabAssistantResources.GetDefaultString("supervisorCommandInterface")));
          }
        }
        else {
          if (commandInterfacePages != null) {
            foreach (TabPage tabPage in commandInterfacePages) {
              tabPage.Dispose();
            }
            commandInterfacePages = null;
          }
        }
      }
      finally {
        // In finally so an exception while building pages cannot leave tabControl with its layout
        // suspended.
        tabControl.ResumeLayout();
      }
    }

    /// <summary>
    /// Returns the smallest top and largest bottom over the controls; an empty array returns top
    /// and bottom both 0.
    /// </summary>
    private VerticalRange GetVerticalRange(Control[] controls) {
      VerticalRange range = new VerticalRange();
      bool foundFirst = false;

      for (int i=0; i < controls.Length; i++) {
        int top = controls[i].Top;
        int bottom = controls[i].Bottom;

        if (!foundFirst || top < range.top)
          range.top = top;
        if (!foundFirst || bottom > range.bottom)
          range.bottom = bottom;

        foundFirst = true;
      }
      return range;
    }

    /// <summary>
    /// Disposes the controls and closes the gap they leave, walking up pushDepth ancestors; the
    /// array must not be empty because controls[0].Parent is read.
    /// </summary>
    private int RemoveControls(Control[] controls, int pushDepth, int resizeDepth) {
      VerticalRange range = GetVerticalRange(controls);
      // Controls spanning top 30 to bottom 118 leave a gap of 88 pixels, which every later step
      // shifts or shrinks by.
      int decrHeight = range.bottom - range.top;

      Control parent = controls[0].Parent;

      // Push up parents
      for (int depth = 0; depth < pushDepth; depth++) {
        // Push up any controls (under)
        for (int i=0; i < parent.Controls.Count; i++) {
          Control c = parent.Controls[i];
          // Only siblings whose top lies at or below the removed range move up; siblings beside or
          // above it stay where they are.
          if (c.Top >= range.bottom)
            c.Bounds = new Rectangle(c.Left, c.Top-decrHeight, c.Width, c.Height);
        }
        
        // From the next level on, the gap is measured against this parent's own bounds before it
        // is shrunk, so its siblings below move up by the same height.
        range = new VerticalRange(parent.Top, parent.Bottom);

        if (depth < resizeDepth) {
          // Within resizeDepth, a parent shrinks if it is not bottom-anchored, or if it is the
          // last level to resize; a bottom-anchored parent below that level is left at its size.
          if ( (parent.Anchor & AnchorStyles.Bottom) == 0
            || depth+1 == resizeDepth) {
            // Any non-bottom anchored parent must be resized
            parent.Bounds = new Rectangle(parent.Left, parent.Top, parent.Width, parent.Height-decrHeight);
          }
        }

        parent = parent.Parent;
      }

      /* remove controls */
      for (int i=0; i < controls.Length; i++) {
        controls[i].Dispose();
      }

      return decrHeight;
    }

    /// <summary>
    /// Finds how many ancestors separate the controls from groupBox and closes the gap up to that
    /// level; with a null groupBox the walk counts every ancestor up to the top of the chain.
    /// </summary>
    private void RemoveControls(Control[] controls, GroupBox groupBox) {
      Control parent = controls[0].Parent;
      int removeDepth = 0; // Number of ancestors to the parent

      while (parent != null) {
        removeDepth++;
        if (parent == groupBox)
          break;
        parent = parent.Parent;
      }

      // The same count is used for pushing and resizing, so every container on the way up is
      // shifted or shrunk.
      RemoveControls(controls, removeDepth, removeDepth);
    } 

    private void HideMeasurementTypeSelector() {
      Control[] controls = new Control[] {measurementType, currentMeasurementType,
        setMeasurementType};

      RemoveControls(controls, null);
    }

    private void HideFeedbackControl() {
      // If HideMeasurementTypeSelector has already disposed the selector its Parent is null, and
      // the radio buttons inside were disposed with it, so there is nothing left to remove.
      if (measurementType.Parent != null) {
        Control[] currentStuff = new Control[] { radioCurrFeedback}; 
        // Depth 1 only shifts the other radio buttons inside currentMeasurementType and shrinks
        // that group, leaving the layout outside it untouched.
        RemoveControls(currentStuff, 1, 1);

        Control[] stuff = new Control[] { radioSetFeedback}; 
        // The button on the set side closes the gap all the way up, so the groups and panels
        // beneath it move up too.
        RemoveControls(stuff, null);
      }
    }

    private void HideDynCorr() {
      if (measurementType.Parent != null) {
        Control[] currentStuff = new Control[] { radioCurrDynCorr}; 
        RemoveControls(currentStuff, 1, 1);

        Control[] stuff = new Control[] { radioSetDynCorr}; 
        RemoveControls(stuff, null);
      }
    }


    private static void addTabPages(TabControl target, TabControl source) {
      Control[] pages= new Control[source.Controls.Count];
      source.Controls.CopyTo(pages, 0);
      target.Controls.AddRange(pages);
    }

    private static TabPage AddTabPage(TabControl target, Control ctrl, string text) {
      TabPage page = new TabPage(text);
      page.Controls.Add(ctrl);
      target.Controls.Add(page);
      return page;
    }

    /// <summary>
    /// Like AddTabPage, but records the page so UpdateSecurityUI can dispose it when access is
    /// withdrawn.
    /// </summary>
    void AddAdvancedTabPage(TabControl target, Control ctrl, string text) {
      TabPage page = AddTabPage(target, ctrl, text);
      this.advancedPages.Add(page);
    }

    /// <summary>
    /// Stops the timer and marshaller and unsubscribes from events raised by longer-lived objects;
    /// LabAssistantSettings.UserLevelChanged is static, so without this the form would stay
    /// referenced after disposal.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        try {
          mainThreadMarshaller.Enabled = false;
          updateTimer.Enabled = false;

          if (stateTracker != null) {
            stateTracker.Dispose();
            stateTracker = null;
          }
          LabAssistantSettings.UserLevelChanged -= new EventHandler(LabAssistantSettings_UserLevelChanged);
          deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
        }
        catch (Exception x) {
          DeviceExceptionManager.DisposeFailed(x);
        }

        if (components != null)
          components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region IValueProvider Members
    /// <summary>
    /// Answers value lookups from the device cache, returning null for a path the cache does not
    /// hold.
    /// </summary>
    public Value GetValue(string path) {
      if (!deviceCache.HasValue(path))
        return null;
      return deviceCache.GetValue(path);
    }
    #endregion

    #region Control
    void initControlPage() {
      #region Initialize calorimeter selectors
      plotCalorimeterSelector.MulticalorimeterDevice = device;
      calorimeterSelector.MulticalorimeterDevice = device;

      // Restores the plot selection stored per device in MultiCalorimeterPlotSettings, which
      // plotSelectionChanged writes back on every change.
      plotCalorimeterSelector.setSelectedIndices(MultiCalorimeterPlotSettings.GetPlotSettings(device).getShowPlots());
      #endregion Initialize calorimeter selectors
    }
    #endregion Control

    #region infoPlot
    /// <summary>
    /// Adds one signal curve per channel and, where a sensor exists, one ampoule pressure curve,
    /// all addressed by "channels[i]" paths relative to the device root.
    /// </summary>
    void addCurves() {
      try {
        DeviceRootReference rootRef = DeviceRootReference.GetRootReference(device);
        MiniCalGrouping configType = deviceCache.ConfigType;

        Color[] colors = MultiCalorimeterPlotSettings.Colors;
        // The two single six-channel groupings use their own palette; every other configuration
        // uses the default colors.
        if ((configType == MiniCalGrouping.SixChASingle) || (configType == MiniCalGrouping.SixChBSingle))
          colors = MultiCalorimeterPlotSettings.SixChColors;

        CheckBox cb = null;
        // The Signal checkbox gates signal curves only when pressure curves exist too; otherwise
        // cb stays null and the plot selector alone decides.
        if (m_anyPressureSensors)
          cb = this.checkBoxSignal;
        
        int countCalorimeters = deviceCache.GetNumCalorimeters();
        for (int index = 0; index < countCalorimeters; index++) {
          #region Signal Curve
          string channelPath = "channels[" + index + "]";
          string signalName = "signal";
          string signalPath = channelPath + "." + signalName;
          deviceCache.GetHistory(signalPath);
          string signalAlias = deviceCache.GetHistoryLocalizedName(signalPath);

          RootedValue signalValue = new RootedValue(rootRef, signalPath, signalAlias);

          SelectableSignal signalSelectableObject = new SelectableSignal(this, 
            index,
            cb);

          TablePlotter.TablePlotEntry signalEntry = TablePlotter.ExtractDefaultTablePlot(signalValue, null);
          signalEntry.SelectableObject = signalSelectableObject;
          // The index is spread across the palette: with 8 colors and 4 channels, channels 0 to 3
          // take colors 0, 2, 4 and 6; with more channels than colors, neighbouring channels can
          // share a color.
          signalEntry.Color = colors[index*colors.Length/countCalorimeters];
          infoPlotter.AddEntry(signalEntry);
          #endregion Signal Curve

          #region AmpoulePressure Curve
          if (m_anyPressureSensors && deviceCache.HasAmpoulePressureSensor(index)) {
            string ampouleName = "ampoulePressure";
            string ampoulePath = channelPath + "." + ampouleName;
            deviceCache.GetHistory(ampoulePath);
            string ampouleAlias = deviceCache.GetHistoryLocalizedName(ampoulePath);

            RootedValue ampouleValue = new RootedValue(rootRef, ampoulePath, ampouleAlias);

            SelectableSignal ampouleSelectableObject = new SelectableSignal(this, 
                index,
                this.checkBoxPressure);

            TablePlotter.TablePlotEntry ampouleEntry = TablePlotter.ExtractDefaultTablePlot(ampouleValue, null);
            ampouleEntry.SelectableObject = ampouleSelectableObject;
            Color signalColor  = colors[index*colors.Length/countCalorimeters];
            const float A = 0.5f; // Alpha 50 % blend when generating the ampoule pressure color
            // The red and green channels are blended halfway toward 255 while blue is halved: a
            // signal color of (200, 100, 40) gives (227, 177, 20).
            Color ampouleColor = Color.FromArgb(
              (int)(signalColor.R*A + 255f* (1-A)),
              (int)(signalColor.G*A + 255f* (1-A)),
              (int)(signalColor.B*A));
            ampouleEntry.Color = ampouleColor;
            infoPlotter.AddEntry(ampouleEntry);
          }
          #endregion AmpoulePressure Curve
        }
      }
      catch (DataSetException x) {
        Unexpected.exception(x);
      }
    }

    /// <summary>
    /// Element-by-element comparison, so the same channels in a different order count as a
    /// different selection.
    /// </summary>
    private bool Equals(int[] array1, int[] array2) {
      if (array1.Length != array2.Length)
        return false;

      for (int i=0; i < array1.Length; i++) {
        if (array1[i] != array2[i])
          return false;
      }

      return true;
    }
    #endregion infoPlot


    #region CalorimeterControl
    /// <summary>
    /// Shows only the panel matching the current measurement principle; while the current type is
    /// undefined, -1 is compared instead, so every panel whose enum value differs from it is
    /// hidden.
    /// </summary>
    private void UpdateMeasurementTypePanel() {
      try {
        MultiMeasurementType measurementType = (MultiMeasurementType)(-1);
        if (!currentMeasurementType.Undefined)
          measurementType = (MultiMeasurementType) currentMeasurementType.Value;

        panelHeatflow.Visible = (measurementType == MultiMeasurementType.HEAT_FLOW);
        panelFeedback.Visible = (measurementType == MultiMeasurementType.FEEDBACK);
        panelDynCorr.Visible = (measurementType == MultiMeasurementType.DYN_CORR);
      }
      catch (Exception x) {
        DeviceExceptionManager.UpdateFailed(x);
      }
    }

    /// <summary>
    /// Binds the gain, offset, calibration-time and time-constant displays of all three panels to
    /// the selected channels' linear-transform data in the device cache.
    /// </summary>
    private void updateHeatflowCorrectionData() {
      int[] indices = calorimeterSelector.getSelectedIndices();

      // Skipped while the selection is unchanged because the bound edits subscribe to the data and
      // stay current on their own.
      if (lastSelectedIndices != null && Equals(indices, lastSelectedIndices))
        return;

      lastSelectedIndices = (int[])indices.Clone();

      int count = indices.Length;
      FloatValue[] gains        = new FloatValue[count];
      FloatValue[] unregulatedOffsets   = new FloatValue[count];
      FloatValue[] feedbackOffsets   = new FloatValue[count];
      FloatValue[] tau1PluTau2  = new FloatValue[count];
      FloatValue[] tau1MulTau2  = new FloatValue[count];
      TimeValue[] timeCalibs    = new TimeValue[count];
      int valid = 0;

      try {
        for (int i = 0; i < indices.Length; i++) {
          int channel = indices[i];
          string linTransformDataPath = deviceCache.GetPathPublicADHardwareData(channel);
          // Channels without public AD hardware data are skipped, and valid counts only the filled
          // slots: for selection {0, 2, 3} with no data for 2, slots 0 and 1 hold channels 0 and
          // 3.
          if (linTransformDataPath != null) {
            DataSet linTransformData = (DataSet)deviceCache.GetValue(linTransformDataPath + ".linTransformData");
            gains[valid]            = (FloatValue)linTransformData.getValue("gain");
            unregulatedOffsets[valid] = (FloatValue)linTransformData.getValue("unregulated.offset");
            feedbackOffsets[valid] = (FloatValue)linTransformData.getValue("feedback.offset");
            timeCalibs[valid]       = (TimeValue)linTransformData.getValue("timeLastCalibration");

            DataSet dynamicCorrection = (DataSet)deviceCache.GetValue(linTransformDataPath + ".dynamicCorrection");
            tau1PluTau2[valid]      = (FloatValue)dynamicCorrection.getValue("tau1PlusTau2");
            tau1MulTau2[valid]      = (FloatValue)dynamicCorrection.getValue("tau1MulTau2");

            valid++;
          }
        }

        // The arrays are trimmed to the filled length so the edits are not handed trailing null
        // entries.
        if (count != valid) {
          gains = MemUtilities.realloc(gains, valid);
          unregulatedOffsets = MemUtilities.realloc(unregulatedOffsets, valid);
          feedbackOffsets = MemUtilities.realloc(feedbackOffsets, valid);
          timeCalibs = MemUtilities.realloc(timeCalibs, valid);
          tau1PluTau2 = MemUtilities.realloc(tau1PluTau2, valid);
          tau1MulTau2 = MemUtilities.realloc(tau1MulTau2, valid);
        }

        editGain.SetDataSetValues(gains);
        editGainDynCorr.SetDataSetValues(gains);
        editGainFeedback.SetDataSetValues(gains);

        editOffset.SetDataSetValues(unregulatedOffsets);
        editOffsetDynCorr.SetDataSetValues(unregulatedOffsets);
        // The feedback panel shows the feedback offset; the heat-flow and dynamic-correction
        // panels both show the unregulated offset.
        editOffsetFeedback.SetDataSetValues(feedbackOffsets);

        dateTimeLabelTimeCalibration.SetDataSetValues(timeCalibs);
        dateTimeLastGainCalibrationDynCorr.SetDataSetValues(timeCalibs);
        dateTimeLastGainCalibrationFeedback.SetDataSetValues(timeCalibs);

        editTau1PlusTau2.SetDataSetValues(tau1PluTau2);
        editTau1MulTau2.SetDataSetValues(tau1MulTau2);
      }
      catch (DataSetException x) {
        Unexpected.exception(x);
      }
    }

    /// <summary>
    /// Binds the measurement-type groups, and the counter-power edits when feedback is shown, to
    /// each selected channel's persistent settings.
    /// </summary>
    private void updateMeasurementType() {
      int countCalorimeters = deviceCache.GetNumCalorimeters();
      int[] indices = calorimeterSelector.getSelectedIndices();

      if (lastSelectedIndices_mt != null && Equals(indices, lastSelectedIndices_mt) && !measurementTypeChanged_mt)
        return;

      lastSelectedIndices_mt = (int[])indices.Clone();
      measurementTypeChanged_mt = false;

      int count = indices.Length;
      IntegerValue[] measurementTypes  = new IntegerValue[count];
      FloatValue[] counterPowers  = new FloatValue[count];
      int valid = 0;

      try {
        for (int i = 0; i < indices.Length; i++) {
          int channel = indices[i];
          // Indices outside 0 to countCalorimeters-1 are skipped and the arrays compacted as in
          // updateHeatflowCorrectionData.
          if (channel >= 0 && channel < countCalorimeters) {
            DataSet settingsValue = (DataSet)deviceCache.GetValue("persistentData.publicData.settings["+channel+"]");
            IntegerValue measurementType     = (IntegerValue)settingsValue.getValue("measurementType");
            measurementTypes[valid] = measurementType;
            counterPowers[valid] = (FloatValue)settingsValue.getValue("feedbackCounterPower");
            int measurementTypeInt = measurementType.Get().intValue();
            valid++;
          }
        }

        if (count != valid) {
          measurementTypes = MemUtilities.realloc(measurementTypes, valid);
          counterPowers = MemUtilities.realloc(counterPowers, valid);
        }

        measurementType.SetDataSetValues(measurementTypes);
        currentMeasurementType.SetDataSetValues(measurementTypes);
        if (!hideFeedback) {
          counterPower.SetDataSetValues(counterPowers);
          currentCounterPower.SetDataSetValues(counterPowers);
        }
        // The panel choice follows the newly bound current type, so it must come after the groups
        // receive their values.
        UpdateMeasurementTypePanel();
      }
      catch (DataSetException x) {
        Unexpected.exception(x);
      }
    }
    #endregion CalorimeterControl

    /// <summary>
    /// Asks the device what the configured pulse would produce, only when exactly one channel is
    /// selected and power and heater side are both defined; otherwise the field shows undefined.
    /// </summary>
    private void UpdateWouldBePower() {
      try {
        int[] indices = calorimeterSelector.getSelectedIndices();
        if (indices.Length == 0
          || indices.Length > 1
          || pulsePower.Undefined
          || groupHeaterPulse.Undefined)
        {
          editWouldBePower.Undefined = true;
        } else {
          int channel = indices[0];

          // Group value 0 chooses heater A and any other value heater B, matching the radio Tags 0
          // and 1.
          CalibrationHeater heater = (groupHeaterPulse.Value == 0 ? 
            CalibrationHeater.A
            : CalibrationHeater.B);

          double power = this.pulsePower.Value;
          double wouldbe = this.device.PredictHeaterPulseOutput(channel, heater, power);
          editWouldBePower.Value = wouldbe;
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.UpdateFailed(x);
      }
    }

    /// <summary>
    /// Shows the sensor id only for a single selected channel that has a pressure sensor; every
    /// other case clears the label to an empty string.
    /// </summary>
    private void UpdatePressureSensorId() {
      int[] indices = calorimeterSelector.getSelectedIndices();
      String text = "";
      if (indices.Length == 1) {
        int channel = indices[0];
        if (deviceCache.HasAmpoulePressureSensor(channel)) {
          String sensorId = device.GetAmpoulePressureSensorId(channel);
          text = String.Format(this.m_pressureSensorIdFormat, sensorId);
        }
      }
      labelPressureId.Text = text;
    }

    /// <summary>
    /// Rebuilds the control page from the tracker's combined state for the selected channels; it
    /// does nothing unless the control page is the visible tab.
    /// </summary>
    private void UpdateControlForm() {
      if (tabControl.SelectedTab != controlPage)
        return;

      UpdatePressureSensorId();

      int selectedCalorimeterIndexCount = this.calorimeterSelector.getSelectedIndices().Length;

      bool setC, calibrateC, resetC, readonly_;

      //Setup default states
      bool gainTimeVisible = false;
      bool labelPulseTimeVisible = false;
      bool labelRawCalVisible = false;

      String readonlyReason = null;
      if (selectedCalorimeterIndexCount > 0) {
        // The tracker combines state bits over all selected channels, so several bits can be set
        // at once and readonlyReason may name the channels that cannot be changed.
        MultiCalStateBits currentStateExcludingReadonly = stateTracker.GetCalorimeterSetState(out readonlyReason);

        if ((currentStateExcludingReadonly & MultiCalStateBits.BitReadonly) != MultiCalStateBits.None)
          readonly_ = true;
        else
          readonly_ = false;

        // Update static (heater pulse) calibration state
        if ((currentStateExcludingReadonly & MultiCalStateBits.BitPerformingHeaterPulse) != MultiCalStateBits.None) {
          bnStaticCalibration.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStopHeaterPulse");
          this.isStaticCalibrateAbort = true;
          // An action button is enabled only when its own bit is the sole bit set, or for a start
          // when no bit is set: with gain calibration and a heater pulse both running, both
          // buttons show their stop text but stay disabled.
          setC = currentStateExcludingReadonly == MultiCalStateBits.BitPerformingHeaterPulse;
          labelPulseTimeVisible = currentStateExcludingReadonly == MultiCalStateBits.BitPerformingHeaterPulse;
        } else {
          bnStaticCalibration.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartHeaterPulse");
          this.isStaticCalibrateAbort = false;
          // Starting a pulse additionally needs a defined power and heater side, because
          // staticCalibration_click does nothing without them.
          setC =  !pulsePower.Undefined
            && !groupHeaterPulse.Undefined
            && currentStateExcludingReadonly == MultiCalStateBits.None;
        }

        // Update gain calibration state
        if ((currentStateExcludingReadonly & MultiCalStateBits.BitCalibratingGain) != MultiCalStateBits.None) {
          this.buttonCalibrateGain.Text = LabAssistantResources.GetDefaultString("tam3MultiCalAbortGainCalibration");
          this.isADCalibrateAbort = true;
          calibrateC = currentStateExcludingReadonly == MultiCalStateBits.BitCalibratingGain;
          gainTimeVisible = currentStateExcludingReadonly == MultiCalStateBits.BitCalibratingGain;
        }
        else {
          this.buttonCalibrateGain.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartGainCalibration");
          this.isADCalibrateAbort = false;
          calibrateC = currentStateExcludingReadonly == MultiCalStateBits.None;
        }
        // Update raw dyn calibration state
        if ((currentStateExcludingReadonly & MultiCalStateBits.BitCalibratingRawDyn) != MultiCalStateBits.None) {
          this.buttonCalibrateFullDynamics.Text = LabAssistantResources.GetDefaultString("tam3MultiCalAbortCalibration");
          this.buttonCalibrateTimeConstants.Text = LabAssistantResources.GetDefaultString("tam3MultiCalAbortCalibration");
          this.isRawDynCalibrateAbort = true;
          resetC = currentStateExcludingReadonly == MultiCalStateBits.BitCalibratingRawDyn;
          labelRawCalVisible = currentStateExcludingReadonly == MultiCalStateBits.BitCalibratingRawDyn;
        }
        else {
          this.buttonCalibrateFullDynamics.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartFullDynamicCal");
          this.buttonCalibrateTimeConstants.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartTimeConstCal");
          this.isRawDynCalibrateAbort = false;
          resetC = currentStateExcludingReadonly == MultiCalStateBits.None;
        }
      } else {
        // With no channel selected every action is off and the panel is treated as read-only.
        setC = false; calibrateC = false; resetC = false;
        readonly_ = true;
      }

      if (!readonly_) {
        UIUtil.setEnabledRecursive(controlPanel, true);
        bnStaticCalibration.Enabled = setC;
        this.buttonCalibrateGain.Enabled = calibrateC;
        this.buttonCalibrateFullDynamics.Enabled = resetC;
        this.buttonCalibrateTimeConstants.Enabled = resetC;
        readonlyMsgLabel.Visible = false;
      } else {
        UIUtil.setEnabledRecursive(controlPanel, false);
        // After disabling every child the panel itself is re-enabled so readonlyMsgLabel, one of
        // its children, can still be enabled and shown.
        controlPanel.Enabled = true;
        if (readonlyReason != null && readonlyReason.Length > 0) {
          readonlyMsgLabel.Text = readonlyReason;
          readonlyMsgLabel.Enabled = true;
          readonlyMsgLabel.Visible = true;
        }
        else {
          readonlyMsgLabel.Visible = false;
        }
      }


      // A remaining-time label that is about to appear is cleared first, so a value left from an
      // earlier run is not shown before the next tick writes a fresh one.
      if (gainTimeVisible && !labelGainCalTimeRemaining.Visible)
        labelGainCalTimeRemaining.Text = "";
      labelGainCalTimeRemainingLabel.Visible = gainTimeVisible;
      labelGainCalTimeRemaining.Visible = gainTimeVisible;
      
      if (labelPulseTimeVisible && !labelPulseTimeRemaining.Visible)
        labelPulseTimeRemaining.Text = "";
      labelPulseTimeRemainingLabel.Visible = labelPulseTimeVisible;
      labelPulseTimeRemaining.Visible = labelPulseTimeVisible;

      if (labelRawCalVisible && !labelRawDynCalTimeRemaining.Visible)
        labelRawDynCalTimeRemaining.Text = "";
      labelRawDynCalTimeRemainingLabel.Visible = labelRawCalVisible;
      labelRawDynCalTimeRemaining.Visible = labelRawCalVisible;

      // These three run after the state logic since they depend on the selection and on the pulse
      // fields but not on the computed flags.
      updateHeatflowCorrectionData();
      updateMeasurementType();
      UpdateWouldBePower();
    }

    private void stateTracker_StateChanged(object sender, EventArgs e) {
      UpdateControlForm();
    }

    /// <summary>
    /// Starts or stops a heater pulse on every selected channel, depending on the caption
    /// UpdateControlForm last set.
    /// </summary>
    private void staticCalibration_click(
     Object source,
     EventArgs e) {
      int[] calorimeterIndices = calorimeterSelector.getSelectedIndices();

      if (calorimeterIndices == null || calorimeterIndices.Length == 0) {
        MessageBox.Show(LabAssistantResources.GetDefaultString("tam2MultiCalMustSelectChannel"));
        return;
      }

      if (this.pulsePower.Undefined || groupHeaterPulse.Undefined)
        return;

      double calPower = pulsePower.Value;
      // An undefined duration is passed as NaN rather than aborting the start.
      double calDuration = (pulseDuration.Undefined ? Double.NaN : pulseDuration.Value);
      CalibrationHeater heaterIndex = (groupHeaterPulse.Value == 0 ? 
        CalibrationHeater.A
        : CalibrationHeater.B);
      // The flag is read once so every channel in the loop gets the same action even if a state
      // change updates it meanwhile.
      bool abortStaticCalibration = this.isStaticCalibrateAbort;

      try {
        for (int i = 0; i < calorimeterIndices.Length; i++) {
          if (abortStaticCalibration) {
            device.StopHeaterPulse(calorimeterIndices[i]);
          } else {
            device.StartHeaterPulse(calorimeterIndices[i], heaterIndex, calPower, calDuration, null);
          }
        }
        // The power and duration are written back to the data set only after every channel
        // accepted the command; an exception midway skips this and leaves earlier channels already
        // started or stopped.
        pulsePower.TransferToDataSet();
        pulseDuration.TransferToDataSet();
      }
      catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    private void plotSelectionChanged(object source, EventArgs e) {
      if (infoPlotter != null)
        infoPlotter.UpdatePlot();

      // Persisted per device so initControlPage can restore the same plot selection the next time
      // a form is built.
      MultiCalorimeterPlotSettings.GetPlotSettings(device).setShowPlots(plotCalorimeterSelector.getSelectedIndices());

      if (!settingIndices) {
        this.settingIndices = true;
        this.calorimeterSelector.setSelectedIndices(this.plotCalorimeterSelector.getSelectedIndices());
        this.settingIndices = false;
      }
    }

    private void pulseTextChanged(object source, EventArgs e) {
      UpdateControlForm();
    }

    /// <summary>
    /// Refreshes the control page and mirrors the selection into the plot selector, guarded against
    /// the echo described at settingIndices.
    /// </summary>
    private void calorimeterSelector_selectionChanged(object source, EventArgs e) {
      UpdateControlForm();
      if (!settingIndices) {
        this.settingIndices = true;
        this.plotCalorimeterSelector.setSelectedIndices(this.calorimeterSelector.getSelectedIndices());
        this.settingIndices = false;
      }
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.label3 = new System.Windows.Forms.Label();
      this.tabControl = new System.Windows.Forms.TabControl();
      this.infoPage = new System.Windows.Forms.TabPage();
      this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
      this.infoPanel = new System.Windows.Forms.Panel();
      this.panelOverviewCurveTypeSelector = new System.Windows.Forms.Panel();
      this.checkBoxPressure = new System.Windows.Forms.CheckBox();
      this.checkBoxSignal = new System.Windows.Forms.CheckBox();
      this.label4 = new System.Windows.Forms.Label();
      this.plotCalorimeterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
      this.signalsPage = new System.Windows.Forms.TabPage();
      this.signalStabilityCombo = new System.Windows.Forms.ComboBox();
      this.label27 = new System.Windows.Forms.Label();
      this.multiCalSignalsControl = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalSignalsControl();
      this.controlPage = new System.Windows.Forms.TabPage();
      this.labelPressureId = new System.Windows.Forms.Label();
      this.calorimeterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
      this.label8 = new System.Windows.Forms.Label();
      this.controlPanel = new System.Windows.Forms.Panel();
      this.readonlyMsgLabel = new System.Windows.Forms.Label();
      this.currentMeasurementType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
      this.radioCurrFeedback = new GaltaVan.UI.TaggedRadioButton();
      this.radioCurrDynCorr = new GaltaVan.UI.TaggedRadioButton();
      this.radioCurrHeatFlow = new GaltaVan.UI.TaggedRadioButton();
      this.setMeasurementType = new System.Windows.Forms.Button();
      this.groupHeaterPulse = new GaltaVan.LabAssistant.UI.SubscriberGroup();
      this.labelPulseTimeRemaining = new System.Windows.Forms.Label();
      this.labelPulseTimeRemainingLabel = new System.Windows.Forms.Label();
      this.editWouldBePower = new GaltaVan.UI.FormattedEdit();
      this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
      this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
      this.bnStaticCalibration = new System.Windows.Forms.Button();
      this.label5 = new System.Windows.Forms.Label();
      this.pulseDuration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label2 = new System.Windows.Forms.Label();
      this.pulsePower = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label1 = new System.Windows.Forms.Label();
      this.measurementType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
      this.radioSetFeedback = new GaltaVan.UI.TaggedRadioButton();
      this.radioSetDynCorr = new GaltaVan.UI.TaggedRadioButton();
      this.radioSetHeatFlow = new GaltaVan.UI.TaggedRadioButton();
      this.panelDynCorr = new System.Windows.Forms.Panel();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.buttonCalibrateFullDynamics = new System.Windows.Forms.Button();
      this.buttonCalibrateTimeConstants = new System.Windows.Forms.Button();
      this.editTau1MulTau2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.editTau1PlusTau2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label17 = new System.Windows.Forms.Label();
      this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
      this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
      this.editOffsetDynCorr = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label13 = new System.Windows.Forms.Label();
      this.label14 = new System.Windows.Forms.Label();
      this.label15 = new System.Windows.Forms.Label();
      this.dateTimeLastGainCalibrationDynCorr = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
      this.label16 = new System.Windows.Forms.Label();
      this.editGainDynCorr = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.labelRawDynCalTimeRemaining = new System.Windows.Forms.Label();
      this.labelRawDynCalTimeRemainingLabel = new System.Windows.Forms.Label();
      this.panelHeatflow = new System.Windows.Forms.Panel();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.labelGainCalTimeRemaining = new System.Windows.Forms.Label();
      this.labelGainCalTimeRemainingLabel = new System.Windows.Forms.Label();
      this.buttonCalibrateGain = new System.Windows.Forms.Button();
      this.editOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label6 = new System.Windows.Forms.Label();
      this.label7 = new System.Windows.Forms.Label();
      this.label10 = new System.Windows.Forms.Label();
      this.dateTimeLabelTimeCalibration = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
      this.label11 = new System.Windows.Forms.Label();
      this.editGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.panelFeedback = new System.Windows.Forms.Panel();
      this.groupBox3 = new System.Windows.Forms.GroupBox();
      this.label9 = new System.Windows.Forms.Label();
      this.label12 = new System.Windows.Forms.Label();
      this.button1 = new System.Windows.Forms.Button();
      this.editOffsetFeedback = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label18 = new System.Windows.Forms.Label();
      this.label19 = new System.Windows.Forms.Label();
      this.label20 = new System.Windows.Forms.Label();
      this.dateTimeLastGainCalibrationFeedback = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
      this.label21 = new System.Windows.Forms.Label();
      this.editGainFeedback = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
      this.counterPower = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label41 = new System.Windows.Forms.Label();
      this.setCounterPowerButton = new System.Windows.Forms.Button();
      this.subscriberGroup4 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
      this.currentCounterPower = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.label44 = new System.Windows.Forms.Label();
      this.tabControl.SuspendLayout();
      this.infoPage.SuspendLayout();
      this.infoPanel.SuspendLayout();
      this.panelOverviewCurveTypeSelector.SuspendLayout();
      this.signalsPage.SuspendLayout();
      this.controlPage.SuspendLayout();
      this.controlPanel.SuspendLayout();
      this.currentMeasurementType.SuspendLayout();
      this.groupHeaterPulse.SuspendLayout();
      this.measurementType.SuspendLayout();
      this.panelDynCorr.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.panelHeatflow.SuspendLayout();
      this.groupBox1.SuspendLayout();
      this.panelFeedback.SuspendLayout();
      this.groupBox3.SuspendLayout();
      this.subscriberGroup2.SuspendLayout();
      this.subscriberGroup4.SuspendLayout();
      this.SuspendLayout();
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(10, 7);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(160, 14);
      this.label3.TabIndex = 1;
      this.label3.Text = "Choose calorimeters to view:";
      // 
      // tabControl
      // 
      this.tabControl.Controls.Add(this.infoPage);
      this.tabControl.Controls.Add(this.signalsPage);
      this.tabControl.Controls.Add(this.controlPage);
      this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tabControl.Location = new System.Drawing.Point(0, 0);
      this.tabControl.Name = "tabControl";
      this.tabControl.SelectedIndex = 0;
      this.tabControl.Size = new System.Drawing.Size(934, 600);
      this.tabControl.TabIndex = 0;
      this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
      // 
      // infoPage
      // 
      this.infoPage.Controls.Add(this.infoPlot);
      this.infoPage.Controls.Add(this.infoPanel);
      this.infoPage.Location = new System.Drawing.Point(4, 22);
      this.infoPage.Name = "infoPage";
      this.infoPage.Size = new System.Drawing.Size(926, 574);
      this.infoPage.TabIndex = 0;
      this.infoPage.Text = "Overview";
      // 
      // infoPlot
      // 
      this.infoPlot.AutoScaleX = false;
      this.infoPlot.AutoScaleY = false;
      this.infoPlot.BackColor = System.Drawing.Color.Black;
      this.infoPlot.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
      this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
      this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
      this.infoPlot.HasHorizontalScroller = true;
      this.infoPlot.HasVerticalScroller = true;
      this.infoPlot.Location = new System.Drawing.Point(0, 30);
      this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
      this.infoPlot.MajorTickColor = System.Drawing.Color.White;
      this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
      this.infoPlot.MinorTickColor = System.Drawing.Color.White;
      this.infoPlot.Name = "infoPlot";
      this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Scroll;
      this.infoPlot.Size = new System.Drawing.Size(926, 544);
      this.infoPlot.TabIndex = 0;
      this.infoPlot.TickTextColor = System.Drawing.Color.White;
      this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
      this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
      // 
      // infoPanel
      // 
      this.infoPanel.Controls.Add(this.panelOverviewCurveTypeSelector);
      this.infoPanel.Controls.Add(this.label4);
      this.infoPanel.Controls.Add(this.plotCalorimeterSelector);
      this.infoPanel.Controls.Add(this.label3);
      this.infoPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.infoPanel.Location = new System.Drawing.Point(0, 0);
      this.infoPanel.Name = "infoPanel";
      this.infoPanel.Size = new System.Drawing.Size(926, 30);
      this.infoPanel.TabIndex = 1;
      // 
      // panelOverviewCurveTypeSelector
      // 
      this.panelOverviewCurveTypeSelector.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.panelOverviewCurveTypeSelector.Controls.Add(this.checkBoxPressure);
      this.panelOverviewCurveTypeSelector.Controls.Add(this.checkBoxSignal);
      this.panelOverviewCurveTypeSelector.Location = new System.Drawing.Point(390, 0);
      this.panelOverviewCurveTypeSelector.Name = "panelOverviewCurveTypeSelector";
      this.panelOverviewCurveTypeSelector.Size = new System.Drawing.Size(536, 30);
      this.panelOverviewCurveTypeSelector.TabIndex = 3;
      // 
      // checkBoxPressure
      // 
      this.checkBoxPressure.AutoSize = true;
      this.checkBoxPressure.Location = new System.Drawing.Point(64, 6);
      this.checkBoxPressure.Name = "checkBoxPressure";
      this.checkBoxPressure.Size = new System.Drawing.Size(110, 17);
      this.checkBoxPressure.TabIndex = 1;
      this.checkBoxPressure.Text = "Ampoule pressure";
      this.checkBoxPressure.UseVisualStyleBackColor = true;
      this.checkBoxPressure.CheckedChanged += new System.EventHandler(this.checkBoxOverviewSignalType_CheckedChanged);
      // 
      // checkBoxSignal
      // 
      this.checkBoxSignal.AutoSize = true;
      this.checkBoxSignal.Checked = true;
      this.checkBoxSignal.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkBoxSignal.Location = new System.Drawing.Point(3, 6);
      this.checkBoxSignal.Name = "checkBoxSignal";
      this.checkBoxSignal.Size = new System.Drawing.Size(55, 17);
      this.checkBoxSignal.TabIndex = 0;
      this.checkBoxSignal.Text = "Signal";
      this.checkBoxSignal.UseVisualStyleBackColor = true;
      this.checkBoxSignal.CheckedChanged += new System.EventHandler(this.checkBoxOverviewSignalType_CheckedChanged);
      // 
      // label4
      // 
      this.label4.Location = new System.Drawing.Point(402, 7);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(272, 13);
      this.label4.TabIndex = 2;
      this.label4.Text = "(use datareader to identify calorimeter signal plot)";
      // 
      // plotCalorimeterSelector
      // 
      this.plotCalorimeterSelector.BackColor = System.Drawing.SystemColors.Window;
      this.plotCalorimeterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.Dark;
      this.plotCalorimeterSelector.DisableDisabledChannels = true;
      this.plotCalorimeterSelector.Location = new System.Drawing.Point(158, 4);
      this.plotCalorimeterSelector.Name = "plotCalorimeterSelector";
      this.plotCalorimeterSelector.SelectabilityCriterion = SelectabilityCriterion.Always;
      this.plotCalorimeterSelector.SelectedIndex = -1;
      this.plotCalorimeterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.MultipleMutable;
      this.plotCalorimeterSelector.Size = new System.Drawing.Size(226, 21);
      this.plotCalorimeterSelector.TabIndex = 0;
      this.plotCalorimeterSelector.Text = "multiCalControl1";
      this.plotCalorimeterSelector.SelectionChanged += new System.EventHandler(this.plotSelectionChanged);
      // 
      // signalsPage
      // 
      this.signalsPage.Controls.Add(this.signalStabilityCombo);
      this.signalsPage.Controls.Add(this.label27);
      this.signalsPage.Controls.Add(this.multiCalSignalsControl);
      this.signalsPage.Location = new System.Drawing.Point(4, 22);
      this.signalsPage.Name = "signalsPage";
      this.signalsPage.Size = new System.Drawing.Size(926, 574);
      this.signalsPage.TabIndex = 2;
      this.signalsPage.Text = "Signals";
      // 
      // signalStabilityCombo
      // 
      this.signalStabilityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.signalStabilityCombo.Location = new System.Drawing.Point(140, 10);
      this.signalStabilityCombo.Name = "signalStabilityCombo";
      this.signalStabilityCombo.Size = new System.Drawing.Size(121, 21);
      this.signalStabilityCombo.TabIndex = 51;
      this.signalStabilityCombo.SelectedIndexChanged += new System.EventHandler(this.signalStabilityCombo_SelectedIndexChanged);
      // 
      // label27
      // 
      this.label27.Location = new System.Drawing.Point(10, 14);
      this.label27.Name = "label27";
      this.label27.Size = new System.Drawing.Size(126, 16);
      this.label27.TabIndex = 50;
      this.label27.Text = "Indicate signal stability:";
      // 
      // multiCalSignalsControl
      // 
      this.multiCalSignalsControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.RaisedOuter;
      this.multiCalSignalsControl.ChannelsMargin = new System.Drawing.Size(2, 2);
      this.multiCalSignalsControl.ChannelTitleFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.multiCalSignalsControl.ConfigType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MiniCalGrouping.SixChAB;
      this.multiCalSignalsControl.FixSize = null;
      this.multiCalSignalsControl.IndicateSignalStability = GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Off;
      this.multiCalSignalsControl.InnerMargin = new System.Drawing.Size(4, 4);
      this.multiCalSignalsControl.Location = new System.Drawing.Point(10, 40);
      this.multiCalSignalsControl.Name = "multiCalSignalsControl";
      this.multiCalSignalsControl.OuterMargin = new System.Drawing.Size(4, 4);
      this.multiCalSignalsControl.Size = new System.Drawing.Size(669, 364);
      this.multiCalSignalsControl.TabIndex = 49;
      this.multiCalSignalsControl.Text = "multiCalSignalsControl1";
      // 
      // controlPage
      // 
      this.controlPage.Controls.Add(this.calorimeterSelector);
      this.controlPage.Controls.Add(this.labelPressureId);
      this.controlPage.Controls.Add(this.label8);
      this.controlPage.Controls.Add(this.controlPanel);
      this.controlPage.Location = new System.Drawing.Point(4, 22);
      this.controlPage.Name = "controlPage";
      this.controlPage.Size = new System.Drawing.Size(926, 574);
      this.controlPage.TabIndex = 1;
      this.controlPage.Text = "Control";
      // 
      // labelPressureId
      // 
      this.labelPressureId.Location = new System.Drawing.Point(356, 14);
      this.labelPressureId.Name = "labelPressureId";
      this.labelPressureId.Size = new System.Drawing.Size(184, 16);
      this.labelPressureId.TabIndex = 16;
      this.labelPressureId.Text = "Pressure sensor id:{0}";
      // 
      // calorimeterSelector
      // 
      this.calorimeterSelector.BackColor = System.Drawing.SystemColors.Window;
      this.calorimeterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.Dark;
      this.calorimeterSelector.DisableDisabledChannels = true;
      this.calorimeterSelector.Location = new System.Drawing.Point(166, 10);
      this.calorimeterSelector.Name = "calorimeterSelector";
      this.calorimeterSelector.SelectabilityCriterion = SelectabilityCriterion.Always;
      this.calorimeterSelector.SelectedIndex = -1;
      this.calorimeterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.MultipleMutable;
      this.calorimeterSelector.Size = new System.Drawing.Size(184, 21);
      this.calorimeterSelector.TabIndex = 1;
      this.calorimeterSelector.Text = "multiCalControl2";
      this.calorimeterSelector.SelectionChanged += new System.EventHandler(this.calorimeterSelector_selectionChanged);
      // 
      // label8
      // 
      this.label8.Location = new System.Drawing.Point(10, 14);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(178, 14);
      this.label8.TabIndex = 15;
      this.label8.Text = "Choose calorimeters to control:";
      // 
      // controlPanel
      // 
      this.controlPanel.Controls.Add(this.readonlyMsgLabel);
      this.controlPanel.Controls.Add(this.currentMeasurementType);
      this.controlPanel.Controls.Add(this.setMeasurementType);
      this.controlPanel.Controls.Add(this.groupHeaterPulse);
      this.controlPanel.Controls.Add(this.measurementType);
      this.controlPanel.Controls.Add(this.panelDynCorr);
      this.controlPanel.Controls.Add(this.panelHeatflow);
      this.controlPanel.Controls.Add(this.panelFeedback);
      this.controlPanel.Location = new System.Drawing.Point(26, 40);
      this.controlPanel.Name = "controlPanel";
      this.controlPanel.Size = new System.Drawing.Size(454, 514);
      this.controlPanel.TabIndex = 14;
      this.controlPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.controlPanel_Paint);
      // 
      // readonlyMsgLabel
      // 
      this.readonlyMsgLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.readonlyMsgLabel.Location = new System.Drawing.Point(0, 0);
      this.readonlyMsgLabel.Name = "readonlyMsgLabel";
      this.readonlyMsgLabel.Size = new System.Drawing.Size(454, 30);
      this.readonlyMsgLabel.TabIndex = 14;
      this.readonlyMsgLabel.Text = "You are not allowed to make changes to the following selected channel(s): Ch 34, C" +
          "h 35, Ch 36";
      // 
      // currentMeasurementType
      // 
      this.currentMeasurementType.Controls.Add(this.radioCurrFeedback);
      this.currentMeasurementType.Controls.Add(this.radioCurrDynCorr);
      this.currentMeasurementType.Controls.Add(this.radioCurrHeatFlow);
      this.currentMeasurementType.DataSetKey = null;
      this.currentMeasurementType.Location = new System.Drawing.Point(264, 30);
      this.currentMeasurementType.Name = "currentMeasurementType";
      this.currentMeasurementType.ReadOnlyDefault = true;
      this.currentMeasurementType.Size = new System.Drawing.Size(190, 88);
      this.currentMeasurementType.Subscribe = true;
      this.currentMeasurementType.TabIndex = 14;
      this.currentMeasurementType.TabStop = false;
      this.currentMeasurementType.Text = "Current measurement principle";
      this.currentMeasurementType.Undefined = false;
      this.currentMeasurementType.Value = 1;
      this.currentMeasurementType.CheckedChanged += new System.EventHandler(this.currentMeasurementType_CheckedChanged);
      // 
      // radioCurrFeedback
      // 
      this.radioCurrFeedback.AutoCheck = false;
      this.radioCurrFeedback.Location = new System.Drawing.Point(10, 62);
      this.radioCurrFeedback.Name = "radioCurrFeedback";
      this.radioCurrFeedback.Readonly = true;
      this.radioCurrFeedback.Size = new System.Drawing.Size(76, 16);
      this.radioCurrFeedback.TabIndex = 2;
      this.radioCurrFeedback.TabStop = true;
      this.radioCurrFeedback.Tag = "";
      this.radioCurrFeedback.Text = "Feedback";
      // 
      // radioCurrDynCorr
      // 
      this.radioCurrDynCorr.AutoCheck = false;
      this.radioCurrDynCorr.Location = new System.Drawing.Point(10, 40);
      this.radioCurrDynCorr.Name = "radioCurrDynCorr";
      this.radioCurrDynCorr.Readonly = true;
      this.radioCurrDynCorr.Size = new System.Drawing.Size(138, 16);
      this.radioCurrDynCorr.TabIndex = 1;
      this.radioCurrDynCorr.TabStop = true;
      this.radioCurrDynCorr.Tag = "";
      this.radioCurrDynCorr.Text = "Dynamically corrected";
      // 
      // radioCurrHeatFlow
      // 
      this.radioCurrHeatFlow.AutoCheck = false;
      this.radioCurrHeatFlow.Location = new System.Drawing.Point(10, 18);
      this.radioCurrHeatFlow.Name = "radioCurrHeatFlow";
      this.radioCurrHeatFlow.Readonly = true;
      this.radioCurrHeatFlow.Size = new System.Drawing.Size(76, 16);
      this.radioCurrHeatFlow.TabIndex = 0;
      this.radioCurrHeatFlow.Tag = "";
      this.radioCurrHeatFlow.Text = "Heat flow";
      // 
      // setMeasurementType
      // 
      this.setMeasurementType.Location = new System.Drawing.Point(210, 54);
      this.setMeasurementType.Name = "setMeasurementType";
      this.setMeasurementType.Size = new System.Drawing.Size(38, 26);
      this.setMeasurementType.TabIndex = 16;
      this.setMeasurementType.Text = "->";
      this.setMeasurementType.Click += new System.EventHandler(this.setMeasurementType_Click);
      // 
      // groupHeaterPulse
      // 
      this.groupHeaterPulse.Controls.Add(this.labelPulseTimeRemaining);
      this.groupHeaterPulse.Controls.Add(this.labelPulseTimeRemainingLabel);
      this.groupHeaterPulse.Controls.Add(this.editWouldBePower);
      this.groupHeaterPulse.Controls.Add(this.taggedRadioButton2);
      this.groupHeaterPulse.Controls.Add(this.taggedRadioButton1);
      this.groupHeaterPulse.Controls.Add(this.bnStaticCalibration);
      this.groupHeaterPulse.Controls.Add(this.label5);
      this.groupHeaterPulse.Controls.Add(this.pulseDuration);
      this.groupHeaterPulse.Controls.Add(this.label2);
      this.groupHeaterPulse.Controls.Add(this.pulsePower);
      this.groupHeaterPulse.Controls.Add(this.label1);
      this.groupHeaterPulse.DataSetKey = "persistentData.publicData.calibrationData.side";
      this.groupHeaterPulse.Location = new System.Drawing.Point(4, 118);
      this.groupHeaterPulse.Name = "groupHeaterPulse";
      this.groupHeaterPulse.ReadOnlyDefault = false;
      this.groupHeaterPulse.Size = new System.Drawing.Size(450, 152);
      this.groupHeaterPulse.TabIndex = 12;
      this.groupHeaterPulse.TabStop = false;
      this.groupHeaterPulse.Text = "Heater pulse";
      this.groupHeaterPulse.Undefined = false;
      this.groupHeaterPulse.Value = 0;
      // 
      // labelPulseTimeRemaining
      // 
      this.labelPulseTimeRemaining.Location = new System.Drawing.Point(342, 122);
      this.labelPulseTimeRemaining.Name = "labelPulseTimeRemaining";
      this.labelPulseTimeRemaining.Size = new System.Drawing.Size(92, 16);
      this.labelPulseTimeRemaining.TabIndex = 15;
      this.labelPulseTimeRemaining.Text = "00h00m00s";
      // 
      // labelPulseTimeRemainingLabel
      // 
      this.labelPulseTimeRemainingLabel.Location = new System.Drawing.Point(244, 122);
      this.labelPulseTimeRemainingLabel.Name = "labelPulseTimeRemainingLabel";
      this.labelPulseTimeRemainingLabel.Size = new System.Drawing.Size(92, 16);
      this.labelPulseTimeRemainingLabel.TabIndex = 14;
      this.labelPulseTimeRemainingLabel.Text = "Time remaining:";
      // 
      // editWouldBePower
      // 
      this.editWouldBePower.BackColor = System.Drawing.Color.Transparent;
      this.editWouldBePower.EditColor = System.Drawing.SystemColors.Control;
      this.editWouldBePower.Format = "#.###00";
      this.editWouldBePower.Location = new System.Drawing.Point(172, 16);
      this.editWouldBePower.Name = "editWouldBePower";
      this.editWouldBePower.ReadOnly = true;
      this.editWouldBePower.Size = new System.Drawing.Size(60, 20);
      this.editWouldBePower.TabIndex = 8;
      this.editWouldBePower.UsePrefix = true;
      this.editWouldBePower.WantedUnit = "W";
      // 
      // taggedRadioButton2
      // 
      this.taggedRadioButton2.AutoCheck = false;
      this.taggedRadioButton2.Location = new System.Drawing.Point(80, 84);
      this.taggedRadioButton2.Name = "taggedRadioButton2";
      this.taggedRadioButton2.Readonly = false;
      this.taggedRadioButton2.Size = new System.Drawing.Size(34, 16);
      this.taggedRadioButton2.TabIndex = 7;
      this.taggedRadioButton2.Tag = 1;
      this.taggedRadioButton2.Text = "B";
      // 
      // taggedRadioButton1
      // 
      this.taggedRadioButton1.AutoCheck = false;
      this.taggedRadioButton1.Checked = true;
      this.taggedRadioButton1.Location = new System.Drawing.Point(80, 64);
      this.taggedRadioButton1.Name = "taggedRadioButton1";
      this.taggedRadioButton1.Readonly = false;
      this.taggedRadioButton1.Size = new System.Drawing.Size(50, 16);
      this.taggedRadioButton1.TabIndex = 6;
      this.taggedRadioButton1.TabStop = true;
      this.taggedRadioButton1.Tag = 0;
      this.taggedRadioButton1.Text = "A";
      // 
      // bnStaticCalibration
      // 
      this.bnStaticCalibration.Location = new System.Drawing.Point(44, 118);
      this.bnStaticCalibration.Name = "bnStaticCalibration";
      this.bnStaticCalibration.Size = new System.Drawing.Size(160, 23);
      this.bnStaticCalibration.TabIndex = 0;
      this.bnStaticCalibration.Text = "Start heater pulse";
      this.bnStaticCalibration.Click += new System.EventHandler(this.staticCalibration_click);
      // 
      // label5
      // 
      this.label5.Location = new System.Drawing.Point(10, 64);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(50, 14);
      this.label5.TabIndex = 4;
      this.label5.Text = "Side:";
      // 
      // pulseDuration
      // 
      this.pulseDuration.AllowFocus = false;
      this.pulseDuration.BackColor = System.Drawing.Color.Transparent;
      this.pulseDuration.DataSetKey = "persistentData.publicData.calibrationData.duration";
      this.pulseDuration.EditColor = System.Drawing.SystemColors.Window;
      this.pulseDuration.EditFormat = "##m##s";
      this.pulseDuration.ExtractValueUnit = false;
      this.pulseDuration.Format = "##m##s";
      this.pulseDuration.Location = new System.Drawing.Point(80, 40);
      this.pulseDuration.Name = "pulseDuration";
      this.pulseDuration.ParsePrefix = false;
      this.pulseDuration.ParseRelativeTime = true;
      this.pulseDuration.ReadOnlyDefault = false;
      this.pulseDuration.Size = new System.Drawing.Size(60, 20);
      this.pulseDuration.TabIndex = 5;
      this.pulseDuration.TabStop = false;
      this.pulseDuration.TextChanged += new System.EventHandler(this.pulseTextChanged);
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(10, 42);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(50, 14);
      this.label2.TabIndex = 3;
      this.label2.Text = "Duration:";
      // 
      // pulsePower
      // 
      this.pulsePower.AllowFocus = false;
      this.pulsePower.BackColor = System.Drawing.Color.Transparent;
      this.pulsePower.DataSetKey = "persistentData.publicData.calibrationData.power";
      this.pulsePower.EditColor = System.Drawing.SystemColors.Window;
      this.pulsePower.Format = "#.###00";
      this.pulsePower.Location = new System.Drawing.Point(80, 16);
      this.pulsePower.Name = "pulsePower";
      this.pulsePower.ReadOnlyDefault = false;
      this.pulsePower.Size = new System.Drawing.Size(60, 20);
      this.pulsePower.TabIndex = 2;
      this.pulsePower.TabStop = false;
      this.pulsePower.UsePrefix = true;
      this.pulsePower.TextChanged += new System.EventHandler(this.pulseTextChanged);
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(10, 18);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(42, 14);
      this.label1.TabIndex = 1;
      this.label1.Text = "Power:";
      // 
      // measurementType
      // 
      this.measurementType.Controls.Add(this.radioSetFeedback);
      this.measurementType.Controls.Add(this.radioSetDynCorr);
      this.measurementType.Controls.Add(this.radioSetHeatFlow);
      this.measurementType.DataSetKey = null;
      this.measurementType.Location = new System.Drawing.Point(4, 30);
      this.measurementType.Name = "measurementType";
      this.measurementType.ReadOnlyDefault = false;
      this.measurementType.Size = new System.Drawing.Size(190, 86);
      this.measurementType.Subscribe = true;
      this.measurementType.TabIndex = 15;
      this.measurementType.TabStop = false;
      this.measurementType.Text = "Set measurement principle";
      this.measurementType.Undefined = false;
      this.measurementType.Value = 1;
      // 
      // radioSetFeedback
      // 
      this.radioSetFeedback.AutoCheck = false;
      this.radioSetFeedback.Location = new System.Drawing.Point(10, 62);
      this.radioSetFeedback.Name = "radioSetFeedback";
      this.radioSetFeedback.Readonly = false;
      this.radioSetFeedback.Size = new System.Drawing.Size(76, 16);
      this.radioSetFeedback.TabIndex = 2;
      this.radioSetFeedback.TabStop = true;
      this.radioSetFeedback.Tag = "";
      this.radioSetFeedback.Text = "Feedback";
      // 
      // radioSetDynCorr
      // 
      this.radioSetDynCorr.AutoCheck = false;
      this.radioSetDynCorr.Location = new System.Drawing.Point(10, 40);
      this.radioSetDynCorr.Name = "radioSetDynCorr";
      this.radioSetDynCorr.Readonly = false;
      this.radioSetDynCorr.Size = new System.Drawing.Size(148, 16);
      this.radioSetDynCorr.TabIndex = 1;
      this.radioSetDynCorr.TabStop = true;
      this.radioSetDynCorr.Tag = "";
      this.radioSetDynCorr.Text = "Dynamically corrected";
      // 
      // radioSetHeatFlow
      // 
      this.radioSetHeatFlow.AutoCheck = false;
      this.radioSetHeatFlow.Location = new System.Drawing.Point(10, 18);
      this.radioSetHeatFlow.Name = "radioSetHeatFlow";
      this.radioSetHeatFlow.Readonly = false;
      this.radioSetHeatFlow.Size = new System.Drawing.Size(76, 16);
      this.radioSetHeatFlow.TabIndex = 0;
      this.radioSetHeatFlow.Tag = "";
      this.radioSetHeatFlow.Text = "Heat flow";
      // 
      // panelDynCorr
      // 
      this.panelDynCorr.Controls.Add(this.groupBox2);
      this.panelDynCorr.Location = new System.Drawing.Point(0, 270);
      this.panelDynCorr.Name = "panelDynCorr";
      this.panelDynCorr.Size = new System.Drawing.Size(454, 224);
      this.panelDynCorr.TabIndex = 18;
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.buttonCalibrateFullDynamics);
      this.groupBox2.Controls.Add(this.buttonCalibrateTimeConstants);
      this.groupBox2.Controls.Add(this.editTau1MulTau2);
      this.groupBox2.Controls.Add(this.editTau1PlusTau2);
      this.groupBox2.Controls.Add(this.label17);
      this.groupBox2.Controls.Add(this.richTextLabel4);
      this.groupBox2.Controls.Add(this.richTextLabel2);
      this.groupBox2.Controls.Add(this.editOffsetDynCorr);
      this.groupBox2.Controls.Add(this.label13);
      this.groupBox2.Controls.Add(this.label14);
      this.groupBox2.Controls.Add(this.label15);
      this.groupBox2.Controls.Add(this.dateTimeLastGainCalibrationDynCorr);
      this.groupBox2.Controls.Add(this.label16);
      this.groupBox2.Controls.Add(this.editGainDynCorr);
      this.groupBox2.Controls.Add(this.labelRawDynCalTimeRemaining);
      this.groupBox2.Controls.Add(this.labelRawDynCalTimeRemainingLabel);
      this.groupBox2.Location = new System.Drawing.Point(4, 2);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(450, 206);
      this.groupBox2.TabIndex = 14;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Dynamic calibration";
      // 
      // buttonCalibrateFullDynamics
      // 
      this.buttonCalibrateFullDynamics.Location = new System.Drawing.Point(42, 170);
      this.buttonCalibrateFullDynamics.Name = "buttonCalibrateFullDynamics";
      this.buttonCalibrateFullDynamics.Size = new System.Drawing.Size(228, 23);
      this.buttonCalibrateFullDynamics.TabIndex = 20;
      this.buttonCalibrateFullDynamics.Text = "Perform full dynamic calibration";
      this.buttonCalibrateFullDynamics.Click += new System.EventHandler(this.buttonCalibrateFullDynamics_Click);
      // 
      // buttonCalibrateTimeConstants
      // 
      this.buttonCalibrateTimeConstants.Location = new System.Drawing.Point(42, 140);
      this.buttonCalibrateTimeConstants.Name = "buttonCalibrateTimeConstants";
      this.buttonCalibrateTimeConstants.Size = new System.Drawing.Size(228, 23);
      this.buttonCalibrateTimeConstants.TabIndex = 19;
      this.buttonCalibrateTimeConstants.Text = "Perform time-constant calibration (quicker)";
      this.buttonCalibrateTimeConstants.Click += new System.EventHandler(this.buttonCalibrateTimeConstants_Click);
      // 
      // editTau1MulTau2
      // 
      this.editTau1MulTau2.BackColor = System.Drawing.Color.Transparent;
      this.editTau1MulTau2.DataSetKey = null;
      this.editTau1MulTau2.EditColor = System.Drawing.SystemColors.Control;
      this.editTau1MulTau2.Format = "##.00";
      this.editTau1MulTau2.Location = new System.Drawing.Point(244, 112);
      this.editTau1MulTau2.Name = "editTau1MulTau2";
      this.editTau1MulTau2.ParsePrefix = false;
      this.editTau1MulTau2.ReadOnlyDefault = true;
      this.editTau1MulTau2.Size = new System.Drawing.Size(62, 20);
      this.editTau1MulTau2.Subscribe = true;
      this.editTau1MulTau2.TabIndex = 17;
      this.editTau1MulTau2.TabStop = false;
      // 
      // editTau1PlusTau2
      // 
      this.editTau1PlusTau2.BackColor = System.Drawing.Color.Transparent;
      this.editTau1PlusTau2.DataSetKey = null;
      this.editTau1PlusTau2.EditColor = System.Drawing.SystemColors.Control;
      this.editTau1PlusTau2.Format = "##.00";
      this.editTau1PlusTau2.Location = new System.Drawing.Point(88, 112);
      this.editTau1PlusTau2.Name = "editTau1PlusTau2";
      this.editTau1PlusTau2.ParsePrefix = false;
      this.editTau1PlusTau2.ReadOnlyDefault = true;
      this.editTau1PlusTau2.Size = new System.Drawing.Size(62, 20);
      this.editTau1PlusTau2.Subscribe = true;
      this.editTau1PlusTau2.TabIndex = 18;
      this.editTau1PlusTau2.TabStop = false;
      // 
      // label17
      // 
      this.label17.Location = new System.Drawing.Point(10, 90);
      this.label17.Name = "label17";
      this.label17.Size = new System.Drawing.Size(310, 18);
      this.label17.TabIndex = 14;
      this.label17.Text = "Calibration results (used when correcting dynamically):";
      // 
      // richTextLabel4
      // 
      this.richTextLabel4.Location = new System.Drawing.Point(30, 112);
      this.richTextLabel4.Name = "richTextLabel4";
      this.richTextLabel4.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
      this.richTextLabel4.Size = new System.Drawing.Size(40, 16);
      this.richTextLabel4.TabIndex = 15;
      // 
      // richTextLabel2
      // 
      this.richTextLabel2.Location = new System.Drawing.Point(184, 112);
      this.richTextLabel2.Name = "richTextLabel2";
      this.richTextLabel2.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
      this.richTextLabel2.Size = new System.Drawing.Size(40, 16);
      this.richTextLabel2.TabIndex = 16;
      // 
      // editOffsetDynCorr
      // 
      this.editOffsetDynCorr.BackColor = System.Drawing.Color.Transparent;
      this.editOffsetDynCorr.DataSetKey = null;
      this.editOffsetDynCorr.EditColor = System.Drawing.SystemColors.Control;
      this.editOffsetDynCorr.Format = "0.000##";
      this.editOffsetDynCorr.Location = new System.Drawing.Point(246, 64);
      this.editOffsetDynCorr.Name = "editOffsetDynCorr";
      this.editOffsetDynCorr.ReadOnlyDefault = true;
      this.editOffsetDynCorr.Size = new System.Drawing.Size(62, 20);
      this.editOffsetDynCorr.Subscribe = true;
      this.editOffsetDynCorr.TabIndex = 7;
      this.editOffsetDynCorr.TabStop = false;
      this.editOffsetDynCorr.UsePrefix = true;
      this.editOffsetDynCorr.WantedUnit = "W";
      // 
      // label13
      // 
      this.label13.Location = new System.Drawing.Point(186, 66);
      this.label13.Name = "label13";
      this.label13.Size = new System.Drawing.Size(48, 18);
      this.label13.TabIndex = 5;
      this.label13.Text = "Offset:";
      // 
      // label14
      // 
      this.label14.Location = new System.Drawing.Point(30, 66);
      this.label14.Name = "label14";
      this.label14.Size = new System.Drawing.Size(48, 14);
      this.label14.TabIndex = 6;
      this.label14.Text = "Gain:";
      // 
      // label15
      // 
      this.label15.Location = new System.Drawing.Point(10, 44);
      this.label15.Name = "label15";
      this.label15.Size = new System.Drawing.Size(310, 18);
      this.label15.TabIndex = 0;
      this.label15.Text = "Calibration results:";
      // 
      // dateTimeLastGainCalibrationDynCorr
      // 
      this.dateTimeLastGainCalibrationDynCorr.DataSetKey = null;
      this.dateTimeLastGainCalibrationDynCorr.DefaultPrefix = null;
      this.dateTimeLastGainCalibrationDynCorr.Location = new System.Drawing.Point(232, 24);
      this.dateTimeLastGainCalibrationDynCorr.Name = "dateTimeLastGainCalibrationDynCorr";
      this.dateTimeLastGainCalibrationDynCorr.Size = new System.Drawing.Size(144, 18);
      this.dateTimeLastGainCalibrationDynCorr.Subscribe = true;
      this.dateTimeLastGainCalibrationDynCorr.TabIndex = 4;
      this.dateTimeLastGainCalibrationDynCorr.Text = "Jan 01, 1970 1:02:03";
      this.dateTimeLastGainCalibrationDynCorr.Undefined = false;
      this.dateTimeLastGainCalibrationDynCorr.Value = 123.456789D;
      this.dateTimeLastGainCalibrationDynCorr.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
      // 
      // label16
      // 
      this.label16.Location = new System.Drawing.Point(10, 24);
      this.label16.Name = "label16";
      this.label16.Size = new System.Drawing.Size(190, 16);
      this.label16.TabIndex = 1;
      this.label16.Text = "Last gain calibration performed:";
      // 
      // editGainDynCorr
      // 
      this.editGainDynCorr.BackColor = System.Drawing.Color.Transparent;
      this.editGainDynCorr.DataSetKey = null;
      this.editGainDynCorr.EditColor = System.Drawing.SystemColors.Control;
      this.editGainDynCorr.Format = "0.####";
      this.editGainDynCorr.Location = new System.Drawing.Point(90, 64);
      this.editGainDynCorr.Name = "editGainDynCorr";
      this.editGainDynCorr.ParsePrefix = false;
      this.editGainDynCorr.ReadOnlyDefault = true;
      this.editGainDynCorr.Size = new System.Drawing.Size(62, 20);
      this.editGainDynCorr.Subscribe = true;
      this.editGainDynCorr.TabIndex = 10;
      this.editGainDynCorr.TabStop = false;
      // 
      // labelRawDynCalTimeRemaining
      // 
      this.labelRawDynCalTimeRemaining.Location = new System.Drawing.Point(354, 158);
      this.labelRawDynCalTimeRemaining.Name = "labelRawDynCalTimeRemaining";
      this.labelRawDynCalTimeRemaining.Size = new System.Drawing.Size(92, 16);
      this.labelRawDynCalTimeRemaining.TabIndex = 22;
      this.labelRawDynCalTimeRemaining.Text = "00h00m00s";
      // 
      // labelRawDynCalTimeRemainingLabel
      // 
      this.labelRawDynCalTimeRemainingLabel.Location = new System.Drawing.Point(276, 158);
      this.labelRawDynCalTimeRemainingLabel.Name = "labelRawDynCalTimeRemainingLabel";
      this.labelRawDynCalTimeRemainingLabel.Size = new System.Drawing.Size(92, 16);
      this.labelRawDynCalTimeRemainingLabel.TabIndex = 21;
      this.labelRawDynCalTimeRemainingLabel.Text = "Time remaining:";
      // 
      // panelHeatflow
      // 
      this.panelHeatflow.Controls.Add(this.groupBox1);
      this.panelHeatflow.Location = new System.Drawing.Point(0, 270);
      this.panelHeatflow.Name = "panelHeatflow";
      this.panelHeatflow.Size = new System.Drawing.Size(454, 224);
      this.panelHeatflow.TabIndex = 17;
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.labelGainCalTimeRemaining);
      this.groupBox1.Controls.Add(this.labelGainCalTimeRemainingLabel);
      this.groupBox1.Controls.Add(this.buttonCalibrateGain);
      this.groupBox1.Controls.Add(this.editOffset);
      this.groupBox1.Controls.Add(this.label6);
      this.groupBox1.Controls.Add(this.label7);
      this.groupBox1.Controls.Add(this.label10);
      this.groupBox1.Controls.Add(this.dateTimeLabelTimeCalibration);
      this.groupBox1.Controls.Add(this.label11);
      this.groupBox1.Controls.Add(this.editGain);
      this.groupBox1.Location = new System.Drawing.Point(4, 2);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(450, 132);
      this.groupBox1.TabIndex = 13;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Gain calibration";
      // 
      // labelGainCalTimeRemaining
      // 
      this.labelGainCalTimeRemaining.Location = new System.Drawing.Point(342, 98);
      this.labelGainCalTimeRemaining.Name = "labelGainCalTimeRemaining";
      this.labelGainCalTimeRemaining.Size = new System.Drawing.Size(92, 16);
      this.labelGainCalTimeRemaining.TabIndex = 13;
      this.labelGainCalTimeRemaining.Text = "00h00m00s";
      // 
      // labelGainCalTimeRemainingLabel
      // 
      this.labelGainCalTimeRemainingLabel.Location = new System.Drawing.Point(244, 98);
      this.labelGainCalTimeRemainingLabel.Name = "labelGainCalTimeRemainingLabel";
      this.labelGainCalTimeRemainingLabel.Size = new System.Drawing.Size(92, 16);
      this.labelGainCalTimeRemainingLabel.TabIndex = 12;
      this.labelGainCalTimeRemainingLabel.Text = "Time remaining:";
      // 
      // buttonCalibrateGain
      // 
      this.buttonCalibrateGain.Location = new System.Drawing.Point(44, 94);
      this.buttonCalibrateGain.Name = "buttonCalibrateGain";
      this.buttonCalibrateGain.Size = new System.Drawing.Size(160, 23);
      this.buttonCalibrateGain.TabIndex = 11;
      this.buttonCalibrateGain.Text = "Perform gain calibration";
      this.buttonCalibrateGain.Click += new System.EventHandler(this.buttonCalibrateGain_Click);
      // 
      // editOffset
      // 
      this.editOffset.BackColor = System.Drawing.Color.Transparent;
      this.editOffset.DataSetKey = null;
      this.editOffset.EditColor = System.Drawing.SystemColors.Control;
      this.editOffset.Format = "0.000##";
      this.editOffset.Location = new System.Drawing.Point(246, 64);
      this.editOffset.Name = "editOffset";
      this.editOffset.ReadOnlyDefault = true;
      this.editOffset.Size = new System.Drawing.Size(62, 20);
      this.editOffset.Subscribe = true;
      this.editOffset.TabIndex = 7;
      this.editOffset.TabStop = false;
      this.editOffset.UsePrefix = true;
      this.editOffset.WantedUnit = "W";
      // 
      // label6
      // 
      this.label6.Location = new System.Drawing.Point(186, 66);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(48, 18);
      this.label6.TabIndex = 5;
      this.label6.Text = "Offset:";
      // 
      // label7
      // 
      this.label7.Location = new System.Drawing.Point(30, 66);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(48, 14);
      this.label7.TabIndex = 6;
      this.label7.Text = "Gain:";
      // 
      // label10
      // 
      this.label10.Location = new System.Drawing.Point(10, 44);
      this.label10.Name = "label10";
      this.label10.Size = new System.Drawing.Size(310, 18);
      this.label10.TabIndex = 0;
      this.label10.Text = "Calibration results:";
      // 
      // dateTimeLabelTimeCalibration
      // 
      this.dateTimeLabelTimeCalibration.DataSetKey = null;
      this.dateTimeLabelTimeCalibration.DefaultPrefix = null;
      this.dateTimeLabelTimeCalibration.Location = new System.Drawing.Point(232, 24);
      this.dateTimeLabelTimeCalibration.Name = "dateTimeLabelTimeCalibration";
      this.dateTimeLabelTimeCalibration.Size = new System.Drawing.Size(144, 18);
      this.dateTimeLabelTimeCalibration.Subscribe = true;
      this.dateTimeLabelTimeCalibration.TabIndex = 4;
      this.dateTimeLabelTimeCalibration.Text = "Jan 01, 1970 1:02:03";
      this.dateTimeLabelTimeCalibration.Undefined = false;
      this.dateTimeLabelTimeCalibration.Value = 123.456789D;
      this.dateTimeLabelTimeCalibration.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
      // 
      // label11
      // 
      this.label11.Location = new System.Drawing.Point(10, 24);
      this.label11.Name = "label11";
      this.label11.Size = new System.Drawing.Size(190, 16);
      this.label11.TabIndex = 1;
      this.label11.Text = "Last gain calibration performed:";
      // 
      // editGain
      // 
      this.editGain.BackColor = System.Drawing.Color.Transparent;
      this.editGain.DataSetKey = null;
      this.editGain.EditColor = System.Drawing.SystemColors.Control;
      this.editGain.Format = "0.####";
      this.editGain.Location = new System.Drawing.Point(90, 64);
      this.editGain.Name = "editGain";
      this.editGain.ParsePrefix = false;
      this.editGain.ReadOnlyDefault = true;
      this.editGain.Size = new System.Drawing.Size(62, 20);
      this.editGain.Subscribe = true;
      this.editGain.TabIndex = 10;
      this.editGain.TabStop = false;
      // 
      // panelFeedback
      // 
      this.panelFeedback.Controls.Add(this.groupBox3);
      this.panelFeedback.Controls.Add(this.subscriberGroup2);
      this.panelFeedback.Controls.Add(this.setCounterPowerButton);
      this.panelFeedback.Controls.Add(this.subscriberGroup4);
      this.panelFeedback.Location = new System.Drawing.Point(0, 270);
      this.panelFeedback.Name = "panelFeedback";
      this.panelFeedback.Size = new System.Drawing.Size(454, 224);
      this.panelFeedback.TabIndex = 19;
      // 
      // groupBox3
      // 
      this.groupBox3.Controls.Add(this.label9);
      this.groupBox3.Controls.Add(this.label12);
      this.groupBox3.Controls.Add(this.button1);
      this.groupBox3.Controls.Add(this.editOffsetFeedback);
      this.groupBox3.Controls.Add(this.label18);
      this.groupBox3.Controls.Add(this.label19);
      this.groupBox3.Controls.Add(this.label20);
      this.groupBox3.Controls.Add(this.dateTimeLastGainCalibrationFeedback);
      this.groupBox3.Controls.Add(this.label21);
      this.groupBox3.Controls.Add(this.editGainFeedback);
      this.groupBox3.Location = new System.Drawing.Point(4, 2);
      this.groupBox3.Name = "groupBox3";
      this.groupBox3.Size = new System.Drawing.Size(450, 132);
      this.groupBox3.TabIndex = 14;
      this.groupBox3.TabStop = false;
      this.groupBox3.Text = "Feedback calibration";
      // 
      // label9
      // 
      this.label9.Location = new System.Drawing.Point(342, 98);
      this.label9.Name = "label9";
      this.label9.Size = new System.Drawing.Size(92, 16);
      this.label9.TabIndex = 13;
      this.label9.Text = "00h00m00s";
      // 
      // label12
      // 
      this.label12.Location = new System.Drawing.Point(244, 98);
      this.label12.Name = "label12";
      this.label12.Size = new System.Drawing.Size(92, 16);
      this.label12.TabIndex = 12;
      this.label12.Text = "Time remaining:";
      // 
      // button1
      // 
      this.button1.Enabled = false;
      this.button1.ForeColor = System.Drawing.SystemColors.ControlDark;
      this.button1.Location = new System.Drawing.Point(44, 94);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(160, 23);
      this.button1.TabIndex = 11;
      this.button1.Text = "Perform gain calibration";
      // 
      // editOffsetFeedback
      // 
      this.editOffsetFeedback.BackColor = System.Drawing.Color.Transparent;
      this.editOffsetFeedback.DataSetKey = null;
      this.editOffsetFeedback.EditColor = System.Drawing.SystemColors.Control;
      this.editOffsetFeedback.Format = "0.000##";
      this.editOffsetFeedback.Location = new System.Drawing.Point(246, 64);
      this.editOffsetFeedback.Name = "editOffsetFeedback";
      this.editOffsetFeedback.ReadOnlyDefault = true;
      this.editOffsetFeedback.Size = new System.Drawing.Size(62, 20);
      this.editOffsetFeedback.Subscribe = true;
      this.editOffsetFeedback.TabIndex = 7;
      this.editOffsetFeedback.TabStop = false;
      this.editOffsetFeedback.UsePrefix = true;
      this.editOffsetFeedback.WantedUnit = "W";
      // 
      // label18
      // 
      this.label18.Location = new System.Drawing.Point(186, 66);
      this.label18.Name = "label18";
      this.label18.Size = new System.Drawing.Size(48, 18);
      this.label18.TabIndex = 5;
      this.label18.Text = "Offset:";
      // 
      // label19
      // 
      this.label19.Location = new System.Drawing.Point(30, 66);
      this.label19.Name = "label19";
      this.label19.Size = new System.Drawing.Size(48, 14);
      this.label19.TabIndex = 6;
      this.label19.Text = "Gain:";
      // 
      // label20
      // 
      this.label20.Location = new System.Drawing.Point(10, 44);
      this.label20.Name = "label20";
      this.label20.Size = new System.Drawing.Size(310, 18);
      this.label20.TabIndex = 0;
      this.label20.Text = "Calibration results:";
      // 
      // dateTimeLastGainCalibrationFeedback
      // 
      this.dateTimeLastGainCalibrationFeedback.DataSetKey = null;
      this.dateTimeLastGainCalibrationFeedback.DefaultPrefix = null;
      this.dateTimeLastGainCalibrationFeedback.Location = new System.Drawing.Point(232, 24);
      this.dateTimeLastGainCalibrationFeedback.Name = "dateTimeLastGainCalibrationFeedback";
      this.dateTimeLastGainCalibrationFeedback.Size = new System.Drawing.Size(144, 18);
      this.dateTimeLastGainCalibrationFeedback.Subscribe = true;
      this.dateTimeLastGainCalibrationFeedback.TabIndex = 4;
      this.dateTimeLastGainCalibrationFeedback.Text = "Jan 01, 1970 1:02:03";
      this.dateTimeLastGainCalibrationFeedback.Undefined = false;
      this.dateTimeLastGainCalibrationFeedback.Value = 123.456789D;
      this.dateTimeLastGainCalibrationFeedback.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
      // 
      // label21
      // 
      this.label21.Location = new System.Drawing.Point(10, 24);
      this.label21.Name = "label21";
      this.label21.Size = new System.Drawing.Size(190, 16);
      this.label21.TabIndex = 1;
      this.label21.Text = "Last gain calibration performed:";
      // 
      // editGainFeedback
      // 
      this.editGainFeedback.BackColor = System.Drawing.Color.Transparent;
      this.editGainFeedback.DataSetKey = null;
      this.editGainFeedback.EditColor = System.Drawing.SystemColors.Control;
      this.editGainFeedback.Format = "0.####";
      this.editGainFeedback.Location = new System.Drawing.Point(90, 64);
      this.editGainFeedback.Name = "editGainFeedback";
      this.editGainFeedback.ParsePrefix = false;
      this.editGainFeedback.ReadOnlyDefault = true;
      this.editGainFeedback.Size = new System.Drawing.Size(62, 20);
      this.editGainFeedback.Subscribe = true;
      this.editGainFeedback.TabIndex = 10;
      this.editGainFeedback.TabStop = false;
      // 
      // subscriberGroup2
      // 
      this.subscriberGroup2.Controls.Add(this.counterPower);
      this.subscriberGroup2.Controls.Add(this.label41);
      this.subscriberGroup2.DataSetKey = null;
      this.subscriberGroup2.Location = new System.Drawing.Point(4, 136);
      this.subscriberGroup2.Name = "subscriberGroup2";
      this.subscriberGroup2.ReadOnlyDefault = false;
      this.subscriberGroup2.Size = new System.Drawing.Size(192, 48);
      this.subscriberGroup2.TabIndex = 3;
      this.subscriberGroup2.TabStop = false;
      this.subscriberGroup2.Text = "Set counter power";
      this.subscriberGroup2.Undefined = false;
      this.subscriberGroup2.Value = 0;
      // 
      // counterPower
      // 
      this.counterPower.AllowFocus = false;
      this.counterPower.BackColor = System.Drawing.Color.Transparent;
      this.counterPower.DataSetKey = null;
      this.counterPower.EditColor = System.Drawing.SystemColors.Window;
      this.counterPower.Format = "0.000##";
      this.counterPower.Location = new System.Drawing.Point(64, 18);
      this.counterPower.Name = "counterPower";
      this.counterPower.ReadOnlyDefault = false;
      this.counterPower.Size = new System.Drawing.Size(70, 20);
      this.counterPower.Subscribe = true;
      this.counterPower.TabIndex = 1;
      this.counterPower.TabStop = false;
      this.counterPower.UsePrefix = true;
      this.counterPower.WantedUnit = "W";
      // 
      // label41
      // 
      this.label41.Location = new System.Drawing.Point(10, 20);
      this.label41.Name = "label41";
      this.label41.Size = new System.Drawing.Size(56, 14);
      this.label41.TabIndex = 0;
      this.label41.Text = "Heat flow";
      // 
      // setCounterPowerButton
      // 
      this.setCounterPowerButton.Location = new System.Drawing.Point(210, 152);
      this.setCounterPowerButton.Name = "setCounterPowerButton";
      this.setCounterPowerButton.Size = new System.Drawing.Size(40, 24);
      this.setCounterPowerButton.TabIndex = 5;
      this.setCounterPowerButton.Text = "->";
      this.setCounterPowerButton.Click += new System.EventHandler(this.setCounterPowerButton_Click);
      // 
      // subscriberGroup4
      // 
      this.subscriberGroup4.Controls.Add(this.currentCounterPower);
      this.subscriberGroup4.Controls.Add(this.label44);
      this.subscriberGroup4.DataSetKey = null;
      this.subscriberGroup4.Location = new System.Drawing.Point(264, 136);
      this.subscriberGroup4.Name = "subscriberGroup4";
      this.subscriberGroup4.ReadOnlyDefault = false;
      this.subscriberGroup4.Size = new System.Drawing.Size(190, 50);
      this.subscriberGroup4.TabIndex = 4;
      this.subscriberGroup4.TabStop = false;
      this.subscriberGroup4.Text = "Current counter power";
      this.subscriberGroup4.Undefined = false;
      this.subscriberGroup4.Value = 0;
      // 
      // currentCounterPower
      // 
      this.currentCounterPower.AllowFocus = false;
      this.currentCounterPower.BackColor = System.Drawing.Color.Transparent;
      this.currentCounterPower.DataSetKey = null;
      this.currentCounterPower.EditColor = System.Drawing.SystemColors.Control;
      this.currentCounterPower.Format = "0.000##";
      this.currentCounterPower.Location = new System.Drawing.Point(64, 18);
      this.currentCounterPower.Name = "currentCounterPower";
      this.currentCounterPower.ReadOnlyDefault = false;
      this.currentCounterPower.Size = new System.Drawing.Size(68, 20);
      this.currentCounterPower.Subscribe = true;
      this.currentCounterPower.TabIndex = 2;
      this.currentCounterPower.TabStop = false;
      this.currentCounterPower.UsePrefix = true;
      this.currentCounterPower.WantedUnit = "W";
      // 
      // label44
      // 
      this.label44.Location = new System.Drawing.Point(10, 20);
      this.label44.Name = "label44";
      this.label44.Size = new System.Drawing.Size(70, 14);
      this.label44.TabIndex = 0;
      this.label44.Text = "Heat flow";
      // 
      // MultiCalorimeterControlForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(934, 600);
      this.Controls.Add(this.tabControl);
      this.Name = "MultiCalorimeterControlForm";
      this.Text = "MultiCalorimeterControlForm";
      this.tabControl.ResumeLayout(false);
      this.infoPage.ResumeLayout(false);
      this.infoPanel.ResumeLayout(false);
      this.panelOverviewCurveTypeSelector.ResumeLayout(false);
      this.panelOverviewCurveTypeSelector.PerformLayout();
      this.signalsPage.ResumeLayout(false);
      this.controlPage.ResumeLayout(false);
      this.controlPanel.ResumeLayout(false);
      this.currentMeasurementType.ResumeLayout(false);
      this.groupHeaterPulse.ResumeLayout(false);
      this.measurementType.ResumeLayout(false);
      this.panelDynCorr.ResumeLayout(false);
      this.groupBox2.ResumeLayout(false);
      this.panelHeatflow.ResumeLayout(false);
      this.groupBox1.ResumeLayout(false);
      this.panelFeedback.ResumeLayout(false);
      this.groupBox3.ResumeLayout(false);
      this.subscriberGroup2.ResumeLayout(false);
      this.subscriberGroup4.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion


    /// <summary>
    /// Starts or aborts heat-flow gain calibration on each selected channel, with the choice fixed
    /// by isADCalibrateAbort before the loop.
    /// </summary>
    private void buttonCalibrateGain_Click(object sender, EventArgs e) {
      int[] calorimeterIndices = calorimeterSelector.getSelectedIndices();

      if (calorimeterIndices == null || calorimeterIndices.Length == 0) {
        MessageBox.Show(LabAssistantResources.GetDefaultString("tam2MultiCalMustSelectChannel"));
        return;
      }

      bool abortADCalibration = this.isADCalibrateAbort;
      try {
        for (int i = 0; i < calorimeterIndices.Length; i++) {
          if (abortADCalibration) {
            device.StopHeatFlowGainCalibration(calorimeterIndices[i]);
          } else {
            device.StartHeatFlowGainCalibration(calorimeterIndices[i], false, true);
          }
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    /// <summary>
    /// Needed because UpdateControlForm ignores calls while another tab is visible, so entering the
    /// control page must refresh it.
    /// </summary>
    private void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
      if (tabControl.SelectedTab == this.controlPage)
        UpdateControlForm();
    }

    private void signalStabilityCombo_SelectedIndexChanged(object sender, EventArgs e) {
      // The fourth combo item is a plain string, so it fails the cast and switches the indicator
      // Off.
      StabilityEntry stabEntry = signalStabilityCombo.SelectedItem as StabilityEntry;
      SignalConditionsLevel strongest;
      if (stabEntry != null)
        strongest = stabEntry.Level;
      else
        strongest = SignalConditionsLevel.Off;
      this.multiCalSignalsControl.IndicateSignalStability = strongest;
    }

    private void setMeasurementType_Click(object sender, EventArgs e) {
      try {
        if (this.measurementType.Undefined)
          return;
        // The group's Value is the Tag of the checked radio button, which the constructor set to
        // the enum's integer value.
        MultiMeasurementType msmtType = (MultiMeasurementType)this.measurementType.Value;
        int[] indices = calorimeterSelector.getSelectedIndices();
        // An empty selection passes this test and the loop below simply does nothing.
        if(indices == null)
          return;

        for (int i = 0; i < indices.Length; i++)
        {
          device.SetMeasurementType(indices[i], msmtType);
        }
      }
      catch(Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }
    
    /// <summary>
    /// Sends the same counter power to every selected channel; nothing happens while the edit is
    /// undefined.
    /// </summary>
    private void setCounterPowerButton_Click(object sender, EventArgs e) {
      try {
        if (this.counterPower.Undefined)
          return;
        double power = this.counterPower.Value;
        int[] indices = calorimeterSelector.getSelectedIndices();
        if(indices == null)
          return;

        for (int i = 0; i < indices.Length; i++)
        {
          device.SetFeedbackCounterPower(indices[i], power);
        }
      }
      catch(Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    private void currentMeasurementType_CheckedChanged(object sender, EventArgs e) {
      measurementTypeChanged_mt = true;
      // Deferred with BeginInvoke so the reload runs after the current event finishes, with the
      // forcing flag already set.
      BeginInvoke(new MethodInvoker(this.updateMeasurementType));
    }

    private string TimeLeftToString(double timeLeft) {
      // An infinite remaining time has no duration to format, so a fixed text is shown instead.
      if (Double.IsInfinity(timeLeft))
        return "Not specified";
      return NumberConvert.DoubleToString(timeLeft, "##h##m##s");
    }

    /// <summary>
    /// Timer callback that updates the three remaining-time labels; every control access goes
    /// through mainThreadMarshaller, since the tick may not run on the UI thread.
    /// </summary>
    private void updateTimer_Tick(object sender, EventArgs e) {
      try {
        string gainTime = null;
        string pulseTime = null;
        string rawTime = null;
        int[] calorimeterIndices = null;

        // Only labels UpdateControlForm made visible are refreshed, and the selected indices are
        // fetched at most once per tick.
        if ((bool)mainThreadMarshaller.GetProperty(labelGainCalTimeRemainingLabel, "Visible")) {
          calorimeterIndices = (int[])mainThreadMarshaller.GetProperty(this.calorimeterSelector, "SelectedIndices");
          // A null selection ends the whole tick, so no label is written on that pass.
          if (calorimeterIndices == null)
            return;
          // All three labels use the same remaining-duration query over the same channels.
          double gainCalLeft = device.GetRemainingDurationCalibration(calorimeterIndices);
          gainTime = TimeLeftToString(gainCalLeft);
        }

        if ((bool)mainThreadMarshaller.GetProperty(labelPulseTimeRemainingLabel, "Visible")) {
          if (calorimeterIndices == null)
            calorimeterIndices = (int[])mainThreadMarshaller.GetProperty(this.calorimeterSelector, "SelectedIndices");
          if (calorimeterIndices == null)
            return;
          double pulseLeft = device.GetRemainingDurationCalibration(calorimeterIndices);
          pulseTime = TimeLeftToString(pulseLeft);
        }

        if ((bool)mainThreadMarshaller.GetProperty(labelRawDynCalTimeRemainingLabel, "Visible")) {
          if (calorimeterIndices == null)
            calorimeterIndices = (int[])mainThreadMarshaller.GetProperty(this.calorimeterSelector, "SelectedIndices");
          if (calorimeterIndices == null)
            return;
          double rawLeft = device.GetRemainingDurationCalibration(calorimeterIndices);
          rawTime = TimeLeftToString(rawLeft);
        }

        // Results are written only after every device query has succeeded, so a failure leaves all
        // labels unchanged for that tick.
        if (gainTime != null)
          mainThreadMarshaller.SetProperty(labelGainCalTimeRemaining, "Text", gainTime);
        if (pulseTime != null)
          mainThreadMarshaller.SetProperty(labelPulseTimeRemaining, "Text", pulseTime);
        if (rawTime != null)
          mainThreadMarshaller.SetProperty(labelRawDynCalTimeRemaining, "Text", rawTime);
      }
      catch (MainThreadMarshallerDisabledException) {
      }
      catch (System.UnauthorizedAccessException) {
      }
      catch (Exception x) {
        // Lost communication is ignored here and retried on the next tick; any other failure
        // propagates.
        if (!ExceptionManager.IsCommunicationException(x))
          throw;
      }
    }

    /// <summary>
    /// Permissions affect both the tab set and what the control page may change, so both are
    /// refreshed.
    /// </summary>
    private void deviceCache_PermissionsChanged(object sender, EventArgs e) {
      UpdateSecurityUI();
      UpdateControlForm();
    }

    private void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e) {
      UpdateSecurityUI();
    }

    private void controlPanel_Paint(object sender, PaintEventArgs e) {

    }

    /// <summary>
    /// Starts the time-constant variant (argument true) or aborts raw dynamics calibration; it
    /// shares isRawDynCalibrateAbort with the full-calibration button, so either button aborts a
    /// running calibration.
    /// </summary>
    private void buttonCalibrateTimeConstants_Click(object sender, EventArgs e) {
      int[] calorimeterIndices = calorimeterSelector.getSelectedIndices();
      try {
        if (this.isRawDynCalibrateAbort) {
          for (int i = 0; i < calorimeterIndices.Length; i++) {
            device.AbortRawDynamicsCalibration(calorimeterIndices[i]);
          }
        } else {
          for (int i = 0; i < calorimeterIndices.Length; i++) {
            device.StartRawDynamicsCalibration(calorimeterIndices[i], true);
          }
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    /// <summary>
    /// Same as the time-constant handler but starts the full calibration by passing false.
    /// </summary>
    private void buttonCalibrateFullDynamics_Click(object sender, EventArgs e) {
      int[] calorimeterIndices = calorimeterSelector.getSelectedIndices();
      try {
        if (this.isRawDynCalibrateAbort) {
          for (int i = 0; i < calorimeterIndices.Length; i++) {
            device.AbortRawDynamicsCalibration(calorimeterIndices[i]);
          }
        } else {
          for (int i = 0; i < calorimeterIndices.Length; i++) {
            device.StartRawDynamicsCalibration(calorimeterIndices[i], false);
          }
        }
      }
      catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    /// <summary>
    /// Redrawing is enough because SelectableSignal.Selected reads the checkbox state on each
    /// redraw.
    /// </summary>
    private void checkBoxOverviewSignalType_CheckedChanged(object sender, EventArgs e) {
      if (infoPlotter != null)
        infoPlotter.UpdatePlot();
    }
  }
}
