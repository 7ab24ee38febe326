/*
 * Hosts a ReportEditor that fills the form and edits a ReportDocument's layout and data. The
 * constructor registers the document toolbars, a menu and the editor's command listener with
 * UICommandManager. It also marks the document dirty on every layout change and keeps the title in
 * step with file name changes. The form itself handles two commands. Refining the analysis behind
 * the report closes the form and hands control back to the analyser or results form. Printing goes
 * through a print dialog.
 */
namespace GaltaVan.LabAssistant.Report
{
	using System;
	using GaltaVan.UI;
	using Outlook = System.Windows.Forms;
	
	
	using System.Resources;
	using System.Media;
	
	using GaltaVan.LabAssistant.UI;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.DataSets;
	using GaltaVan.Documents;
	using GaltaVan.WinInterop;
	using GaltaVan.Util;
	
	/// <summary>
	///	A Form for editing reports.
	/// </summary>
	public class ReportForm : LabAssistant.UI.DocumentForm, IDocumentContainer, IMDIListener, IUICommandListener
	{
		private ReportDocument reportDocument;
		private ReportEditor reportEditor;
		private ToolInterface uiInterface;

		private object hStdToolBar, hRTFToolBar, hLegendToolBar, hPlotToolBar, hPlotCalculationsToolBar;
		
		private static readonly object editHandle = new object();
		private static readonly object selectHandle = new object();
		private static readonly object zoomHandle = new object();
		private static readonly object panHandle = new object();
		private static readonly object zoomToPageHandle = new object();
		private static readonly object undoHandle = new object();
		private static readonly object redoHandle = new object();
		private static readonly object deleteObjectHandle = new object();
		private static readonly object addRTFLabelHandle = new object();
		private static readonly object trimHandle = new object();
		
		public ReportForm(ReportDocument reportDocument)
		{
			// initForm runs first so the size and title it sets are in place before the editor and
			// toolbars are added; the title is then replaced by the document name.
			initForm();
			
			uiInterface = new ToolInterface(this);
			
			this.reportDocument = reportDocument;
			
			if (FileUtilities.ShowExtensions)
				Text = reportDocument.Name;
			else
				Text = reportDocument.NameWithoutExtension;
				
			reportEditor
				= new ReportEditor(reportDocument.getReportLayout(), reportDocument.getReportData(), uiInterface, 
				   DocumentRootReference.GetRootReference(reportDocument, true));
			
			// Every layout change flags the document dirty, which drives the discard prompt in
			// processCommand.
			reportEditor.LayoutChanged += new System.EventHandler(reportEditor_LayoutChanged);
			
			Controls.Add(reportEditor);
			reportEditor.Dock = System.Windows.Forms.DockStyle.Fill;
			
			//
			// Toolbars
			//
			
			hStdToolBar = UICommandManager.AddDocumentBar(this, "reportStdToolBar");
		
			hRTFToolBar = UICommandManager.AddDocumentBar(this, "reportRTFToolBar");
			
			hLegendToolBar = UICommandManager.AddDocumentBar(this, "reportLegendToolBar");

			object hFormatToolbar = UICommandManager.AddDocumentBar(this, "reportFormatToolbar");
			
			hPlotToolBar = UICommandManager.AddDocumentBar(this, "reportPlotToolBar");

			hPlotCalculationsToolBar = UICommandManager.AddDocumentBar(this, "reportPlotCalculations");
			
			object	hMenu; hMenu = UICommandManager.AddDocumentMenu(this, "reportMenu");	
			// Registers the editor's command listener for this form's document commands.
			UICommandManager.AddDocCommandListener(this, reportEditor.CommandListener);
			
			reportDocument.FileChanged.Add(new DocumentFileEventHandler(reportDocument_NameChanged));
		}

	
		private void addZooms(Outlook.ComboBox comboBox)
		{
			comboBox.Items.Clear();
			
			comboBox.Items.Add("entire page");
			comboBox.Items.Add("33%");
			comboBox.Items.Add("50%");
			comboBox.Items.Add("100%");
			comboBox.Items.Add("200%");
			comboBox.Items.Add("400%");
			
			comboBox.SelectedIndex = 3;
		}
		
		public IDocument Document
		{
			get
			{
				return reportDocument;
			}
		}
		
		public ReportEditor getEditor()
		{
			return this.reportEditor;
		}
		
		protected override void Dispose(bool disposing) 
		{
			base.Dispose(disposing);

			// The document gives up its analysis form, if it has one, and that form is disposed
			// along with this one.
			Outlook.Form resultsForm = reportDocument.ReleaseAnalysisForm();
			if (resultsForm != null)
			{
				resultsForm.Dispose();
			}
		}
		
	
	
		private void activate() {
		}
		
		private void deactivate() {
		}

