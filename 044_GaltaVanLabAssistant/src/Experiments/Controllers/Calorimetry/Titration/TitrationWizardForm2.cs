/*
 * Runs the titration experiment wizard as a set of pages, each with a numeric id. ShowPage
 * refreshes the controls of the page being shown, and a timer updates time-left and progress
 * readouts while the wizard runs. The list of injections is kept in clientCache.Titrations. It is
 * filled from the manual parameters or the simulation dialog and shown in grids; in the editable
 * grid, rows already used are shaded and locked. formDataSet gives the subscriber controls their
 * experiment-info and wizard-settings values. One TablePlotter is shared by all plot pages and
 * moved to whichever page is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.Ligand;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Experiments.ExperimentInfos;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration 
{

/** Provides the titration experiment wizard form. */
public class TitrationWizardForm2 : CalorimetricExperimentWizardForm, GaltaVan.UI.IDisplayStateListener, GaltaVan.DataSets.IDataSetProvider
{
	/// <summary>
	/// Keeps a choice's radio button and its description label together, so
	/// CollapseMeasurementPrincipleChoice can remove and shift them as one unit.
	/// </summary>
	class MeasurementPrincipleUI
	{
		internal readonly RadioButton Radio;
		internal readonly Label Label;

		internal MeasurementPrincipleUI(RadioButton radio, Label label)
		{
			this.Radio = radio;
			this.Label = label;
		}
	}

RichTextLabel richTextLabel9;
Label label7;
PictureBox pictureBox1;
Label label27;
SubscriberTextEdit additionalInfo;
GroupBox groupBox6;
Label label26;
SubscriberEdit syringeSampleConcentration;
Label label25;
SubscriberTextEdit syringeSampleName;
Label label24;
SubscriberTextEdit syringeSampleId;
GaltaVan.UI.RichTextLabel richTextLabel6;
GroupBox groupBox5;
SubscriberTextEdit ampouleSampleId;
Label label23;
SubscriberTextEdit ampouleSampleName;
Label label22;
SubscriberEdit ampouleSampleConcentration;
Label label20;
SubscriberEdit sampleVolume;
Label sampleVolumeLabel;
RichTextLabel richTextLabel5;
GaltaVan.UI.FormattedEdit titrationsTotalVolume;
Label label11;
GridControl titrationVolumes;
RichTextLabel richTextLabel2;
Button useParametersButton;
Button simulationButton;
GroupBox groupBox1;
GaltaVan.UI.FormattedEdit numTitrations;
Label label2;
Label actualTitrationVolume;
Label label3;
FormattedEdit titrationVolume;
GroupBox dynamicCorrectionGroup;
RichTextLabel richTextLabel10;
SubscriberDateTimeLabel dateLabelLastDynCal;
Label label14;
SubscriberCheckbox performCalibration;
SubscriberGroup groupBoxMeasurementPrinciple;
Label heatFlowDescription;
TaggedRadioButton heatFlowButton;
TaggedRadioButton feedBack;
Label feedbackDescription;
Label correctionDescription;
TaggedRadioButton correctionButton;
Label titrIntervalLabel;
SubscriberEdit fixedInterval;
RichTextLabel richTextLabel1;
WizardPage wizardPage8;
GaltaVan.UI.FormattedEdit syringeVolumeEdit;
Label label9;
RichTextLabel aboutToStartInfoLabel;
RichTextLabel richTextLabel7;

Label label8;
SubscriberEdit currentSignalEdit;
GridControl titrationsExp;
PlotControl experimentPlot;
RichTextLabel titrInfoLabel;
Label label15;
GaltaVan.UI.FormattedEdit timeLeft;
SubscriberCheckbox subscriberCheckbox1;
RichTextLabel richTextLabel11;

IContainer components;

ExperimentStartPlotDataArray expStartPlotDataArray = new ExperimentStartPlotDataArray();
TablePlotter plotter = null;
/// <summary>
/// Last value written to progressBar; starts at -1 so the first timer tick on page 116 always
/// writes a value.
/// </summary>
int lastSetIntProgress = -1;
/// <summary>
/// Editable table over clientCache.Titrations, used by the injection grid on page 109; it shades
/// and locks the rows already used.
/// </summary>
TitrTableMatrix titrExpMatrixFull;
/// <summary>
/// Read-only view of the wizard's TitrationGridServer, used by the baseline grid and the
/// running-titration grid.
/// </summary>
GridMatrixClient titrExpMatrix;
/// <summary>
/// Holds "experimentInfo" and "wizSettings"; these keys match the first part of the subscriber
/// controls' DataSetKey paths, such as "wizSettings.fixedInterval".
/// </summary>
DataSet formDataSet;
/// <summary>
/// Records each grid that has already been trimmed, so UpdateMatrix trims a grid only on its first
/// showing.
/// </summary>
Hashtable trimmedHash = new Hashtable();
Brush readOnlyBrush = new SolidBrush(SystemColors.Info);
TitrationWizardClientCache clientCache;

private class TitrTableMatrix : TableMatrix
{
	TitrationWizardForm2 owner;

	internal TitrTableMatrix(TitrationWizardForm2 owner)
	{
		this.owner = owner;
	}

	/// <summary>
	/// Returns the grid row of the titration that runs next, or -1 once every row is used. Each
	/// performed titration takes its own row plus any intermediate (pending) rows just above it, so a
	/// pending row after the last performed one is where the next titration goes. For example, with
	/// two titrations performed and one intermediate row between them, rows 0 to 2 are used and 3 is
	/// returned.
	/// </summary>
	int getTitrIndex(int x)
	{
		int line = 0;
		SizeI size = this.getSize();

        // Row use depends on the wizard's live count, so the shading moves as titrations are
        // performed.
        int numT = owner.clientCache.TitrationsPerformed;

		for(int t = 0; t < numT; t++)
		{
			line ++;
			// line-1 is the row just passed; the Height check stops the scan at the bottom of the
			// grid.
			while(line <= size.Height && isIntermediate(x,line-1))
			{
				line ++;
			}
		}

		if(line <= size.Height)
			return line;
		else
			return -1;
    }

    public override ICellFormat cellFormatAt(int x, int y)
    {
		// A null base format means there is no cell here, so it is returned without shading.
		ICellFormat cf = base.cellFormatAt(x,y);

		if(cf != null)
		{
			int titrIndex = getTitrIndex(x);

			if(titrIndex >= 0)
			{
				// Rows above the next titration row get the read-only fill and all four
				// intermediate borders. The next row itself gets only border 1, which marks where
				// the remaining rows begin.
				if(y < titrIndex)
				{
					SimpleCellFormat scf = new SimpleCellFormat(cf);
					scf.pattern = owner.readOnlyBrush;

					for(int i = 0; i<=3; ++i)
						scf.borders[i] = this.getPropertiesProvider().IntermediateCellBrdr;

					return scf;
				}
				else if(y == titrIndex)
				{
					SimpleCellFormat scf = new SimpleCellFormat(cf);
					scf.borders[1] = this.getPropertiesProvider().IntermediateCellBrdr;

					return scf;
				}
			}
		}
			
		return cf;
    }

	/// <summary>
	/// Editing is refused above the next titration row, so values that have already been dispensed
	/// cannot change.
	/// </summary>
	public override IGridCell startEdit(int x,int y)
	{
		if(y < getTitrIndex(x))
			return null;

		return base.startEdit(x,y);
	}
}

private Label label38;

private ProgressBar progressBar;

private Label label1;

private WizardPage parametersCalibrationPage;

private WizardPage regulatorInitializationPage;

private Label label5;

private FormattedEdit parameterCalibrationTimeList;

private PlotControl parameterCalibrationPlot;

private RichTextLabel richTextLabel3;
private FormattedEdit baselineTotalVolume;
private Label label12;
private GaltaVan.UI.GridControl titrationsBL;
private Label modeledDescription;
private TaggedRadioButton modeledButton;
private WizardPage optimizingFitPage;
private Label label6;
private FormattedEdit regulatorInitializationTimeLeft;
private PlotControl regulatorInitializationPlot;
private RichTextLabel richTextLabel4;
private Label modeledFeedbackDescription;
private TaggedRadioButton modeledFeedbackButton;
private Panel baselinePanel;
private TaggedRadioButton radioDynamicFeedback;
private Label labelDynamicFeedback;
private DataSet simulationData;

private WizardPage welcomePage;
private WizardPage expInfoPage;
private WizardPage decideOnInjectionsPage;
private WizardPage chooseInjectionIntervalsPage;
private WizardPage aboutToStartPage;
private WizardPage titrationPage;
private WizardPage donePage;
private System.Windows.Forms.Timer timer;
private Label label4;
private Label actualTitrationDuration;
private FormattedEdit titrationDuration;

public TitrationWizardForm2(TitrationWizard wizard) : base(wizard)
{
	// The cache must be set before InitializeComponent, because later steps and
	// TitrTableMatrix.getTitrIndex read from it.
	clientCache = (TitrationWizardClientCache)ClientCache;

	InitializeComponent();

	// Replaces the designer's 0 defaults: 10e-6 l per injection, shown as 10 µl by the µ prefix,
	// and a duration of 10.
	titrationVolume.Value = 10e-6;
	titrationDuration.Value = 10;

	// ShowPage, onTimer, OnSelectedPageChanged and updateTotalVolume switch on these ids, so
	// changing one means changing every case that uses it.
	welcomePage.Id = 105;
	expInfoPage.Id = 108;
	decideOnInjectionsPage.Id = 109;
	chooseInjectionIntervalsPage.Id = 110;
	aboutToStartPage.Id = 3;
	regulatorInitializationPage.Id = 117;
	titrationPage.Id = 113;
	parametersCalibrationPage.Id = 115;
	optimizingFitPage.Id = 116;
	donePage.Id = 11;

	progressBar.Value = 0;

	// These run after InitializeComponent, so they replace the designer's Tag values:
	// radioDynamicFeedback goes from 0 to 3, and the two modeled buttons go from 2 to the values
	// shown. correctionButton keeps its designer tag of 2.
	heatFlowButton.Tag = 1;
	feedBack.Tag = 0;
	radioDynamicFeedback.Tag = 3;
	modeledButton.Tag = 0x1000;
	modeledFeedbackButton.Tag = 0x1001;

	// With FoolProve set, three choices are removed here, before any page is shown.
	if(LabAssistantSettings.FoolProve)
		RemoveNonPublicMeasurementPrinciples();

	try
	{
		string volumeHeader = LabAssistantResources.GetDefaultString("titrVolume");

		// The same matrices are rebuilt in OnExperimentTransferred, so a column added here must be
		// added there too.
		titrExpMatrix = new GridMatrixClient(wizard.TitrationGridServer);
		titrExpMatrixFull = new TitrTableMatrix(this);
		titrExpMatrixFull.addColumn(clientCache.Titrations, "volume", volumeHeader, false, Prefix.MICRO);
		titrExpMatrixFull.addColumn(clientCache.Titrations, "duration", "Duration", false);

		using(Graphics g = CreateGraphics())
		{
			// Each column is made as wide as the measured volume header, so the header fits in all
			// three grids.
			SizeF headerSize = g.MeasureString(volumeHeader, titrationVolumes.Font);
			int colWidth = (int)Math.Ceiling(headerSize.Width);
			titrationsBL.DefaultColWidth = colWidth;
			titrationVolumes.DefaultColWidth = colWidth;
			titrationsExp.DefaultColWidth = colWidth;
		}
	}
	catch(DataSetException ex)
	{
		Unexpected.exception(ex);
	}

	formDataSet = new DataSet();
	formDataSet.addValue(clientCache.ExperimentInfo.ExperimentInfoDataSet, "experimentInfo");
	formDataSet.addValue(clientCache.WizardSettings, "wizSettings");
}

private List<MeasurementPrincipleUI> GetMeasurementPrincipleUI()
{
	List<MeasurementPrincipleUI> choices = new List<MeasurementPrincipleUI>();
	choices.Add(new MeasurementPrincipleUI(heatFlowButton, heatFlowDescription));
	choices.Add(new MeasurementPrincipleUI(correctionButton, correctionDescription));
	choices.Add(new MeasurementPrincipleUI(feedBack, feedbackDescription));
	choices.Add(new MeasurementPrincipleUI(radioDynamicFeedback, labelDynamicFeedback));
	choices.Add(new MeasurementPrincipleUI(modeledButton, modeledDescription));
	choices.Add(new MeasurementPrincipleUI(modeledFeedbackButton, modeledFeedbackDescription));
	return choices;
}

private int GetIndexOf(List<MeasurementPrincipleUI> choices, RadioButton radio)
{
	for(int i = 0; i < choices.Count; i++)
	{
		if(choices[i].Radio == radio)
			return i;
	}

	return -1;
}

/// <summary>
/// The radio must still be in choices, because GetIndexOf returns -1 for a missing one.
/// removedHeight is the vertical space the pair used, including the gap after it. Example: removing
/// radioDynamicFeedback (index 3, Top 134, label Bottom 180) with modeledButton next at Top 178
/// gives spacing -2 and removedHeight 44, so modeledButton moves up to 134.
/// </summary>
private void CollapseMeasurementPrincipleChoice(List<MeasurementPrincipleUI> choices, RadioButton radio)
{
	int index = GetIndexOf(choices, radio);
	MeasurementPrincipleUI choice = choices[index];

	// For the last choice there is no gap below it, so the gap above it (between the previous
	// label and this radio) is used instead.
	int spacingIndex = Math.Min(index, choices.Count - 2);
	int spacing = choices[spacingIndex + 1].Radio.Top - choices[spacingIndex].Label.Bottom;
	int removedHeight = choice.Label.Bottom + spacing - choice.Radio.Top;

	choices.RemoveAt(index);
	// Disposing the controls also takes them off the group box, which then shrinks by the same
	// height.
	choice.Radio.Dispose();
	choice.Label.Dispose();

	for(int i = index; i < choices.Count; i++)
	{
		MeasurementPrincipleUI below = choices[i];
		below.Radio.Top -= removedHeight;
		below.Label.Top -= removedHeight;
	}

	groupBoxMeasurementPrinciple.Height -= removedHeight;
}

/// <summary>
/// Each removal shifts the remaining choices, so the list is passed along and positions stay
/// consistent between the three calls.
/// </summary>
private void RemoveNonPublicMeasurementPrinciples()
{
	List<MeasurementPrincipleUI> choices = GetMeasurementPrincipleUI();
	CollapseMeasurementPrincipleChoice(choices, radioDynamicFeedback);
	CollapseMeasurementPrincipleChoice(choices, modeledButton);
	CollapseMeasurementPrincipleChoice(choices, modeledFeedbackButton);
}

/// <summary>
/// Runs the constructor's data setup again against the cache as it is now, disposing the old
/// matrices before new ones are made.
/// </summary>
protected override void OnExperimentTransferred()
{
	base.OnExperimentTransferred();

	formDataSet = new DataSet();
	formDataSet.addValue(clientCache.ExperimentInfo.ExperimentInfoDataSet, "experimentInfo");
	formDataSet.addValue(clientCache.WizardSettings, "wizSettings");

	if(titrExpMatrix != null)
		titrExpMatrix.Dispose();
	if(titrExpMatrixFull != null)
		titrExpMatrixFull.Dispose();

	string volumeHeader = LabAssistantResources.GetDefaultString("titrVolume");
	titrExpMatrix = new GridMatrixClient(clientCache.Wizard.TitrationGridServer);
	titrExpMatrixFull = new TitrTableMatrix(this);
	titrExpMatrixFull.addColumn(clientCache.Titrations, "volume", volumeHeader, false, Prefix.MICRO);
	titrExpMatrixFull.addColumn(clientCache.Titrations, "duration", "Duration", false);
}

protected override void OnSelectedPageChanged(EventArgs e)
{
	base.OnSelectedPageChanged(e);

	// The timer ticks every 500 ms, but only on the titration, parameter calibration and
	// optimization pages. Page 117 is updated only through OnWizardStateChanged.
	timer.Enabled = CurrentPage == 113 || CurrentPage == 115 || CurrentPage == 116;
}

protected override void Dispose(bool disposing)
{
	if(disposing)
	{
		// Stopping the plotter first ends its updates before the matrices and components it may
		// use are disposed. The components include the timer.
		if(plotter != null)
		{
			plotter.Stop();
			plotter = null;
		}

		if(titrExpMatrix != null)
		{
			titrExpMatrix.Dispose();
			titrExpMatrix = null;
		}

		if(titrExpMatrixFull != null)
		{
			titrExpMatrixFull.Dispose();
			titrExpMatrixFull = null;
		}

		if(components != null)
			components.Dispose();
	}

	base.Dispose(disposing);
}

/// <summary>
/// A single plotter is reused across pages. After the first call, it is only moved to the new plot
/// control, and its entries are replaced by the signal and injection entries of this call.
/// </summary>
private void updatePlotter(PlotControl plotControl, bool includeExperimentStart)
{
	if(plotter == null)
	{
		plotter = new TablePlotter(plotControl, PlotterOptions.ScrollX | PlotterOptions.AutoScaleY | PlotterOptions.ShowLegend, TablePlotter.ExperimentState);
		plotter.ShowSections = true;
	}
	else
	{
		plotter.setPlotControl(plotControl);
		plotter.removeAllEntries();
	}

	TablePlotter.PlotEntry entry = TablePlotter.ExtractSectionizedDefaultTablePlot(clientCache.GetCalorimeterSignalTable(0), LabAssistantResources.GetDefaultString("calorimeterSignal"));
	plotter.AddEntry(entry);

	// The injections history is drawn in cyan on top of the calorimeter signal.
	VectorValue injections = (VectorValue)clientCache.GetPumpAccessor().GetExtractedHistory("injections").HistoryValue;
	entry = new TablePlotter.EventVectorPlotEntry(LabAssistantResources.GetDefaultString("injections"), injections);
	entry.Color = Color.Cyan;
	plotter.AddEntry(entry);

	plotter.Start();
}

public DataSet getDataSet()
{
	return formDataSet;
}

/// <summary>
/// The handler is attached only while the form is displayed. OnHide removes it by using a new
/// delegate for the same method and target, which compares equal under .NET delegate equality.
/// </summary>
void GaltaVan.UI.IDisplayStateListener.OnShow()
{
	clientCache.Titrations.ValueChanged.AddMainThread(new ValueChangedEventHandler(Titrations_ValueChanged));

	// If the form reappears on the injection page, the exact-volume labels are recomputed, because
	// the pump may differ.
	if(CurrentPage == 109)
		UpdateActualTitrationPars();
}

void GaltaVan.UI.IDisplayStateListener.OnHide()
{
	clientCache.Titrations.ValueChanged.Remove(new ValueChangedEventHandler(Titrations_ValueChanged));
}

private void Titrations_ValueChanged(object source, ValueChangedEventArgs e)
{
	updateTotalVolume();
	UpdateWizardButtons();
}

protected override void OnHandleCreated(EventArgs e)
{
	base.OnHandleCreated(e);
}

/// <summary>
/// Called for the current page by the timer and by OnWizardStateChanged. Pages without a case are
/// left alone.
/// </summary>
protected void onTimer(int pageNo)
{
	switch(pageNo)
	{
		case 117:
			regulatorInitializationTimeLeft.ValueEx = DoubleEx.Undefined;
			break;
		case 113:
			timeLeft.ValueEx = clientCache.Wizard.GetTitrationTimeLeft();
			break;
		case 115:
			parameterCalibrationTimeList.ValueEx = DoubleEx.FromNullable(clientCache.Wizard.GetParameterCalibrationTimeLeft());
			break;
		case 116:
		{
			// The fraction is scaled to progressBar.Maximum of 10000; for example, 0.4567 becomes
			// 4567. The bar is written only when that integer changes.
			int progress = (int)(clientCache.Wizard.ModelOptimizationProgress * 10000.0);
			if(progress != lastSetIntProgress)
			{
				lastSetIntProgress = progress;
				progressBar.Value = progress;
			}
			break;
		}
	}
}

/// <summary>
/// Uses the cache's page id, not the form's CurrentPage, to choose what to refresh.
/// </summary>
private void timer_timer(object source, EventArgs e)
{
	onTimer(clientCache.CurrentPage);
}

/// <summary>
/// Enables only the measurement principles that the first calorimeter supports. Nothing is done
/// while the form is being customized.
/// </summary>
private void updateMeasurementType()
{
	if(IsCustomizing)
		return;

	DeviceInterface calorimeter = clientCache.GetCalorimeterInterface(0);

	try
	{
		CInteger measurementType = clientCache.WizardSettings.getInteger("measurementType");

		if(calorimeter.Capabilities.HasCapability(CalorimeterCapabilityIds.DefineFeedback))
		{
			feedBack.Enabled = true;
			feedbackDescription.Enabled = true;
			// Under FoolProve the modeled buttons and their labels were disposed in the
			// constructor, so they are left alone here.
			if(!LabAssistantSettings.FoolProve)
			{
				modeledFeedbackButton.Enabled = true;
				modeledFeedbackDescription.Enabled = true;
			}
		}
		else
		{
			feedBack.Enabled = false;
			feedbackDescription.Enabled = false;
			if(!LabAssistantSettings.FoolProve)
			{
				modeledFeedbackButton.Enabled = false;
				modeledFeedbackDescription.Enabled = false;
			}
		}

		if(calorimeter.Capabilities.HasCapability(CalorimeterCapabilityIds.DefineDynamicCorrection))
		{
			correctionButton.Enabled = true;
			correctionDescription.Enabled = true;
		}
		else
		{
			correctionButton.Enabled = false;
			correctionDescription.Enabled = false;
		}

		if(calorimeter.Capabilities.HasCapability(CalorimeterCapabilityIds.DefineRawHeatFlow))
		{
			heatFlowButton.Enabled = true;
			heatFlowDescription.Enabled = true;
			if(!LabAssistantSettings.FoolProve)
			{
				modeledButton.Enabled = true;
				modeledDescription.Enabled = true;
			}
		}
		else
		{
			heatFlowButton.Enabled = false;
			heatFlowDescription.Enabled = false;
			if(!LabAssistantSettings.FoolProve)
			{
				modeledButton.Enabled = false;
				modeledDescription.Enabled = false;
			}
		}

		// The calibration group is enabled when the stored type is 2, or when no type is stored
		// yet.
		if(measurementType != null && measurementType.intValue() != 2)
			UIUtil.setEnabledRecursive(dynamicCorrectionGroup, false);
		else
			UIUtil.setEnabledRecursive(dynamicCorrectionGroup, true);
	}
	catch(DataSetException ex)
	{
		Unexpected.exception(ex);
	}
}

/// <summary>
/// full picks the editable TitrTableMatrix; otherwise the read-only server view is used.
/// startUpdate and endUpdate surround the matrix swap and the trim.
/// </summary>
private void UpdateMatrix(GridControl gridControl, bool full)
{
	IGridMatrix matrix;
	if(full)
		matrix = titrExpMatrixFull;
	else
		matrix = titrExpMatrix;

	gridControl.setMatrix(matrix);
	gridControl.startUpdate();

	if(trimmedHash[gridControl] == null)
	{
		trimmedHash.Add(gridControl, gridControl);
		gridControl.trim();
	}

	gridControl.endUpdate();
}

/// <summary>
/// Collects the last calibration time of each calorimeter that supports dynamic correction,
/// skipping those with no time. An empty array is passed when none have one.
/// </summary>
private void UpdateTimeLastDynCal()
{
	List<TimeValue> calibrationTimes = new List<TimeValue>();

	foreach(DeviceInterface deviceInterface in GetCalorimeterDeviceInterfaces())
	{
		IDefineDynamicCorrectionInterface dynamicCorrection = deviceInterface as IDefineDynamicCorrectionInterface;
		if(dynamicCorrection != null)
		{
			TimeValue timeLastCalibrated = dynamicCorrection.TimeLastCalibrated;
			if(timeLastCalibrated != null)
				calibrationTimes.Add(timeLastCalibrated);
		}
	}

	dateLabelLastDynCal.SetDataSetValues(calibrationTimes.ToArray());
}

protected override Control CreateAboutToStartPage()
{
	BooleanValue checkValue = null;
	string info = "You have entered all the necessary information. Press {\\i Start} to start the experiment.";
	return new AboutToStartPage(info, checkValue);
}

/// <summary>
/// The base class shows the page first; each case then fills that page's controls from current
/// data.
/// </summary>
public override void ShowPage(int pageId, WizardDirection direction)
{
	base.ShowPage(pageId, direction);

	switch(pageId)
	{
		case 7:
		case 9:
			UpdateMatrix(titrationsBL, false);
			break;
		case 117:
			updatePlotter(regulatorInitializationPlot, false);
			break;
		case 109:
			UpdateMatrix(titrationVolumes, true);
			UpdateActualTitrationPars();
			break;
		case 110:
			updateMeasurementType();
			UpdateTimeLastDynCal();
			break;
		case 113:
		{
			UpdateMatrix(titrationsExp, false);
			string format = LabAssistantResources.GetDefaultString("performingTitration#");
			// The performingTitration# resource is formatted with the count of titrations already
			// performed.
			string info = string.Format(format, clientCache.Wizard.TitrationsPerformed);
			currentSignalEdit.SetDataSetValue(clientCache.GetCalorimeterInterface(0).getValue("currentSignal"));
			titrInfoLabel.RTF = info;
			// The countdown starts at the fixed interval until the first timer tick replaces it
			// with the wizard's time left.
			timeLeft.Value = fixedInterval.Value;
			updatePlotter(experimentPlot, true);
			break;
		}
		case 3:
			UpdateAboutToStartPage();
			break;
		case 115:
			updatePlotter(parameterCalibrationPlot, true);
			break;
	}
}

public override string NextText
{
	get
	{
		if(CurrentPage == 3)
			return LabAssistantResources.GetDefaultString("start");

		return base.NextText;
	}
}

/// <summary>
/// Builds the checklist text on page 3 from the sample information. Each value is used only if it
/// is present and valid, and the wording depends on which ones are present.
/// </summary>
private void UpdateAboutToStartPage()
{
	double? ampouleConcentration = null;
	double? ampouleVolume = null;
	double? syringeConcentration = null;
	string ampouleName = null;
	string syringeName = null;

	DataSet sampleInfos = clientCache.ExperimentInfo.SampleInfosDataSet;

	StringValue ampouleNameValue = sampleInfos.getValueWeak("ampoule.name") as StringValue;
	if(ampouleNameValue != null)
		ampouleName = ampouleNameValue.Get();

	FloatValue ampouleConcValue = sampleInfos.getValueWeak("ampoule.reactants[0].concMolarity") as FloatValue;
	if(ampouleConcValue != null && ampouleConcValue.Get().Valid)
		ampouleConcentration = ampouleConcValue.Get().Value;

	FloatValue ampouleVolumeValue = sampleInfos.getValueWeak("ampoule.volume") as FloatValue;
	if(ampouleVolumeValue != null && ampouleVolumeValue.Get().Valid)
		ampouleVolume = ampouleVolumeValue.Get().Value;

	StringValue syringeNameValue = sampleInfos.getValueWeak("syringe.name") as StringValue;
	if(syringeNameValue != null)
		syringeName = syringeNameValue.Get();

	FloatValue syringeConcValue = sampleInfos.getValueWeak("syringe.reactants[0].concMolarity") as FloatValue;
	if(syringeConcValue != null && syringeConcValue.Get().Valid)
		syringeConcentration = syringeConcValue.Get().Value;

	// The syringe needs at least the sum of every injection volume; for example, 7 rows of 10 µl
	// need 70 µl.
	double totalVolume = 0;
	IDoubleVector volumes = clientCache.Titrations.getDoubleColumn("volume");
	for(int i = 0; i < volumes.Count; i++)
		totalVolume += volumes[i];

	StringBuilder info = new StringBuilder();
	info.Append("Before starting the experiment by clicking \"Start\" check that:\\par\\par\r\n\\tx200\\li400\\fi-200");

	string syringeConcText = null;
	if(syringeConcentration.HasValue)
		syringeConcText = NumberConvert.DoubleToString(syringeConcentration.Value, "0.0### p");
	string totalVolumeText = NumberConvert.DoubleToString(totalVolume, "0.0### p");

	// Sentences are chosen from most to least detailed: concentration and name, concentration
	// only, or neither. A name without a concentration is not shown.
	if(syringeConcentration.HasValue && syringeName != null)
		info.Append("{\\b\\bullet}\\tab " + string.Format("The syringe is loaded with at least {0}l of {1}M {2}.\\par", totalVolumeText, syringeConcText, syringeName));
	else if(syringeConcentration.HasValue)
		info.Append("{\\b\\bullet}\\tab " + string.Format("The syringe is loaded with at least {0}l of {1}M sample.\\par", totalVolumeText, syringeConcText));
	else
		info.Append("{\\b\\bullet}\\tab " + string.Format("The syringe is loaded with at least {0}l sample.\\par", totalVolumeText));

	// Without a valid ampoule volume the ampoule bullet is left out entirely.
	if(ampouleVolume.HasValue)
	{
		string ampouleVolumeText = NumberConvert.DoubleToString(ampouleVolume.Value, "0.0### p");
		string ampouleConcText = null;
		if(ampouleConcentration.HasValue)
			ampouleConcText = NumberConvert.DoubleToString(ampouleConcentration.Value, "0.0### p");

		if(ampouleConcentration.HasValue && ampouleName != null)
			info.Append("{\\b\\bullet}\\tab " + string.Format("The ampoule contains at least {0}l of {1}M {2}.\\par", ampouleVolumeText, ampouleConcText, ampouleName));
		else if(ampouleConcentration.HasValue)
			info.Append("{\\b\\bullet}\\tab " + string.Format("The ampoule contains at least {0}l of {1}M sample.\\par", ampouleVolumeText, ampouleConcText));
		else
			info.Append("{\\b\\bullet}\\tab " + string.Format("The ampoule contains at least {0}l sample.\\par", ampouleVolumeText));
	}

	info.Append("{\\b\\bullet}\\tab The syringe volume is correct. If not enter the correct syringe volume below.");
	aboutToStartInfoLabel.RTF = info.ToString();

	IDeviceInterfaceDataAccessor pumpAccessor = clientCache.GetPumpAccessor();
	DeviceInterface pumpInterface = pumpAccessor.getInterface();
	// The syringe volume can be edited only when the pump can define a syringe. Otherwise the
	// field is set undefined, so the key and leave handlers send nothing.
	if(pumpInterface.Capabilities.HasCapability(PumpCapabilityIds.DefineSyringe))
	{
		DoubleEx syringeVolume = ((FloatValue)pumpInterface.getValue("syringeVolume")).Get();
		if(syringeVolume.Valid)
			syringeVolumeEdit.Value = syringeVolume.Value;
		syringeVolumeEdit.Enabled = true;
	}
	else
	{
		syringeVolumeEdit.Undefined = true;
		syringeVolumeEdit.Enabled = false;
	}
}

/// <summary>
/// On any state change the plotter is stopped, the grid on page 113 is redrawn so its shading
/// follows TitrationsPerformed, and the page readouts are refreshed at once rather than on the next
/// tick.
/// </summary>
protected override void OnWizardStateChanged(EventArgs e)
{
	base.OnWizardStateChanged(e);

	if(plotter != null)
		plotter.Stop();

	int currentPage = CurrentPage;
	if(currentPage == 113)
		titrationsExp.Invalidate();

	updateTotalVolume();
	onTimer(currentPage);
}

/// <summary>
/// Shows, in parentheses, the volume and duration the pump will actually dispense for the requested
/// values. The labels are blanked if either input is undefined or the pump is not an
/// IDispenseInterface.
/// </summary>
private void UpdateActualTitrationPars()
{
	IDispenseInterface dispenseInterface = clientCache.GetPumpInterface() as IDispenseInterface;

	if(titrationVolume.Undefined || titrationDuration.Undefined || dispenseInterface == null)
	{
		actualTitrationVolume.Text = "";
		actualTitrationDuration.Text = "";
		return;
	}

	double volume = titrationVolume.Value;
	double duration = titrationDuration.Value;
	double exactVolume = dispenseInterface.CalculateExactDispenseVolume(volume);
	double exactDuration = dispenseInterface.CalculateExactDispenseDuration(volume, duration);

	StringBuilder text = new StringBuilder();
	text.Append('(');
	NumberConvert.DoubleToString(exactVolume, "00000.p", text);
	text.Append("l)");
	actualTitrationVolume.Text = text.ToString();

	text.Length = 0;
	text.Append('(');
	NumberConvert.DoubleToString(exactDuration, "##m##.##s", text);
	text.Append(')');
	actualTitrationDuration.Text = text.ToString();
}

private void updateTotalVolume()
{
	// The lock is released in finally, so a DataSetException while reading the column cannot leave
	// the table locked.
	AcquiredLock titrationsLock = clientCache.Titrations.Lock(1);
	try
	{
		try
		{
			double totalVolume = 0;
			IDoubleVector volumes = clientCache.Titrations.getDoubleColumn("volume");
			for(int i = 0; i < volumes.Count; i++)
				totalVolume += volumes[i];

			// The sum goes to whichever total field the current page has; on other pages it is
			// computed but not shown.
			switch(clientCache.CurrentPage)
			{
				case 109:
					titrationsTotalVolume.Value = totalVolume;
					break;
				case 7:
				case 9:
					baselineTotalVolume.Value = totalVolume;
					break;
			}
		}
		catch(DataSetException ex)
		{
			Unexpected.exception(ex);
		}
	}
	finally
	{
		titrationsLock.Unlock();
	}
}

private void simulationButton_click(object source, EventArgs e)
{
	BindingSimulationForm simulationForm;

	// Reopening reuses the previous simulation's data. The first time, the dialog is seeded from
	// the experiment info and, if valid, the pump's syringe volume.
	if(simulationData != null)
	{
		simulationForm = new BindingSimulationForm(simulationData);
	}
	else
	{
		simulationForm = new BindingSimulationForm();
		simulationForm.ExtractExpInfo(clientCache.ExperimentInfo.ExperimentInfoDataSet);

		FloatValue syringeVolume = clientCache.Wizard.getPumpAccessor().getInterface().getValue("syringeVolume") as FloatValue;
		if(syringeVolume != null && syringeVolume.Get().Valid)
			simulationForm.SyringeVolume = syringeVolume.Get();
	}

	if(BaseUIProvider.ShowDialog(simulationForm) == DialogResult.OK)
	{
		simulationData = simulationForm.AnalysisDataSet;
		double[] injections = simulationForm.getInjections();
		numTitrations.Value = injections.Length;

		// The table is locked while all rows are replaced: one row per suggested injection, each
		// with duration 10. The lock is released when the using block ends.
		using(clientCache.Titrations.Lock(3))
		{
			IDoubleVector volumes = clientCache.Titrations.getDoubleColumn("volume");
			IDoubleVector durations = clientCache.Titrations.getDoubleColumn("duration");
			volumes.Clear();
			durations.Clear();

			for(int i = 0; i < injections.Length; i++)
			{
				volumes.Add(injections[i]);
				durations.Add(10);
			}
		}
	}
}

/// <summary>
/// Fills the table with count identical rows. The count is truncated to an integer, so 7 gives
/// seven rows of the entered volume and duration, and 0 or less leaves the table empty.
/// </summary>
private void useParametersButton_Click(object source, EventArgs e)
{
	int count = (int)numTitrations.Value;
	double volume = titrationVolume.Value;
	double duration = titrationDuration.Value;

	// Any edit open in the grid is cancelled first, so it is not applied to rows that are about to
	// be replaced.
	titrExpMatrixFull.cancelEdit();

	using(clientCache.Titrations.Lock(3))
	{
		try
		{
			IDoubleVector volumes = clientCache.Titrations.getDoubleColumn("volume");
			IDoubleVector durations = clientCache.Titrations.getDoubleColumn("duration");
			volumes.Clear();
			durations.Clear();

			for(int i = 0; i < count; i++)
			{
				volumes.Add(volume);
				durations.Add(duration);
			}
		}
		catch(DataSetException ex)
		{
			Unexpected.exception(ex);
		}
	}
}

/// <summary>
/// The calibration group is enabled only while dynamic correction is chosen, and the wizard buttons
/// are re-checked for the new choice.
/// </summary>
private void measurementType_checkedChanged(object source, EventArgs e)
{
	UIUtil.setEnabledRecursive(dynamicCorrectionGroup, correctionButton.Checked);
	UpdateWizardButtons();
}

private void syringeVolumeEdit_keyPress(object source, KeyPressEventArgs e)
{
	// Enter sends the edited syringe volume to the pump at once; leaving the field does the same.
	if(e.KeyChar == '\r')
	{
		IDeviceInterfaceDataAccessor pumpAccessor = clientCache.GetPumpAccessor();
		IDefineSyringeInterface syringeInterface = (IDefineSyringeInterface)pumpAccessor.getInterface();
		if(!syringeVolumeEdit.Undefined)
			syringeInterface.setSyringeVolume(syringeVolumeEdit.Value);
	}
}

private void syringeVolumeEdit_leave(object source, EventArgs e)
{
	IDeviceInterfaceDataAccessor pumpAccessor = clientCache.GetPumpAccessor();
	IDefineSyringeInterface syringeInterface = (IDefineSyringeInterface)pumpAccessor.getInterface();
	if(!syringeVolumeEdit.Undefined)
		syringeInterface.setSyringeVolume(syringeVolumeEdit.Value);
}

private void titrationVolume_TextChanged(object sender, EventArgs e)
{
	UpdateActualTitrationPars();
}

private void titrationDuration_Click(object sender, EventArgs e)
{
	UpdateActualTitrationPars();
}

private void titrationDuration_TextChanged(object sender, EventArgs e)
{
	UpdateActualTitrationPars();
}

private void buttonDynamicFeedback_CheckedChanged(object sender, EventArgs e)
{
}

private void InitializeComponent()
{
	this.components = new System.ComponentModel.Container();
	System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TitrationWizardForm2));
	this.welcomePage = new WizardPage();
	this.richTextLabel9 = new RichTextLabel();
	this.label7 = new Label();
	this.pictureBox1 = new PictureBox();
	this.expInfoPage = new WizardPage();
	this.label27 = new Label();
	this.additionalInfo = new SubscriberTextEdit();
	this.groupBox6 = new GroupBox();
	this.label26 = new Label();
	this.syringeSampleConcentration = new SubscriberEdit();
	this.label25 = new Label();
	this.syringeSampleName = new SubscriberTextEdit();
	this.label24 = new Label();
	this.syringeSampleId = new SubscriberTextEdit();
	this.richTextLabel6 = new RichTextLabel();
	this.groupBox5 = new GroupBox();
	this.ampouleSampleId = new SubscriberTextEdit();
	this.label23 = new Label();
	this.ampouleSampleName = new SubscriberTextEdit();
	this.label22 = new Label();
	this.ampouleSampleConcentration = new SubscriberEdit();
	this.label20 = new Label();
	this.sampleVolume = new SubscriberEdit();
	this.sampleVolumeLabel = new Label();
	this.richTextLabel5 = new RichTextLabel();
	this.decideOnInjectionsPage = new WizardPage();
	this.titrationsTotalVolume = new FormattedEdit();
	this.label11 = new Label();
	this.titrationVolumes = new GridControl();
	this.richTextLabel2 = new RichTextLabel();
	this.useParametersButton = new Button();
	this.simulationButton = new Button();
	this.groupBox1 = new GroupBox();
	this.actualTitrationDuration = new Label();
	this.label4 = new Label();
	this.titrationDuration = new FormattedEdit();
	this.numTitrations = new FormattedEdit();
	this.label2 = new Label();
	this.actualTitrationVolume = new Label();
	this.label3 = new Label();
	this.titrationVolume = new FormattedEdit();
	this.chooseInjectionIntervalsPage = new WizardPage();
	this.titrIntervalLabel = new Label();
	this.dynamicCorrectionGroup = new GroupBox();
	this.richTextLabel10 = new RichTextLabel();
	this.dateLabelLastDynCal = new SubscriberDateTimeLabel();
	this.label14 = new Label();
	this.performCalibration = new SubscriberCheckbox();
	this.fixedInterval = new SubscriberEdit();
	this.groupBoxMeasurementPrinciple = new SubscriberGroup();
	this.radioDynamicFeedback = new TaggedRadioButton();
	this.labelDynamicFeedback = new Label();
	this.modeledFeedbackDescription = new Label();
	this.modeledFeedbackButton = new TaggedRadioButton();
	this.modeledDescription = new Label();
	this.modeledButton = new TaggedRadioButton();
	this.heatFlowDescription = new Label();
	this.heatFlowButton = new TaggedRadioButton();
	this.feedBack = new TaggedRadioButton();
	this.feedbackDescription = new Label();
	this.correctionDescription = new Label();
	this.correctionButton = new TaggedRadioButton();
	this.richTextLabel1 = new RichTextLabel();
	this.aboutToStartPage = new WizardPage();
	this.syringeVolumeEdit = new FormattedEdit();
	this.label9 = new Label();
	this.aboutToStartInfoLabel = new RichTextLabel();
	this.richTextLabel7 = new RichTextLabel();
	this.titrationPage = new WizardPage();
	this.label8 = new Label();
	this.currentSignalEdit = new SubscriberEdit();
	this.titrationsExp = new GridControl();
	this.experimentPlot = new PlotControl();
	this.titrInfoLabel = new RichTextLabel();
	this.label15 = new Label();
	this.timeLeft = new FormattedEdit();
	this.donePage = new WizardPage();
	this.subscriberCheckbox1 = new SubscriberCheckbox();
	this.richTextLabel11 = new RichTextLabel();
	this.wizardPage8 = new WizardPage();
	this.baselineTotalVolume = new FormattedEdit();
	this.label12 = new Label();
	this.titrationsBL = new GridControl();
	this.baselinePanel = new Panel();
	this.timer = new System.Windows.Forms.Timer(this.components);
	this.optimizingFitPage = new WizardPage();
	this.label38 = new Label();
	this.progressBar = new ProgressBar();
	this.label1 = new Label();
	this.parametersCalibrationPage = new WizardPage();
	this.label5 = new Label();
	this.parameterCalibrationTimeList = new FormattedEdit();
	this.parameterCalibrationPlot = new PlotControl();
	this.richTextLabel3 = new RichTextLabel();
	this.regulatorInitializationPage = new WizardPage();
	this.label6 = new Label();
	this.regulatorInitializationTimeLeft = new FormattedEdit();
	this.regulatorInitializationPlot = new PlotControl();
	this.richTextLabel4 = new RichTextLabel();
	this.welcomePage.SuspendLayout();
	((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
	this.expInfoPage.SuspendLayout();
	this.groupBox6.SuspendLayout();
	this.groupBox5.SuspendLayout();
	this.decideOnInjectionsPage.SuspendLayout();
	this.groupBox1.SuspendLayout();
	this.chooseInjectionIntervalsPage.SuspendLayout();
	this.dynamicCorrectionGroup.SuspendLayout();
	this.groupBoxMeasurementPrinciple.SuspendLayout();
	this.aboutToStartPage.SuspendLayout();
	this.titrationPage.SuspendLayout();
	this.donePage.SuspendLayout();
	this.wizardPage8.SuspendLayout();
	this.optimizingFitPage.SuspendLayout();
	this.parametersCalibrationPage.SuspendLayout();
	this.regulatorInitializationPage.SuspendLayout();
	this.SuspendLayout();
	// 
	// welcomePage
	// 
	this.welcomePage.Controls.Add(this.richTextLabel9);
	this.welcomePage.Controls.Add(this.label7);
	this.welcomePage.Controls.Add(this.pictureBox1);
	this.welcomePage.Location = new Point(0, 0);
	this.welcomePage.Name = "welcomePage";
	this.welcomePage.Size = new Size(698, 374);
	this.welcomePage.TabIndex = 4;
	this.welcomePage.Visible = false;
	// 
	// richTextLabel9
	// 
	this.richTextLabel9.Location = new Point(160, 40);
	this.richTextLabel9.Name = "richTextLabel9";
	this.richTextLabel9.RTF = resources.GetString("richTextLabel9.RTF");
	this.richTextLabel9.Size = new Size(364, 82);
	this.richTextLabel9.TabIndex = 5;
	this.richTextLabel9.WordWrap = true;
	// 
	// label7
	// 
	this.label7.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.label7.Location = new Point(160, 10);
	this.label7.Name = "label7";
	this.label7.Size = new Size(458, 22);
	this.label7.TabIndex = 4;
	this.label7.Text = "Welcome to the titration experiment wizard";
	// 
	// pictureBox1
	// 
	this.pictureBox1.BackColor = Color.White;
	this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
	this.pictureBox1.Dock = DockStyle.Left;
	this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
	this.pictureBox1.Location = new Point(0, 0);
	this.pictureBox1.Name = "pictureBox1";
	this.pictureBox1.Size = new Size(150, 374);
	this.pictureBox1.TabIndex = 3;
	this.pictureBox1.TabStop = false;
	this.pictureBox1.Text = "pictureBox1";
	// 
	// expInfoPage
	// 
	this.expInfoPage.Controls.Add(this.label27);
	this.expInfoPage.Controls.Add(this.additionalInfo);
	this.expInfoPage.Controls.Add(this.groupBox6);
	this.expInfoPage.Controls.Add(this.richTextLabel6);
	this.expInfoPage.Controls.Add(this.groupBox5);
	this.expInfoPage.Controls.Add(this.richTextLabel5);
	this.expInfoPage.Location = new Point(0, 0);
	this.expInfoPage.Name = "expInfoPage";
	this.expInfoPage.Size = new Size(698, 374);
	this.expInfoPage.TabIndex = 5;
	this.expInfoPage.Visible = false;
	// 
	// label27
	// 
	this.label27.Location = new Point(272, 268);
	this.label27.Name = "label27";
	this.label27.Size = new Size(100, 16);
	this.label27.TabIndex = 11;
	this.label27.Text = "Additional info:";
	// 
	// additionalInfo
	// 
	this.additionalInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
	this.additionalInfo.DataSetKey = "experimentInfo.general.additionalInfo";
	this.additionalInfo.Location = new Point(262, 288);
	this.additionalInfo.Multiline = true;
	this.additionalInfo.Name = "additionalInfo";
	this.additionalInfo.Size = new Size(334, 31);
	this.additionalInfo.TabIndex = 12;
	this.additionalInfo.Value = null;
	this.additionalInfo.ValueTransfer = ValueTransfer.Immediate;
	// 
	// groupBox6
	// 
	this.groupBox6.Controls.Add(this.label26);
	this.groupBox6.Controls.Add(this.syringeSampleConcentration);
	this.groupBox6.Controls.Add(this.label25);
	this.groupBox6.Controls.Add(this.syringeSampleName);
	this.groupBox6.Controls.Add(this.label24);
	this.groupBox6.Controls.Add(this.syringeSampleId);
	this.groupBox6.Location = new Point(262, 166);
	this.groupBox6.Name = "groupBox6";
	this.groupBox6.Size = new Size(338, 98);
	this.groupBox6.TabIndex = 10;
	this.groupBox6.TabStop = false;
	this.groupBox6.Text = "Sample in syringe";
	// 
	// label26
	// 
	this.label26.Location = new Point(14, 22);
	this.label26.Name = "label26";
	this.label26.Size = new Size(80, 16);
	this.label26.TabIndex = 0;
	this.label26.Text = "Concentration";
	// 
	// syringeSampleConcentration
	// 
	this.syringeSampleConcentration.AllowFocus = false;
	this.syringeSampleConcentration.BackColor = Color.Transparent;
	this.syringeSampleConcentration.DataSetKey = "experimentInfo.samples.syringe.reactants[0].concMolarity";
	this.syringeSampleConcentration.DefaultPrefix = "µ";
	this.syringeSampleConcentration.EditColor = SystemColors.Window;
	this.syringeSampleConcentration.Format = "0.000##";
	this.syringeSampleConcentration.Location = new Point(108, 20);
	this.syringeSampleConcentration.Name = "syringeSampleConcentration";
	this.syringeSampleConcentration.ReadOnlyDefault = false;
	this.syringeSampleConcentration.Size = new Size(64, 20);
	this.syringeSampleConcentration.TabIndex = 1;
	this.syringeSampleConcentration.TabStop = false;
	this.syringeSampleConcentration.UsePrefix = true;
	this.syringeSampleConcentration.ValueTransfer = ValueTransfer.Immediate;
	// 
	// label25
	// 
	this.label25.Location = new Point(16, 48);
	this.label25.Name = "label25";
	this.label25.Size = new Size(38, 16);
	this.label25.TabIndex = 2;
	this.label25.Text = "Name";
	// 
	// syringeSampleName
	// 
	this.syringeSampleName.DataSetKey = "experimentInfo.samples.syringe.name";
	this.syringeSampleName.Location = new Point(108, 46);
	this.syringeSampleName.Name = "syringeSampleName";
	this.syringeSampleName.Size = new Size(226, 20);
	this.syringeSampleName.TabIndex = 3;
	this.syringeSampleName.Value = null;
	this.syringeSampleName.ValueTransfer = ValueTransfer.Immediate;
	// 
	// label24
	// 
	this.label24.Location = new Point(16, 70);
	this.label24.Name = "label24";
	this.label24.Size = new Size(38, 16);
	this.label24.TabIndex = 4;
	this.label24.Text = "Id";
	// 
	// syringeSampleId
	// 
	this.syringeSampleId.DataSetKey = "experimentInfo.samples.syringe.id";
	this.syringeSampleId.Location = new Point(108, 68);
	this.syringeSampleId.Name = "syringeSampleId";
	this.syringeSampleId.Size = new Size(226, 20);
	this.syringeSampleId.TabIndex = 5;
	this.syringeSampleId.Value = null;
	this.syringeSampleId.ValueTransfer = ValueTransfer.Immediate;
	// 
	// richTextLabel6
	// 
	this.richTextLabel6.Location = new Point(10, 56);
	this.richTextLabel6.Name = "richTextLabel6";
	this.richTextLabel6.RTF = "Some information about the experiment and sample information.";
	this.richTextLabel6.Size = new Size(216, 110);
	this.richTextLabel6.TabIndex = 8;
	this.richTextLabel6.WordWrap = true;
	// 
	// groupBox5
	// 
	this.groupBox5.Controls.Add(this.ampouleSampleId);
	this.groupBox5.Controls.Add(this.label23);
	this.groupBox5.Controls.Add(this.ampouleSampleName);
	this.groupBox5.Controls.Add(this.label22);
	this.groupBox5.Controls.Add(this.ampouleSampleConcentration);
	this.groupBox5.Controls.Add(this.label20);
	this.groupBox5.Controls.Add(this.sampleVolume);
	this.groupBox5.Controls.Add(this.sampleVolumeLabel);
	this.groupBox5.Location = new Point(262, 40);
	this.groupBox5.Name = "groupBox5";
	this.groupBox5.Size = new Size(338, 122);
	this.groupBox5.TabIndex = 9;
	this.groupBox5.TabStop = false;
	this.groupBox5.Text = "Sample in ampoule";
	// 
	// ampouleSampleId
	// 
	this.ampouleSampleId.DataSetKey = "experimentInfo.samples.ampoule.id";
	this.ampouleSampleId.Location = new Point(108, 92);
	this.ampouleSampleId.Name = "ampouleSampleId";
	this.ampouleSampleId.Size = new Size(226, 20);
	this.ampouleSampleId.TabIndex = 7;
	this.ampouleSampleId.Value = null;
	this.ampouleSampleId.ValueTransfer = ValueTransfer.Immediate;
	// 
	// label23
	// 
	this.label23.Location = new Point(12, 94);
	this.label23.Name = "label23";
	this.label23.Size = new Size(34, 16);
	this.label23.TabIndex = 6;
	this.label23.Text = "Id";
	// 
	// ampouleSampleName
	// 
	this.ampouleSampleName.DataSetKey = "experimentInfo.samples.ampoule.name";
	this.ampouleSampleName.Location = new Point(108, 70);
	this.ampouleSampleName.Name = "ampouleSampleName";
	this.ampouleSampleName.Size = new Size(226, 20);
	this.ampouleSampleName.TabIndex = 5;
	this.ampouleSampleName.Value = null;
	this.ampouleSampleName.ValueTransfer = ValueTransfer.Immediate;
	// 
	// label22
	// 
	this.label22.Location = new Point(12, 72);
	this.label22.Name = "label22";
	this.label22.Size = new Size(42, 16);
	this.label22.TabIndex = 4;
	this.label22.Text = "Name";
	// 
	// ampouleSampleConcentration
	// 
	this.ampouleSampleConcentration.AllowFocus = false;
	this.ampouleSampleConcentration.BackColor = Color.Transparent;
	this.ampouleSampleConcentration.DataSetKey = "experimentInfo.samples.ampoule.reactants[0].concMolarity";
	this.ampouleSampleConcentration.DefaultPrefix = "µ";
	this.ampouleSampleConcentration.EditColor = SystemColors.Window;
	this.ampouleSampleConcentration.Format = "0.000##";
	this.ampouleSampleConcentration.Location = new Point(108, 44);
	this.ampouleSampleConcentration.Name = "ampouleSampleConcentration";
	this.ampouleSampleConcentration.ReadOnlyDefault = false;
	this.ampouleSampleConcentration.Size = new Size(64, 20);
	this.ampouleSampleConcentration.TabIndex = 3;
	this.ampouleSampleConcentration.TabStop = false;
	this.ampouleSampleConcentration.UsePrefix = true;
	this.ampouleSampleConcentration.ValueTransfer = ValueTransfer.Immediate;
	// 
	// label20
	// 
	this.label20.Location = new Point(10, 46);
	this.label20.Name = "label20";
	this.label20.Size = new Size(78, 16);
	this.label20.TabIndex = 2;
	this.label20.Text = "Concentration";
	// 
	// sampleVolume
	// 
	this.sampleVolume.AllowFocus = false;
	this.sampleVolume.BackColor = Color.Transparent;
	this.sampleVolume.DataSetKey = "experimentInfo.samples.ampoule.volume";
	this.sampleVolume.DefaultPrefix = "m";
	this.sampleVolume.EditColor = SystemColors.Window;
	this.sampleVolume.Format = "0.000##";
	this.sampleVolume.Location = new Point(108, 20);
	this.sampleVolume.Name = "sampleVolume";
	this.sampleVolume.ReadOnlyDefault = false;
	this.sampleVolume.Size = new Size(64, 20);
	this.sampleVolume.TabIndex = 1;
	this.sampleVolume.TabStop = false;
	this.sampleVolume.UsePrefix = true;
	this.sampleVolume.ValueTransfer = ValueTransfer.Immediate;
	// 
	// sampleVolumeLabel
	// 
	this.sampleVolumeLabel.Location = new Point(10, 22);
	this.sampleVolumeLabel.Name = "sampleVolumeLabel";
	this.sampleVolumeLabel.Size = new Size(58, 16);
	this.sampleVolumeLabel.TabIndex = 0;
	this.sampleVolumeLabel.Text = "Volume";
	// 
	// richTextLabel5
	// 
	this.richTextLabel5.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel5.Location = new Point(10, 10);
	this.richTextLabel5.Name = "richTextLabel5";
	this.richTextLabel5.RTF = "Enter experiment and sample information";
	this.richTextLabel5.Size = new Size(246, 32);
	this.richTextLabel5.TabIndex = 7;
	this.richTextLabel5.WordWrap = true;
	// 
	// decideOnInjectionsPage
	// 
	this.decideOnInjectionsPage.Controls.Add(this.titrationsTotalVolume);
	this.decideOnInjectionsPage.Controls.Add(this.label11);
	this.decideOnInjectionsPage.Controls.Add(this.titrationVolumes);
	this.decideOnInjectionsPage.Controls.Add(this.richTextLabel2);
	this.decideOnInjectionsPage.Controls.Add(this.useParametersButton);
	this.decideOnInjectionsPage.Controls.Add(this.simulationButton);
	this.decideOnInjectionsPage.Controls.Add(this.groupBox1);
	this.decideOnInjectionsPage.Location = new Point(0, 0);
	this.decideOnInjectionsPage.Name = "decideOnInjectionsPage";
	this.decideOnInjectionsPage.Size = new Size(698, 374);
	this.decideOnInjectionsPage.TabIndex = 6;
	this.decideOnInjectionsPage.Visible = false;
	// 
	// titrationsTotalVolume
	// 
	this.titrationsTotalVolume.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
	this.titrationsTotalVolume.BackColor = Color.Transparent;
	this.titrationsTotalVolume.EditColor = SystemColors.Control;
	this.titrationsTotalVolume.Format = "0.000";
	this.titrationsTotalVolume.Location = new Point(568, 340);
	this.titrationsTotalVolume.Name = "titrationsTotalVolume";
	this.titrationsTotalVolume.ReadOnly = true;
	this.titrationsTotalVolume.Size = new Size(46, 20);
	this.titrationsTotalVolume.TabIndex = 13;
	this.titrationsTotalVolume.UsePrefix = true;
	this.titrationsTotalVolume.Value = 0D;
	this.titrationsTotalVolume.WantedUnit = "l";
	// 
	// label11
	// 
	this.label11.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
	this.label11.Location = new Point(480, 344);
	this.label11.Name = "label11";
	this.label11.Size = new Size(78, 18);
	this.label11.TabIndex = 12;
	this.label11.Text = "Total volume:";
	// 
	// titrationVolumes
	// 
	this.titrationVolumes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
	this.titrationVolumes.BorderStyle = ControlBorderStyle.FixedSingle;
	this.titrationVolumes.Location = new Point(480, 10);
	this.titrationVolumes.Name = "titrationVolumes";
	this.titrationVolumes.RelativeTimeOrigin = null;
	this.titrationVolumes.Size = new Size(150, 322);
	this.titrationVolumes.TabIndex = 11;
	this.titrationVolumes.UseRelativeTime = false;
	// 
	// richTextLabel2
	// 
	this.richTextLabel2.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel2.Location = new Point(10, 10);
	this.richTextLabel2.Name = "richTextLabel2";
	this.richTextLabel2.RTF = "Decide on injections";
	this.richTextLabel2.Size = new Size(158, 16);
	this.richTextLabel2.TabIndex = 7;
	this.richTextLabel2.WordWrap = true;
	// 
	// useParametersButton
	// 
	this.useParametersButton.Location = new Point(362, 90);
	this.useParametersButton.Name = "useParametersButton";
	this.useParametersButton.Size = new Size(42, 23);
	this.useParametersButton.TabIndex = 9;
	this.useParametersButton.Text = "->";
	this.useParametersButton.Click += new EventHandler(this.useParametersButton_Click);
	// 
	// simulationButton
	// 
	this.simulationButton.Location = new Point(10, 176);
	this.simulationButton.Name = "simulationButton";
	this.simulationButton.Size = new Size(394, 23);
	this.simulationButton.TabIndex = 10;
	this.simulationButton.Text = "Calculate adaptive injection volumes for binding analysis... ->";
	this.simulationButton.Click += new EventHandler(this.simulationButton_click);
	// 
	// groupBox1
	// 
	this.groupBox1.Controls.Add(this.actualTitrationDuration);
	this.groupBox1.Controls.Add(this.label4);
	this.groupBox1.Controls.Add(this.titrationDuration);
	this.groupBox1.Controls.Add(this.numTitrations);
	this.groupBox1.Controls.Add(this.label2);
	this.groupBox1.Controls.Add(this.actualTitrationVolume);
	this.groupBox1.Controls.Add(this.label3);
	this.groupBox1.Controls.Add(this.titrationVolume);
	this.groupBox1.Location = new Point(10, 40);
	this.groupBox1.Name = "groupBox1";
	this.groupBox1.Size = new Size(340, 114);
	this.groupBox1.TabIndex = 8;
	this.groupBox1.TabStop = false;
	this.groupBox1.Text = "Injection parameters";
	// 
	// actualTitrationDuration
	// 
	this.actualTitrationDuration.Location = new Point(276, 88);
	this.actualTitrationDuration.Name = "actualTitrationDuration";
	this.actualTitrationDuration.Size = new Size(56, 14);
	this.actualTitrationDuration.TabIndex = 7;
	this.actualTitrationDuration.Text = "(10s)";
	this.actualTitrationDuration.TextAlign = ContentAlignment.TopRight;
	// 
	// label4
	// 
	this.label4.Location = new Point(8, 86);
	this.label4.Name = "label4";
	this.label4.Size = new Size(100, 16);
	this.label4.TabIndex = 6;
	this.label4.Text = "Injection duration";
	// 
	// titrationDuration
	// 
	this.titrationDuration.BackColor = Color.Transparent;
	this.titrationDuration.EditColor = SystemColors.Window;
	this.titrationDuration.Format = "##m##s";
	this.titrationDuration.Location = new Point(176, 84);
	this.titrationDuration.Name = "titrationDuration";
	this.titrationDuration.ParsePrefix = false;
	this.titrationDuration.ParseRelativeTime = true;
	this.titrationDuration.Size = new Size(84, 20);
	this.titrationDuration.TabIndex = 8;
	this.titrationDuration.Value = 0D;
	this.titrationDuration.TextChanged += new EventHandler(this.titrationDuration_TextChanged);
	this.titrationDuration.Click += new EventHandler(this.titrationDuration_Click);
	// 
	// numTitrations
	// 
	this.numTitrations.AllowFocus = false;
	this.numTitrations.BackColor = Color.Transparent;
	this.numTitrations.EditColor = SystemColors.Window;
	this.numTitrations.Format = "#";
	this.numTitrations.Location = new Point(176, 24);
	this.numTitrations.Name = "numTitrations";
	this.numTitrations.ParsePrefix = false;
	this.numTitrations.Size = new Size(84, 20);
	this.numTitrations.TabIndex = 1;
	this.numTitrations.Value = 7D;
	// 
	// label2
	// 
	this.label2.Location = new Point(8, 26);
	this.label2.Name = "label2";
	this.label2.Size = new Size(130, 23);
	this.label2.TabIndex = 0;
	this.label2.Text = "Number of injections";
	// 
	// actualTitrationVolume
	// 
	this.actualTitrationVolume.Location = new Point(276, 62);
	this.actualTitrationVolume.Name = "actualTitrationVolume";
	this.actualTitrationVolume.Size = new Size(56, 14);
	this.actualTitrationVolume.TabIndex = 4;
	this.actualTitrationVolume.Text = "(10.000µl)";
	this.actualTitrationVolume.TextAlign = ContentAlignment.TopRight;
	// 
	// label3
	// 
	this.label3.Location = new Point(8, 60);
	this.label3.Name = "label3";
	this.label3.Size = new Size(100, 16);
	this.label3.TabIndex = 2;
	this.label3.Text = "Injection volume";
	// 
	// titrationVolume
	// 
	this.titrationVolume.BackColor = Color.Transparent;
	this.titrationVolume.DefaultPrefix = "µ";
	this.titrationVolume.EditColor = SystemColors.Window;
	this.titrationVolume.Format = "0.000##";
	this.titrationVolume.Location = new Point(176, 58);
	this.titrationVolume.Name = "titrationVolume";
	this.titrationVolume.Size = new Size(84, 20);
	this.titrationVolume.TabIndex = 5;
	this.titrationVolume.UsePrefix = true;
	this.titrationVolume.Value = 0D;
	this.titrationVolume.ValueUnit = "l";
	this.titrationVolume.TextChanged += new EventHandler(this.titrationVolume_TextChanged);
	// 
	// chooseInjectionIntervalsPage
	// 
	this.chooseInjectionIntervalsPage.Controls.Add(this.titrIntervalLabel);
	this.chooseInjectionIntervalsPage.Controls.Add(this.dynamicCorrectionGroup);
	this.chooseInjectionIntervalsPage.Controls.Add(this.fixedInterval);
	this.chooseInjectionIntervalsPage.Controls.Add(this.groupBoxMeasurementPrinciple);
	this.chooseInjectionIntervalsPage.Controls.Add(this.richTextLabel1);
	this.chooseInjectionIntervalsPage.Location = new Point(0, 0);
	this.chooseInjectionIntervalsPage.Name = "chooseInjectionIntervalsPage";
	this.chooseInjectionIntervalsPage.Size = new Size(698, 374);
	this.chooseInjectionIntervalsPage.TabIndex = 7;
	this.chooseInjectionIntervalsPage.Visible = false;
	// 
	// titrIntervalLabel
	// 
	this.titrIntervalLabel.Location = new Point(22, 37);
	this.titrIntervalLabel.Name = "titrIntervalLabel";
	this.titrIntervalLabel.Size = new Size(90, 14);
	this.titrIntervalLabel.TabIndex = 1;
	this.titrIntervalLabel.Text = "Titration interval:";
	// 
	// dynamicCorrectionGroup
	// 
	this.dynamicCorrectionGroup.Controls.Add(this.richTextLabel10);
	this.dynamicCorrectionGroup.Controls.Add(this.dateLabelLastDynCal);
	this.dynamicCorrectionGroup.Controls.Add(this.label14);
	this.dynamicCorrectionGroup.Controls.Add(this.performCalibration);
	this.dynamicCorrectionGroup.Location = new Point(460, 64);
	this.dynamicCorrectionGroup.Name = "dynamicCorrectionGroup";
	this.dynamicCorrectionGroup.Size = new Size(224, 242);
	this.dynamicCorrectionGroup.TabIndex = 7;
	this.dynamicCorrectionGroup.TabStop = false;
	this.dynamicCorrectionGroup.Text = "Calibrate signal";
	// 
	// richTextLabel10
	// 
	this.richTextLabel10.Location = new Point(10, 18);
	this.richTextLabel10.Name = "richTextLabel10";
	this.richTextLabel10.RTF = resources.GetString("richTextLabel10.RTF");
	this.richTextLabel10.Size = new Size(208, 92);
	this.richTextLabel10.TabIndex = 1;
	this.richTextLabel10.WordWrap = true;
	// 
	// dateLabelLastDynCal
	// 
	this.dateLabelLastDynCal.DataSetKey = null;
	this.dateLabelLastDynCal.DefaultPrefix = null;
	this.dateLabelLastDynCal.Location = new Point(24, 140);
	this.dateLabelLastDynCal.Name = "dateLabelLastDynCal";
	this.dateLabelLastDynCal.Size = new Size(116, 14);
	this.dateLabelLastDynCal.Subscribe = true;
	this.dateLabelLastDynCal.TabIndex = 3;
	this.dateLabelLastDynCal.Text = "Jan 01, 1970 1:02:03";
	this.dateLabelLastDynCal.Undefined = false;
	this.dateLabelLastDynCal.Value = 123.456789;
	this.dateLabelLastDynCal.ValueTransfer = ValueTransfer.None;
	// 
	// label14
	// 
	this.label14.AutoSize = true;
	this.label14.Location = new Point(8, 122);
	this.label14.Name = "label14";
	this.label14.Size = new Size(115, 13);
	this.label14.TabIndex = 2;
	this.label14.Text = "Time of last calibration:";
	// 
	// performCalibration
	// 
	this.performCalibration.AutoSize = true;
	this.performCalibration.DataSetKey = "wizSettings.performCalibration";
	this.performCalibration.Location = new Point(10, 164);
	this.performCalibration.Name = "performCalibration";
	this.performCalibration.ReadOnlyDefault = false;
	this.performCalibration.Size = new Size(136, 17);
	this.performCalibration.TabIndex = 0;
	this.performCalibration.Text = "Perform new calibration";
	this.performCalibration.Undefined = false;
	this.performCalibration.ValueTransfer = ValueTransfer.Immediate;
	// 
	// fixedInterval
	// 
	this.fixedInterval.AllowFocus = false;
	this.fixedInterval.BackColor = Color.Transparent;
	this.fixedInterval.DataSetKey = "wizSettings.fixedInterval";
	this.fixedInterval.EditColor = SystemColors.Window;
	this.fixedInterval.Format = "##m##s";
	this.fixedInterval.Location = new Point(116, 34);
	this.fixedInterval.Name = "fixedInterval";
	this.fixedInterval.ParsePrefix = false;
	this.fixedInterval.ParseRelativeTime = true;
	this.fixedInterval.ReadOnlyDefault = false;
	this.fixedInterval.Size = new Size(74, 20);
	this.fixedInterval.TabIndex = 2;
	this.fixedInterval.TabStop = false;
	this.fixedInterval.ValueTransfer = ValueTransfer.Immediate;
	// 
	// groupBoxMeasurementPrinciple
	// 
	this.groupBoxMeasurementPrinciple.Controls.Add(this.radioDynamicFeedback);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.labelDynamicFeedback);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.modeledFeedbackDescription);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.modeledFeedbackButton);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.modeledDescription);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.modeledButton);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.heatFlowDescription);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.heatFlowButton);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.feedBack);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.feedbackDescription);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.correctionDescription);
	this.groupBoxMeasurementPrinciple.Controls.Add(this.correctionButton);
	this.groupBoxMeasurementPrinciple.DataSetKey = "wizSettings.measurementType";
	this.groupBoxMeasurementPrinciple.Location = new Point(10, 64);
	this.groupBoxMeasurementPrinciple.Name = "groupBoxMeasurementPrinciple";
	this.groupBoxMeasurementPrinciple.ReadOnlyDefault = false;
	this.groupBoxMeasurementPrinciple.Size = new Size(440, 278);
	this.groupBoxMeasurementPrinciple.Subscribe = true;
	this.groupBoxMeasurementPrinciple.TabIndex = 6;
	this.groupBoxMeasurementPrinciple.TabStop = false;
	this.groupBoxMeasurementPrinciple.Text = "Choose measurement principle";
	this.groupBoxMeasurementPrinciple.Undefined = false;
	this.groupBoxMeasurementPrinciple.Value = 0;
	this.groupBoxMeasurementPrinciple.ValueTransfer = ValueTransfer.Immediate;
	this.groupBoxMeasurementPrinciple.CheckedChanged += new EventHandler(this.measurementType_checkedChanged);
	// 
	// radioDynamicFeedback
	// 
	this.radioDynamicFeedback.AutoCheck = false;
	this.radioDynamicFeedback.Checked = true;
	this.radioDynamicFeedback.Location = new Point(10, 134);
	this.radioDynamicFeedback.Name = "radioDynamicFeedback";
	this.radioDynamicFeedback.Readonly = false;
	this.radioDynamicFeedback.Size = new Size(120, 16);
	this.radioDynamicFeedback.TabIndex = 10;
	this.radioDynamicFeedback.TabStop = true;
	this.radioDynamicFeedback.Tag = 0;
	this.radioDynamicFeedback.Text = "Dynamic feedback";
	this.radioDynamicFeedback.CheckedChanged += new EventHandler(this.buttonDynamicFeedback_CheckedChanged);
	// 
	// labelDynamicFeedback
	// 
	this.labelDynamicFeedback.Location = new Point(28, 150);
	this.labelDynamicFeedback.Name = "labelDynamicFeedback";
	this.labelDynamicFeedback.Size = new Size(406, 30);
	this.labelDynamicFeedback.TabIndex = 11;
	this.labelDynamicFeedback.Text = "The calorimetric signal is obtained using feedback measurement. The speed of the regulator is controlled by the wizard.";
	// 
	// modeledFeedbackDescription
	// 
	this.modeledFeedbackDescription.Location = new Point(28, 247);
	this.modeledFeedbackDescription.Name = "modeledFeedbackDescription";
	this.modeledFeedbackDescription.Size = new Size(406, 26);
	this.modeledFeedbackDescription.TabIndex = 9;
	this.modeledFeedbackDescription.Text = "Like modeled correction, parameters are optimized to fit measured data, only the feedback heater is also used to shorten time constants.";
	// 
	// modeledFeedbackButton
	// 
	this.modeledFeedbackButton.AutoCheck = false;
	this.modeledFeedbackButton.Location = new Point(10, 231);
	this.modeledFeedbackButton.Name = "modeledFeedbackButton";
	this.modeledFeedbackButton.Readonly = false;
	this.modeledFeedbackButton.Size = new Size(126, 16);
	this.modeledFeedbackButton.TabIndex = 8;
	this.modeledFeedbackButton.Tag = 2;
	this.modeledFeedbackButton.Text = "Modeled feedback";
	// 
	// modeledDescription
	// 
	this.modeledDescription.Location = new Point(28, 194);
	this.modeledDescription.Name = "modeledDescription";
	this.modeledDescription.Size = new Size(406, 42);
	this.modeledDescription.TabIndex = 7;
	this.modeledDescription.Text = "A non-linear optimizer strives to find the least square fit of simulated data to measured data. The calorimetric signal is the source that best mimics the measured data plus a filtered residual.";
	// 
	// modeledButton
	// 
	this.modeledButton.AutoCheck = false;
	this.modeledButton.Location = new Point(10, 178);
	this.modeledButton.Name = "modeledButton";
	this.modeledButton.Readonly = false;
	this.modeledButton.Size = new Size(126, 16);
	this.modeledButton.TabIndex = 6;
	this.modeledButton.Tag = 2;
	this.modeledButton.Text = "Modeled correction";
	// 
	// heatFlowDescription
	// 
	this.heatFlowDescription.Location = new Point(28, 36);
	this.heatFlowDescription.Name = "heatFlowDescription";
	this.heatFlowDescription.Size = new Size(316, 16);
	this.heatFlowDescription.TabIndex = 3;
	this.heatFlowDescription.Text = "The calorimetric signal is obtained using heat flow measurement.";
	// 
	// heatFlowButton
	// 
	this.heatFlowButton.AutoCheck = false;
	this.heatFlowButton.Location = new Point(10, 18);
	this.heatFlowButton.Name = "heatFlowButton";
	this.heatFlowButton.Readonly = false;
	this.heatFlowButton.Size = new Size(100, 17);
	this.heatFlowButton.TabIndex = 2;
	this.heatFlowButton.Tag = 1;
	this.heatFlowButton.Text = "Heat flow";
	// 
	// feedBack
	// 
	this.feedBack.AutoCheck = false;
	this.feedBack.Checked = true;
	this.feedBack.Location = new Point(10, 80);
	this.feedBack.Name = "feedBack";
	this.feedBack.Readonly = false;
	this.feedBack.Size = new Size(100, 16);
	this.feedBack.TabIndex = 0;
	this.feedBack.TabStop = true;
	this.feedBack.Tag = 0;
	this.feedBack.Text = "Feedback";
	// 
	// feedbackDescription
	// 
	this.feedbackDescription.Location = new Point(28, 96);
	this.feedbackDescription.Name = "feedbackDescription";
	this.feedbackDescription.Size = new Size(406, 40);
	this.feedbackDescription.TabIndex = 1;
	this.feedbackDescription.Text = "The calorimetric signal is obtained using feedback measurement. This will give smaller time constants but higher noise. Use this setting when it is necessary to use short injection intervals.";
	// 
	// correctionDescription
	// 
	this.correctionDescription.Location = new Point(28, 66);
	this.correctionDescription.Name = "correctionDescription";
	this.correctionDescription.Size = new Size(406, 17);
	this.correctionDescription.TabIndex = 5;
	this.correctionDescription.Text = "The calorimetric signal is obtained by dynamically correcting the heat flow signal.";
	// 
	// correctionButton
	// 
	this.correctionButton.AutoCheck = false;
	this.correctionButton.Location = new Point(10, 50);
	this.correctionButton.Name = "correctionButton";
	this.correctionButton.Readonly = false;
	this.correctionButton.Size = new Size(126, 16);
	this.correctionButton.TabIndex = 4;
	this.correctionButton.Tag = 2;
	this.correctionButton.Text = "Dynamic correction";
	// 
	// richTextLabel1
	// 
	this.richTextLabel1.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel1.Location = new Point(10, 10);
	this.richTextLabel1.Name = "richTextLabel1";
	this.richTextLabel1.RTF = "Choose injection intervals and measurement type";
	this.richTextLabel1.Size = new Size(360, 18);
	this.richTextLabel1.TabIndex = 4;
	this.richTextLabel1.WordWrap = true;
	// 
	// aboutToStartPage
	// 
	this.aboutToStartPage.Controls.Add(this.syringeVolumeEdit);
	this.aboutToStartPage.Controls.Add(this.label9);
	this.aboutToStartPage.Controls.Add(this.aboutToStartInfoLabel);
	this.aboutToStartPage.Controls.Add(this.richTextLabel7);
	this.aboutToStartPage.Location = new Point(0, 0);
	this.aboutToStartPage.Name = "aboutToStartPage";
	this.aboutToStartPage.Size = new Size(698, 374);
	this.aboutToStartPage.TabIndex = 8;
	this.aboutToStartPage.Visible = false;
	// 
	// syringeVolumeEdit
	// 
	this.syringeVolumeEdit.BackColor = Color.Transparent;
	this.syringeVolumeEdit.DefaultPrefix = "µ";
	this.syringeVolumeEdit.EditColor = SystemColors.Window;
	this.syringeVolumeEdit.Format = "0.000";
	this.syringeVolumeEdit.Location = new Point(116, 134);
	this.syringeVolumeEdit.Name = "syringeVolumeEdit";
	this.syringeVolumeEdit.Size = new Size(66, 20);
	this.syringeVolumeEdit.TabIndex = 7;
	this.syringeVolumeEdit.UsePrefix = true;
	this.syringeVolumeEdit.Value = 0D;
	this.syringeVolumeEdit.WantedUnit = "l";
	this.syringeVolumeEdit.Leave += new EventHandler(this.syringeVolumeEdit_leave);
	this.syringeVolumeEdit.KeyPress += new KeyPressEventHandler(this.syringeVolumeEdit_keyPress);
	// 
	// label9
	// 
	this.label9.Location = new Point(24, 136);
	this.label9.Name = "label9";
	this.label9.Size = new Size(88, 18);
	this.label9.TabIndex = 6;
	this.label9.Text = "Syringe volume:";
	// 
	// aboutToStartInfoLabel
	// 
	this.aboutToStartInfoLabel.Location = new Point(10, 40);
	this.aboutToStartInfoLabel.Name = "aboutToStartInfoLabel";
	this.aboutToStartInfoLabel.RTF = resources.GetString("aboutToStartInfoLabel.RTF");
	this.aboutToStartInfoLabel.Size = new Size(492, 84);
	this.aboutToStartInfoLabel.TabIndex = 5;
	this.aboutToStartInfoLabel.WordWrap = true;
	// 
	// richTextLabel7
	// 
	this.richTextLabel7.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel7.Location = new Point(10, 10);
	this.richTextLabel7.Name = "richTextLabel7";
	this.richTextLabel7.RTF = "About to start the experiment";
	this.richTextLabel7.Size = new Size(185, 16);
	this.richTextLabel7.TabIndex = 4;
	this.richTextLabel7.WordWrap = true;
	// 
	// titrationPage
	// 
	this.titrationPage.Controls.Add(this.label8);
	this.titrationPage.Controls.Add(this.currentSignalEdit);
	this.titrationPage.Controls.Add(this.titrationsExp);
	this.titrationPage.Controls.Add(this.experimentPlot);
	this.titrationPage.Controls.Add(this.titrInfoLabel);
	this.titrationPage.Controls.Add(this.label15);
	this.titrationPage.Controls.Add(this.timeLeft);
	this.titrationPage.Location = new Point(0, 0);
	this.titrationPage.Name = "titrationPage";
	this.titrationPage.Size = new Size(698, 374);
	this.titrationPage.TabIndex = 9;
	this.titrationPage.Visible = false;
	// 
	// label8
	// 
	this.label8.Location = new Point(10, 42);
	this.label8.Name = "label8";
	this.label8.Size = new Size(76, 14);
	this.label8.TabIndex = 10;
	this.label8.Text = "Current signal";
	// 
	// currentSignalEdit
	// 
	this.currentSignalEdit.AllowFocus = false;
	this.currentSignalEdit.BackColor = Color.Transparent;
	this.currentSignalEdit.DataSetKey = null;
	this.currentSignalEdit.EditColor = SystemColors.Info;
	this.currentSignalEdit.Format = "0000##.";
	this.currentSignalEdit.Location = new Point(94, 40);
	this.currentSignalEdit.Name = "currentSignalEdit";
	this.currentSignalEdit.ReadOnlyDefault = false;
	this.currentSignalEdit.Size = new Size(100, 20);
	this.currentSignalEdit.Subscribe = true;
	this.currentSignalEdit.TabIndex = 11;
	this.currentSignalEdit.TabStop = false;
	this.currentSignalEdit.UsePrefix = true;
	// 
	// titrationsExp
	// 
	this.titrationsExp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
	this.titrationsExp.BorderStyle = ControlBorderStyle.FixedSingle;
	this.titrationsExp.Location = new Point(538, 48);
	this.titrationsExp.Name = "titrationsExp";
	this.titrationsExp.RelativeTimeOrigin = null;
	this.titrationsExp.Size = new Size(150, 316);
	this.titrationsExp.TabIndex = 15;
	this.titrationsExp.UseRelativeTime = false;
	// 
	// experimentPlot
	// 
	this.experimentPlot.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
	this.experimentPlot.AutoScaleX = false;
	this.experimentPlot.AutoScaleY = false;
	this.experimentPlot.BackColor = Color.Black;
	this.experimentPlot.BoundingRectColor = Color.White;
	this.experimentPlot.HasHorizontalScroller = true;
	this.experimentPlot.Location = new Point(10, 90);
	this.experimentPlot.MajorGridLineColor = Color.Green;
	this.experimentPlot.MajorTickColor = Color.White;
	this.experimentPlot.MinorGridLineColor = Color.Green;
	this.experimentPlot.MinorTickColor = Color.White;
	this.experimentPlot.Name = "experimentPlot";
	this.experimentPlot.PlotMode = StandardPlotMode.Zoom;
	this.experimentPlot.PlotPartBackColor = Color.FromArgb(0, 64, 64);
	this.experimentPlot.Size = new Size(522, 276);
	this.experimentPlot.TabIndex = 14;
	this.experimentPlot.TickTextColor = Color.White;
	this.experimentPlot.ZoomDirection = ZoomDirection.Both;
	this.experimentPlot.ZoomRectColor = Color.White;
	// 
	// titrInfoLabel
	// 
	this.titrInfoLabel.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.titrInfoLabel.Location = new Point(10, 10);
	this.titrInfoLabel.Name = "titrInfoLabel";
	this.titrInfoLabel.RTF = "Performing titration";
	this.titrInfoLabel.Size = new Size(440, 16);
	this.titrInfoLabel.TabIndex = 9;
	this.titrInfoLabel.WordWrap = true;
	// 
	// label15
	// 
	this.label15.Location = new Point(10, 66);
	this.label15.Name = "label15";
	this.label15.Size = new Size(52, 14);
	this.label15.TabIndex = 12;
	this.label15.Text = "Time left";
	// 
	// timeLeft
	// 
	this.timeLeft.AllowFocus = false;
	this.timeLeft.BackColor = Color.Transparent;
	this.timeLeft.EditColor = SystemColors.Control;
	this.timeLeft.Format = "##m ##s";
	this.timeLeft.Location = new Point(94, 62);
	this.timeLeft.Name = "timeLeft";
	this.timeLeft.ParsePrefix = false;
	this.timeLeft.ParseRelativeTime = true;
	this.timeLeft.ReadOnly = true;
	this.timeLeft.Size = new Size(100, 20);
	this.timeLeft.TabIndex = 13;
	this.timeLeft.Value = 257D;
	// 
	// donePage
	// 
	this.donePage.Controls.Add(this.subscriberCheckbox1);
	this.donePage.Controls.Add(this.richTextLabel11);
	this.donePage.Location = new Point(0, 0);
	this.donePage.Name = "donePage";
	this.donePage.Size = new Size(698, 374);
	this.donePage.TabIndex = 10;
	this.donePage.Visible = false;
	// 
	// subscriberCheckbox1
	// 
	this.subscriberCheckbox1.DataSetKey = "wizSettings.performBindingAnalysis";
	this.subscriberCheckbox1.Location = new Point(10, 40);
	this.subscriberCheckbox1.Name = "subscriberCheckbox1";
	this.subscriberCheckbox1.ReadOnlyDefault = false;
	this.subscriberCheckbox1.Size = new Size(258, 23);
	this.subscriberCheckbox1.TabIndex = 3;
	this.subscriberCheckbox1.Text = "Perform binding analysis";
	this.subscriberCheckbox1.Undefined = false;
	this.subscriberCheckbox1.ValueTransfer = ValueTransfer.Immediate;
	this.subscriberCheckbox1.Visible = false;
	// 
	// richTextLabel11
	// 
	this.richTextLabel11.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel11.Location = new Point(10, 10);
	this.richTextLabel11.Name = "richTextLabel11";
	this.richTextLabel11.RTF = "Experiment end reached";
	this.richTextLabel11.Size = new Size(260, 28);
	this.richTextLabel11.TabIndex = 2;
	this.richTextLabel11.WordWrap = true;
	// 
	// wizardPage8
	// 
	this.wizardPage8.Controls.Add(this.baselineTotalVolume);
	this.wizardPage8.Controls.Add(this.label12);
	this.wizardPage8.Controls.Add(this.titrationsBL);
	this.wizardPage8.Controls.Add(this.baselinePanel);
	this.wizardPage8.Location = new Point(0, 0);
	this.wizardPage8.Name = "wizardPage8";
	this.wizardPage8.Size = new Size(698, 374);
	this.wizardPage8.TabIndex = 11;
	this.wizardPage8.Visible = false;
	// 
	// baselineTotalVolume
	// 
	this.baselineTotalVolume.BackColor = Color.Transparent;
	this.baselineTotalVolume.EditColor = SystemColors.Control;
	this.baselineTotalVolume.Format = "0.000";
	this.baselineTotalVolume.Location = new Point(632, 320);
	this.baselineTotalVolume.Name = "baselineTotalVolume";
	this.baselineTotalVolume.ReadOnly = true;
	this.baselineTotalVolume.Size = new Size(48, 20);
	this.baselineTotalVolume.TabIndex = 7;
	this.baselineTotalVolume.UsePrefix = true;
	this.baselineTotalVolume.Value = 0D;
	this.baselineTotalVolume.WantedUnit = "l";
	// 
	// label12
	// 
	this.label12.Location = new Point(544, 324);
	this.label12.Name = "label12";
	this.label12.Size = new Size(76, 18);
	this.label12.TabIndex = 6;
	this.label12.Text = "Total volume:";
	// 
	// titrationsBL
	// 
	this.titrationsBL.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
	this.titrationsBL.BorderStyle = ControlBorderStyle.FixedSingle;
	this.titrationsBL.Location = new Point(546, 16);
	this.titrationsBL.Name = "titrationsBL";
	this.titrationsBL.RelativeTimeOrigin = null;
	this.titrationsBL.Size = new Size(150, 299);
	this.titrationsBL.TabIndex = 4;
	this.titrationsBL.UseRelativeTime = false;
	// 
	// baselinePanel
	// 
	this.baselinePanel.Dock = DockStyle.Left;
	this.baselinePanel.Location = new Point(0, 0);
	this.baselinePanel.Name = "baselinePanel";
	this.baselinePanel.Size = new Size(536, 374);
	this.baselinePanel.TabIndex = 5;
	this.baselinePanel.Text = "panel1";
	// 
	// timer
	// 
	this.timer.Interval = 500;
	this.timer.Tick += new EventHandler(this.timer_timer);
	// 
	// optimizingFitPage
	// 
	this.optimizingFitPage.Controls.Add(this.label38);
	this.optimizingFitPage.Controls.Add(this.progressBar);
	this.optimizingFitPage.Controls.Add(this.label1);
	this.optimizingFitPage.Location = new Point(0, 0);
	this.optimizingFitPage.Name = "optimizingFitPage";
	this.optimizingFitPage.Size = new Size(698, 374);
	this.optimizingFitPage.TabIndex = 12;
	this.optimizingFitPage.Visible = false;
	// 
	// label38
	// 
	this.label38.AutoSize = true;
	this.label38.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.label38.Location = new Point(10, 10);
	this.label38.Margin = new Padding(3);
	this.label38.Name = "label38";
	this.label38.Size = new Size(100, 16);
	this.label38.TabIndex = 9;
	this.label38.Text = "Optimizing fit";
	// 
	// progressBar
	// 
	this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
	this.progressBar.Location = new Point(28, 66);
	this.progressBar.Maximum = 10000;
	this.progressBar.Name = "progressBar";
	this.progressBar.Size = new Size(634, 23);
	this.progressBar.TabIndex = 8;
	// 
	// label1
	// 
	this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
	this.label1.Location = new Point(10, 35);
	this.label1.Name = "label1";
	this.label1.Size = new Size(598, 20);
	this.label1.TabIndex = 7;
	this.label1.Text = "Please wait while model parameters are being optimized...";
	// 
	// parametersCalibrationPage
	// 
	this.parametersCalibrationPage.Controls.Add(this.label5);
	this.parametersCalibrationPage.Controls.Add(this.parameterCalibrationTimeList);
	this.parametersCalibrationPage.Controls.Add(this.parameterCalibrationPlot);
	this.parametersCalibrationPage.Controls.Add(this.richTextLabel3);
	this.parametersCalibrationPage.Location = new Point(0, 0);
	this.parametersCalibrationPage.Name = "parametersCalibrationPage";
	this.parametersCalibrationPage.Size = new Size(698, 374);
	this.parametersCalibrationPage.TabIndex = 13;
	this.parametersCalibrationPage.Visible = false;
	// 
	// label5
	// 
	this.label5.Location = new Point(10, 42);
	this.label5.Name = "label5";
	this.label5.Size = new Size(52, 14);
	this.label5.TabIndex = 17;
	this.label5.Text = "Time left";
	// 
	// parameterCalibrationTimeList
	// 
	this.parameterCalibrationTimeList.AllowFocus = false;
	this.parameterCalibrationTimeList.BackColor = Color.Transparent;
	this.parameterCalibrationTimeList.EditColor = SystemColors.Control;
	this.parameterCalibrationTimeList.Format = "##m ##s";
	this.parameterCalibrationTimeList.Location = new Point(94, 40);
	this.parameterCalibrationTimeList.Name = "parameterCalibrationTimeList";
	this.parameterCalibrationTimeList.ParsePrefix = false;
	this.parameterCalibrationTimeList.ParseRelativeTime = true;
	this.parameterCalibrationTimeList.ReadOnly = true;
	this.parameterCalibrationTimeList.Size = new Size(100, 20);
	this.parameterCalibrationTimeList.TabIndex = 18;
	this.parameterCalibrationTimeList.Value = 257D;
	// 
	// parameterCalibrationPlot
	// 
	this.parameterCalibrationPlot.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
	this.parameterCalibrationPlot.AutoScaleX = false;
	this.parameterCalibrationPlot.AutoScaleY = false;
	this.parameterCalibrationPlot.BackColor = Color.Black;
	this.parameterCalibrationPlot.BoundingRectColor = Color.White;
	this.parameterCalibrationPlot.HasHorizontalScroller = true;
	this.parameterCalibrationPlot.Location = new Point(10, 66);
	this.parameterCalibrationPlot.MajorGridLineColor = Color.Green;
	this.parameterCalibrationPlot.MajorTickColor = Color.White;
	this.parameterCalibrationPlot.MinorGridLineColor = Color.Green;
	this.parameterCalibrationPlot.MinorTickColor = Color.White;
	this.parameterCalibrationPlot.Name = "parameterCalibrationPlot";
	this.parameterCalibrationPlot.PlotMode = StandardPlotMode.Zoom;
	this.parameterCalibrationPlot.PlotPartBackColor = Color.FromArgb(0, 64, 64);
	this.parameterCalibrationPlot.Size = new Size(676, 302);
	this.parameterCalibrationPlot.TabIndex = 16;
	this.parameterCalibrationPlot.TickTextColor = Color.White;
	this.parameterCalibrationPlot.ZoomDirection = ZoomDirection.Both;
	this.parameterCalibrationPlot.ZoomRectColor = Color.White;
	// 
	// richTextLabel3
	// 
	this.richTextLabel3.AutoTrimDirection = TrimDirection.Both;
	this.richTextLabel3.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel3.Location = new Point(10, 10);
	this.richTextLabel3.Name = "richTextLabel3";
	this.richTextLabel3.RTF = "Calibrating model parameters";
	this.richTextLabel3.Size = new Size(190, 16);
	this.richTextLabel3.TabIndex = 15;
	this.richTextLabel3.WordWrap = true;
	// 
	// regulatorInitializationPage
	// 
	this.regulatorInitializationPage.Controls.Add(this.label6);
	this.regulatorInitializationPage.Controls.Add(this.regulatorInitializationTimeLeft);
	this.regulatorInitializationPage.Controls.Add(this.regulatorInitializationPlot);
	this.regulatorInitializationPage.Controls.Add(this.richTextLabel4);
	this.regulatorInitializationPage.Location = new Point(0, 0);
	this.regulatorInitializationPage.Name = "regulatorInitializationPage";
	this.regulatorInitializationPage.Size = new Size(698, 374);
	this.regulatorInitializationPage.TabIndex = 14;
	this.regulatorInitializationPage.Visible = false;
	// 
	// label6
	// 
	this.label6.Location = new Point(11, 40);
	this.label6.Name = "label6";
	this.label6.Size = new Size(52, 14);
	this.label6.TabIndex = 21;
	this.label6.Text = "Time left";
	// 
	// regulatorInitializationTimeLeft
	// 
	this.regulatorInitializationTimeLeft.AllowFocus = false;
	this.regulatorInitializationTimeLeft.BackColor = Color.Transparent;
	this.regulatorInitializationTimeLeft.EditColor = SystemColors.Control;
	this.regulatorInitializationTimeLeft.Format = "##m ##s";
	this.regulatorInitializationTimeLeft.Location = new Point(95, 38);
	this.regulatorInitializationTimeLeft.Name = "regulatorInitializationTimeLeft";
	this.regulatorInitializationTimeLeft.ParsePrefix = false;
	this.regulatorInitializationTimeLeft.ParseRelativeTime = true;
	this.regulatorInitializationTimeLeft.ReadOnly = true;
	this.regulatorInitializationTimeLeft.Size = new Size(100, 20);
	this.regulatorInitializationTimeLeft.TabIndex = 22;
	this.regulatorInitializationTimeLeft.Value = 257D;
	// 
	// regulatorInitializationPlot
	// 
	this.regulatorInitializationPlot.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
	this.regulatorInitializationPlot.AutoScaleX = false;
	this.regulatorInitializationPlot.AutoScaleY = false;
	this.regulatorInitializationPlot.BackColor = Color.Black;
	this.regulatorInitializationPlot.BoundingRectColor = Color.White;
	this.regulatorInitializationPlot.HasHorizontalScroller = true;
	this.regulatorInitializationPlot.Location = new Point(11, 64);
	this.regulatorInitializationPlot.MajorGridLineColor = Color.Green;
	this.regulatorInitializationPlot.MajorTickColor = Color.White;
	this.regulatorInitializationPlot.MinorGridLineColor = Color.Green;
	this.regulatorInitializationPlot.MinorTickColor = Color.White;
	this.regulatorInitializationPlot.Name = "regulatorInitializationPlot";
	this.regulatorInitializationPlot.PlotMode = StandardPlotMode.Zoom;
	this.regulatorInitializationPlot.PlotPartBackColor = Color.FromArgb(0, 64, 64);
	this.regulatorInitializationPlot.Size = new Size(676, 302);
	this.regulatorInitializationPlot.TabIndex = 20;
	this.regulatorInitializationPlot.TickTextColor = Color.White;
	this.regulatorInitializationPlot.ZoomDirection = ZoomDirection.Both;
	this.regulatorInitializationPlot.ZoomRectColor = Color.White;
	// 
	// richTextLabel4
	// 
	this.richTextLabel4.AutoTrimDirection = TrimDirection.Both;
	this.richTextLabel4.Font = new Font("Arial", 10F, FontStyle.Bold);
	this.richTextLabel4.Location = new Point(11, 8);
	this.richTextLabel4.Name = "richTextLabel4";
	this.richTextLabel4.RTF = "Initializing regulator";
	this.richTextLabel4.Size = new Size(129, 16);
	this.richTextLabel4.TabIndex = 19;
	this.richTextLabel4.WordWrap = true;
	// 
	// TitrationWizardForm2
	// 
	this.AutoScaleBaseSize = new Size(5, 13);
	this.ClientSize = new Size(698, 414);
	this.Controls.Add(this.welcomePage);
	this.Controls.Add(this.expInfoPage);
	this.Controls.Add(this.decideOnInjectionsPage);
	this.Controls.Add(this.chooseInjectionIntervalsPage);
	this.Controls.Add(this.aboutToStartPage);
	this.Controls.Add(this.regulatorInitializationPage);
	this.Controls.Add(this.titrationPage);
	this.Controls.Add(this.parametersCalibrationPage);
	this.Controls.Add(this.optimizingFitPage);
	this.Controls.Add(this.donePage);
	this.Controls.Add(this.wizardPage8);
	this.Name = "TitrationWizardForm2";
	this.Controls.SetChildIndex(this.wizardPage8, 0);
	this.Controls.SetChildIndex(this.donePage, 0);
	this.Controls.SetChildIndex(this.optimizingFitPage, 0);
	this.Controls.SetChildIndex(this.parametersCalibrationPage, 0);
	this.Controls.SetChildIndex(this.titrationPage, 0);
	this.Controls.SetChildIndex(this.regulatorInitializationPage, 0);
	this.Controls.SetChildIndex(this.aboutToStartPage, 0);
	this.Controls.SetChildIndex(this.chooseInjectionIntervalsPage, 0);
	this.Controls.SetChildIndex(this.decideOnInjectionsPage, 0);
	this.Controls.SetChildIndex(this.expInfoPage, 0);
	this.Controls.SetChildIndex(this.welcomePage, 0);
	this.welcomePage.ResumeLayout(false);
	((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
	this.expInfoPage.ResumeLayout(false);
	this.expInfoPage.PerformLayout();
	this.groupBox6.ResumeLayout(false);
	this.groupBox6.PerformLayout();
	this.groupBox5.ResumeLayout(false);
	this.groupBox5.PerformLayout();
	this.decideOnInjectionsPage.ResumeLayout(false);
	this.groupBox1.ResumeLayout(false);
	this.chooseInjectionIntervalsPage.ResumeLayout(false);
	this.dynamicCorrectionGroup.ResumeLayout(false);
	this.dynamicCorrectionGroup.PerformLayout();
	this.groupBoxMeasurementPrinciple.ResumeLayout(false);
	this.aboutToStartPage.ResumeLayout(false);
	this.titrationPage.ResumeLayout(false);
	this.donePage.ResumeLayout(false);
	this.wizardPage8.ResumeLayout(false);
	this.optimizingFitPage.ResumeLayout(false);
	this.optimizingFitPage.PerformLayout();
	this.parametersCalibrationPage.ResumeLayout(false);
	this.regulatorInitializationPage.ResumeLayout(false);
	this.ResumeLayout(false);
}

}
}