		public void onMDIActivate() {
			activate();
		}

		public void onMDIDeactivate() {
			deactivate();
		}
		
		private class ToolInterface : UIInterface
		{
			ReportForm owner;
			
			internal ToolInterface(ReportForm owner)
			{
				this.owner = owner;
			}
			
			public Object getDocView() {
				return owner;
			}

			public Outlook.Menu getMenu()
			{
				return null;
			}
		}
		
		public bool processCommand(UICommand cmd, CommandState cmdState) 
		{
			if (cmd == ReportCommand.REFINE_ANALYSIS)
			{
				// A dirty report needs OK to discard its changes; Cancel returns true, so the
				// command counts as handled with nothing changed.
				if (reportDocument.IsDirty)
				{
					if (Outlook.MessageBox.Show(this, "Discard changes?", "TAM Assistant", 
							Outlook.MessageBoxButtons.OKCancel,  Outlook.MessageBoxIcon.Warning) != Outlook.DialogResult.OK)
					{
						return true;
					}
				}
				
				AnalysisData analysisData = reportDocument.GetAnalysisData();
				
				if (analysisData != null)
				{
					// The analyser is read before Close, and RefineResults runs only after this
					// form has closed.
					IResultsAnalyser resultsAnalyser = analysisData.ResultsAnalyser;
					reportDocument.ClearDirty();
					Close();
					resultsAnalyser.RefineResults(analysisData);
				}
				else
				{
					// Without analysis data, the form falls back to a kept results form and shows
					// it again once this form closes. If neither exists, nothing happens, but the
					// command is still reported as handled.
					Outlook.Form resultsForm = reportDocument.ReleaseAnalysisForm();
					
					if (resultsForm != null)
					{
						reportDocument.ClearDirty();
						Close();
						resultsForm.Visible = true;
					}
				}
				
				return true;
			}
			else if (cmd == UICommand.PRINT)
			{
				// The print document is disposed when the using block ends, whether or not
				// printing happens.
				using (ReportPrintDocument printDocument = new ReportPrintDocument(this.reportDocument))
				{
					reportDocument.getPageSettings();
					
					// The same PrinterSettings instance goes to the dialog and to the print
					// document, so choices made in the dialog apply to the print.
					System.Drawing.Printing.PrinterSettings printerSettings = reportEditor.getPrinterSettings();
                    printDocument.PrinterSettings = printerSettings;

					Outlook.PrintDialog printDialog = new Outlook.PrintDialog();
					printDialog.PrinterSettings = printerSettings;
					if (printDialog.ShowDialog() == Outlook.DialogResult.OK)
					{
						printDocument.Print();
					}
				}
				
				return true;
			}
				
			// Returning false reports the command as not handled here.
			return false;
		}

		public bool updateCommand(UICommand cmd, CommandUpdater cu) 
		{
			// REFINE_ANALYSIS is enabled when either analysis data or a kept analysis form exists,
			// matching the two paths in processCommand.
			if (cmd == ReportCommand.REFINE_ANALYSIS)
			{
				AnalysisData analysisData = reportDocument.GetAnalysisData();
				
				if (analysisData != null)
				{
					cu.Enabled = true;
				}
				else if (reportDocument.HasAnalysisForm)
				{
					cu.Enabled = true;
				}
				else
					cu.Enabled = false;
				
				return true;
			}
			else if (cmd == UICommand.PRINT)
			{
				// Printing is always enabled.
				cu.enable();
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Initialize form object.
		/// </summary>
		private void initForm() 
		{

			this.Text = "ReportEditForm";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(506, 372);
		}
		
		/// <summary>
		/// Uses the same title rule as the constructor: the extension is shown only when
		/// FileUtilities.ShowExtensions is set.
		/// </summary>
		private void reportDocument_NameChanged(object source, DocumentFileEventArgs e)
		{
			if (FileUtilities.ShowExtensions)
				Text = reportDocument.Name;
			else
				Text = reportDocument.NameWithoutExtension;
		}

		
		private void reportEditor_LayoutChanged(object source, System.EventArgs e)
		{
			reportDocument.FlagDirty();
		}
	

		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			base.OnMouseDown(e);
		}
		
		private void InitializeComponent() {
			ResourceManager resources = new System.Resources.ResourceManager(typeof(ReportForm));
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(784, 480);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ReportForm";
		}
		
		/// <summary>
		/// Standalone entry point that opens the form on an empty layout and empty data.
		/// </summary>
		public static void Main() {
			ReportLayout reportLayout = new ReportLayout();
			ReportData reportData = new ReportData();
			ReportDocument document = new ReportDocument(reportLayout, reportData);
			
			ReportForm window = new ReportForm(document);
			Outlook.Application.Run(window);
		}
	}
}
