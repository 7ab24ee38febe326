/*
 * A Windows Forms dialog that drives a SystemUpdater against the host typed in the address box. It
 * offers a full system update, a Windows image update, entering and leaving update mode, reading
 * and setting a log level, and a set of file actions chosen from a combo box. The two update
 * buttons build an event-wired updater through CreateSystemUpdater, start it, and then block on a
 * modal status form; the updater's handlers move onto the UI thread, then feed that form and close
 * it. Most other actions build a short-lived updater, connect, make one call and disconnect in a
 * finally block, showing any exception in a message box. The combo box index is used as an
 * eActionTypes value, and it decides labels, enabled controls, browse dialogs, GO validation and
 * the dispatch in btnGo_Click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;
using DevExpress.Data;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSetFileConverter;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;
using System.Diagnostics;


namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Summary description for SystemUpdateForm.
	/// </summary>
	public class SystemUpdateForm : System.Windows.Forms.Form
	{
    /// <summary>
    /// Cursor in effect when the form was built; actions put it back after showing the wait cursor.
    /// </summary>
    private Cursor _normalCursor;
    private System.Windows.Forms.Button startUpdateButton;
		private System.Windows.Forms.TextBox addressEdit;
    private System.ComponentModel.Container components;
    private System.Windows.Forms.Label statusLabel;
    private System.Windows.Forms.Label addressLabel;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label labelLocal;
    private System.Windows.Forms.Label labelRemote;
    private System.Windows.Forms.TextBox localTextBox;
    private System.Windows.Forms.TextBox remoteTextBox;
    private System.Windows.Forms.Button browseLocal;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.Button enterUpdateModeButton;
    private System.Windows.Forms.Button leaveUpdateModeButton;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox logLevelEdit;
    private System.Windows.Forms.Button setLogLevelButton;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.CheckBox cbForceUpdate;
    private System.Windows.Forms.Button buttonUpdateWindowsImage;
    private System.Windows.Forms.Button browseRemote;
    private Label labelDays;
    private NumericUpDown numericUpDownDays;
    private ComboBox cbActionType;
    private Button btnGo;
    private CheckBox cbConvertToAscii;
    /// <summary>
    /// Status dialog of the running system or image update. The two update buttons set it, and the
    /// updater event handlers read it; while it is null, the handlers skip it.
    /// </summary>
    private SystemUpdaterStatusForm statusForm = null;

    /// <summary>
    /// Each value equals the index of the matching cbActionType entry, whose item 0 is a
    /// placeholder. Reordering either the enum or the Items.Add calls breaks the casts used by the
    /// switches. Only the first three values are explicit; the rest continue from 3, so
    /// eConvertBinaryToAscii is 12.
    /// </summary>
    private enum eActionTypes
    {
      eExecuteCommand = 1,
      eUploadFile = 2,
      eUploadFolder = 3,
      eUploadRegistry,
      eDownloadFile,
      eDownloadFolder,
      eDownloadLogFiles,
      eDownloadThermostat,
      eDownloadCalorimeters,
      eDownloadMultiCalorimeters,
      eConvertAsciiToBinary,
      eConvertBinaryToAscii,
    };

    public SystemUpdateForm()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();

      // Items follow eActionTypes order after the placeholder, so SelectedIndex can be cast
      // straight to that enum.
      cbActionType.Items.Add("<select an action>");
      cbActionType.Items.Add("Execute Remote Command");
      cbActionType.Items.Add("Upload File");
      cbActionType.Items.Add("Upload Folder");
      cbActionType.Items.Add("Upload Registry (.reg file)");

      cbActionType.Items.Add("Download File");
      cbActionType.Items.Add("Download Folder");
      cbActionType.Items.Add("Download Log Files (zipped)");
      cbActionType.Items.Add("Download Thermostat Files (zipped)");
      cbActionType.Items.Add("Download Calorimeter Files (zipped)");
      cbActionType.Items.Add("Download MultiCalorimeter Files (zipped)");

      cbActionType.Items.Add("Convert Local File (Ascii to Binary)");
      cbActionType.Items.Add("Convert Local File (Binary to Ascii)");

      // Moving from no selection to index 0 raises SelectedIndexChanged. That clears both paths
      // and disables both path rows and GO before the form is first shown.
      cbActionType.SelectedIndex = 0;

      _normalCursor = Cursor.Current;

      // The core is initialised for the updater application type and add-on packages are loaded
      // before the type registrations below.
      LabAssistantCore.Init(ApplicationType.SystemUpdater);
      LabAssistantCore.LoadAndInitAddOnPackages();

      //need to register all types that will be used in getting polynomial definitions through the updater
      PolynomialBaselineDefinition.registerType();
      TableSectionsValue.registerType();
    }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child components are released only on an explicit Dispose, not on the finalizer
			// path; the base call runs in both cases.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
    }

		#region Windows Form Designer generated code
    /// <summary>
    /// Designer-built layout and event wiring. The days spinner is limited to 1..30 and starts at
    /// 1. The action combo box is a DropDownList, so only listed actions can be picked. The address
    /// starts at the loopback address and the log level at 1. The file transfer group sits inside
    /// the Advanced group.
    /// </summary>
    private void InitializeComponent()
    {
      this.addressLabel = new System.Windows.Forms.Label();
      this.addressEdit = new System.Windows.Forms.TextBox();
      this.startUpdateButton = new System.Windows.Forms.Button();
      this.statusLabel = new System.Windows.Forms.Label();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.btnGo = new System.Windows.Forms.Button();
      this.cbActionType = new System.Windows.Forms.ComboBox();
      this.labelDays = new System.Windows.Forms.Label();
      this.numericUpDownDays = new System.Windows.Forms.NumericUpDown();
      this.browseRemote = new System.Windows.Forms.Button();
      this.button1 = new System.Windows.Forms.Button();
      this.setLogLevelButton = new System.Windows.Forms.Button();
      this.logLevelEdit = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.browseLocal = new System.Windows.Forms.Button();
      this.remoteTextBox = new System.Windows.Forms.TextBox();
      this.localTextBox = new System.Windows.Forms.TextBox();
      this.labelRemote = new System.Windows.Forms.Label();
      this.labelLocal = new System.Windows.Forms.Label();
      this.enterUpdateModeButton = new System.Windows.Forms.Button();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.leaveUpdateModeButton = new System.Windows.Forms.Button();
      this.cbForceUpdate = new System.Windows.Forms.CheckBox();
      this.buttonUpdateWindowsImage = new System.Windows.Forms.Button();
      this.cbConvertToAscii = new System.Windows.Forms.CheckBox();
      this.groupBox1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDays)).BeginInit();
      this.groupBox2.SuspendLayout();
      this.SuspendLayout();
      // 
      // addressLabel
      // 
      this.addressLabel.Location = new System.Drawing.Point(8, 16);
      this.addressLabel.Name = "addressLabel";
      this.addressLabel.Size = new System.Drawing.Size(288, 24);
      this.addressLabel.TabIndex = 0;
      this.addressLabel.Text = "Please enter name or IP address of TAM III system";
      // 
      // addressEdit
      // 
      this.addressEdit.Location = new System.Drawing.Point(8, 40);
      this.addressEdit.Name = "addressEdit";
      this.addressEdit.Size = new System.Drawing.Size(136, 20);
      this.addressEdit.TabIndex = 1;
      this.addressEdit.Text = "127.0.0.1";
      // 
      // startUpdateButton
      // 
      this.startUpdateButton.Location = new System.Drawing.Point(104, 112);
      this.startUpdateButton.Name = "startUpdateButton";
      this.startUpdateButton.Size = new System.Drawing.Size(140, 24);
      this.startUpdateButton.TabIndex = 3;
      this.startUpdateButton.Text = "Start update";
      this.startUpdateButton.Click += new System.EventHandler(this.startUpdateButton_Click);
      // 
      // statusLabel
      // 
      this.statusLabel.Location = new System.Drawing.Point(8, 72);
      this.statusLabel.Name = "statusLabel";
      this.statusLabel.Size = new System.Drawing.Size(344, 28);
      this.statusLabel.TabIndex = 2;
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.cbConvertToAscii);
      this.groupBox1.Controls.Add(this.btnGo);
      this.groupBox1.Controls.Add(this.cbActionType);
      this.groupBox1.Controls.Add(this.labelDays);
      this.groupBox1.Controls.Add(this.numericUpDownDays);
      this.groupBox1.Controls.Add(this.browseRemote);
      this.groupBox1.Controls.Add(this.button1);
      this.groupBox1.Controls.Add(this.setLogLevelButton);
      this.groupBox1.Controls.Add(this.logLevelEdit);
      this.groupBox1.Controls.Add(this.label3);
      this.groupBox1.Controls.Add(this.browseLocal);
      this.groupBox1.Controls.Add(this.remoteTextBox);
      this.groupBox1.Controls.Add(this.localTextBox);
      this.groupBox1.Controls.Add(this.labelRemote);
      this.groupBox1.Controls.Add(this.labelLocal);
      this.groupBox1.Location = new System.Drawing.Point(6, 64);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(344, 178);
      this.groupBox1.TabIndex = 2;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "File transfer";
      this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
      // 
      // btnGo
      // 
      this.btnGo.Location = new System.Drawing.Point(16, 77);
      this.btnGo.Name = "btnGo";
      this.btnGo.Size = new System.Drawing.Size(33, 23);
      this.btnGo.TabIndex = 19;
      this.btnGo.Text = "GO";
      this.btnGo.UseVisualStyleBackColor = true;
      this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
      // 
      // cbActionType
      // 
      this.cbActionType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbActionType.FormattingEnabled = true;
      this.cbActionType.Location = new System.Drawing.Point(52, 78);
      this.cbActionType.MaxDropDownItems = 13;
      this.cbActionType.Name = "cbActionType";
      this.cbActionType.Size = new System.Drawing.Size(214, 21);
      this.cbActionType.TabIndex = 10;
      this.cbActionType.SelectedIndexChanged += new System.EventHandler(this.cbActionType_SelectedIndexChanged);
      // 
      // labelDays
      // 
      this.labelDays.AutoSize = true;
      this.labelDays.Location = new System.Drawing.Point(311, 82);
      this.labelDays.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
      this.labelDays.Name = "labelDays";
      this.labelDays.Size = new System.Drawing.Size(29, 13);
      this.labelDays.TabIndex = 12;
      this.labelDays.Text = "days";
      this.labelDays.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // numericUpDownDays
      // 
      this.numericUpDownDays.Location = new System.Drawing.Point(272, 79);
      this.numericUpDownDays.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
      this.numericUpDownDays.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
      this.numericUpDownDays.Name = "numericUpDownDays";
      this.numericUpDownDays.Size = new System.Drawing.Size(38, 20);
      this.numericUpDownDays.TabIndex = 11;
      this.numericUpDownDays.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
      // 
      // browseRemote
      // 
      this.browseRemote.Location = new System.Drawing.Point(267, 51);
      this.browseRemote.Name = "browseRemote";
      this.browseRemote.Size = new System.Drawing.Size(75, 23);
      this.browseRemote.TabIndex = 5;
      this.browseRemote.Text = "Browse...";
      this.browseRemote.Click += new System.EventHandler(this.buttonBrowseRemote_Click);
      // 
      // button1
      // 
      this.button1.Location = new System.Drawing.Point(235, 142);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(75, 23);
      this.button1.TabIndex = 18;
      this.button1.Text = "Get";
      this.button1.Click += new System.EventHandler(this.getLogLevelButton_Click);
      // 
      // setLogLevelButton
      // 
      this.setLogLevelButton.Location = new System.Drawing.Point(150, 142);
      this.setLogLevelButton.Name = "setLogLevelButton";
      this.setLogLevelButton.Size = new System.Drawing.Size(75, 23);
      this.setLogLevelButton.TabIndex = 17;
      this.setLogLevelButton.Text = "Set";
      this.setLogLevelButton.Click += new System.EventHandler(this.setLogLevelButton_Click);
      // 
      // logLevelEdit
      // 
      this.logLevelEdit.Location = new System.Drawing.Point(102, 143);
      this.logLevelEdit.Name = "logLevelEdit";
      this.logLevelEdit.Size = new System.Drawing.Size(40, 20);
      this.logLevelEdit.TabIndex = 16;
      this.logLevelEdit.Text = "1";
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(8, 143);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(100, 23);
      this.label3.TabIndex = 15;
      this.label3.Text = "LogLevel:";
      // 
      // browseLocal
      // 
      this.browseLocal.Location = new System.Drawing.Point(267, 27);
      this.browseLocal.Name = "browseLocal";
      this.browseLocal.Size = new System.Drawing.Size(75, 23);
      this.browseLocal.TabIndex = 2;
      this.browseLocal.Text = "Browse...";
      this.browseLocal.Click += new System.EventHandler(this.browseLocalButton_Click);
      // 
      // remoteTextBox
      // 
      this.remoteTextBox.Location = new System.Drawing.Point(102, 52);
      this.remoteTextBox.Name = "remoteTextBox";
      this.remoteTextBox.Size = new System.Drawing.Size(164, 20);
      this.remoteTextBox.TabIndex = 4;
      this.remoteTextBox.TextChanged += new System.EventHandler(this.remoteTextBox_TextChanged);
      // 
      // localTextBox
      // 
      this.localTextBox.Location = new System.Drawing.Point(102, 28);
      this.localTextBox.Name = "localTextBox";
      this.localTextBox.Size = new System.Drawing.Size(164, 20);
      this.localTextBox.TabIndex = 1;
      this.localTextBox.TextChanged += new System.EventHandler(this.localTextBox_TextChanged);
      // 
      // labelRemote
      // 
      this.labelRemote.Location = new System.Drawing.Point(14, 58);
      this.labelRemote.Name = "labelRemote";
      this.labelRemote.Size = new System.Drawing.Size(84, 23);
      this.labelRemote.TabIndex = 3;
      this.labelRemote.Text = "Remote file:";
      // 
      // labelLocal
      // 
      this.labelLocal.Location = new System.Drawing.Point(14, 32);
      this.labelLocal.Name = "labelLocal";
      this.labelLocal.Size = new System.Drawing.Size(84, 16);
      this.labelLocal.TabIndex = 0;
      this.labelLocal.Text = "Local file:";
      // 
      // enterUpdateModeButton
      // 
      this.enterUpdateModeButton.Location = new System.Drawing.Point(42, 26);
      this.enterUpdateModeButton.Name = "enterUpdateModeButton";
      this.enterUpdateModeButton.Size = new System.Drawing.Size(130, 23);
      this.enterUpdateModeButton.TabIndex = 0;
      this.enterUpdateModeButton.Text = "Enter update mode";
      this.enterUpdateModeButton.Click += new System.EventHandler(this.enterUpdateModeButton_Click);
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.leaveUpdateModeButton);
      this.groupBox2.Controls.Add(this.groupBox1);
      this.groupBox2.Controls.Add(this.enterUpdateModeButton);
      this.groupBox2.Location = new System.Drawing.Point(10, 170);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(356, 248);
      this.groupBox2.TabIndex = 6;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Advanced";
      this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
      // 
      // leaveUpdateModeButton
      // 
      this.leaveUpdateModeButton.Location = new System.Drawing.Point(184, 26);
      this.leaveUpdateModeButton.Name = "leaveUpdateModeButton";
      this.leaveUpdateModeButton.Size = new System.Drawing.Size(130, 23);
      this.leaveUpdateModeButton.TabIndex = 1;
      this.leaveUpdateModeButton.Text = "Leave update mode";
      this.leaveUpdateModeButton.Click += new System.EventHandler(this.leaveUpdateModeButton_Click);
      // 
      // cbForceUpdate
      // 
      this.cbForceUpdate.Location = new System.Drawing.Point(254, 112);
      this.cbForceUpdate.Name = "cbForceUpdate";
      this.cbForceUpdate.Size = new System.Drawing.Size(104, 24);
      this.cbForceUpdate.TabIndex = 4;
      this.cbForceUpdate.Text = "Force update";
      // 
      // buttonUpdateWindowsImage
      // 
      this.buttonUpdateWindowsImage.Location = new System.Drawing.Point(104, 142);
      this.buttonUpdateWindowsImage.Name = "buttonUpdateWindowsImage";
      this.buttonUpdateWindowsImage.Size = new System.Drawing.Size(140, 23);
      this.buttonUpdateWindowsImage.TabIndex = 5;
      this.buttonUpdateWindowsImage.Text = "Update Windows Image...";
      this.buttonUpdateWindowsImage.UseVisualStyleBackColor = true;
      this.buttonUpdateWindowsImage.Click += new System.EventHandler(this.buttonUpdateWindowsImage_Click);
      // 
      // cbConvertToAscii
      // 
      this.cbConvertToAscii.AutoSize = true;
      this.cbConvertToAscii.Location = new System.Drawing.Point(52, 107);
      this.cbConvertToAscii.Name = "cbConvertToAscii";
      this.cbConvertToAscii.Size = new System.Drawing.Size(126, 17);
      this.cbConvertToAscii.TabIndex = 20;
      this.cbConvertToAscii.Text = "Convert files to ASCII";
      this.cbConvertToAscii.UseVisualStyleBackColor = true;
      // 
      // SystemUpdateForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(376, 430);
      this.Controls.Add(this.buttonUpdateWindowsImage);
      this.Controls.Add(this.cbForceUpdate);
      this.Controls.Add(this.statusLabel);
      this.Controls.Add(this.startUpdateButton);
      this.Controls.Add(this.addressEdit);
      this.Controls.Add(this.addressLabel);
      this.Controls.Add(this.groupBox2);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "SystemUpdateForm";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
      this.Text = "TAM III System Updater";
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDays)).EndInit();
      this.groupBox2.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
		#endregion

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // STAThread on Main gives the UI thread the single-threaded apartment that the common file
      // and folder dialogs need; Run blocks until this form closes.
      Application.Run(new SystemUpdateForm());
    }

    private SystemUpdater CreateSystemUpdater()
    {
      // The updater keeps the address string as it is now; later edits to the box do not change
      // it.
      SystemUpdater result = new SystemUpdater(addressEdit.Text);
      result.UpdateCompleted += new EventHandler(systemUpdater_UpdateCompleted);
      result.ErrorOccured += new SystemUpdaterErrorEventHandler(systemUpdater_ErrorOccured);
      result.StatusChanged += new SystemUpdaterStatusEventHandler(systemUpdater_StatusChanged);

      // Failures then come through ErrorOccured instead of being thrown at BeginUpdate's caller,
      // and that handler is what closes the status dialog on failure.
      result.ThrowActionException = false; // just reports the error
      return result;
    }

    private void systemUpdater_UpdateCompleted(object source, EventArgs e)
    {
      // Events may arrive on a worker thread. The handler re-posts itself to the UI thread with
      // BeginInvoke and returns, so the second pass runs with InvokeRequired false.
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new EventHandler(systemUpdater_UpdateCompleted));
        return;
      }
      if (statusForm != null)
      {
        // Setting DialogResult on a modal form closes it, which lets ShowDialog return in the
        // button handler that opened it.
        statusForm.DialogResult = DialogResult.OK;
      }
      MessageBox.Show(this, string.Format("Update was performed successfully."), "TAM III System Updater",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void systemUpdater_ErrorOccured(object source, SystemUpdaterErrorEventArgs e)
    {
      Cursor.Current = _normalCursor;
      if (this.InvokeRequired)
      {
        // Re-posts with the original source and arguments, so the UI-thread pass reports the same
        // action and exception.
        this.BeginInvoke(new SystemUpdaterErrorEventHandler(systemUpdater_ErrorOccured), new object[] { source, e });
        return;
      }
      if (statusForm != null)
      {
        statusForm.DialogResult = DialogResult.OK;
      }
      // Two message boxes appear in turn: first the failed action and the exception message, then
      // the stack trace.
      MessageBox.Show(this, string.Format("Failed to perform action: {0}\nError: {1}",e.Action, e.Exception.Message), "TAM III System Updater",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
      MessageBox.Show(this, string.Format("Stack Trace: {0}\n", e.Exception.StackTrace), "TAM III System Updater",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void systemUpdater_StatusChanged(object source, SystemUpdaterStatusEventArgs e)
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new SystemUpdaterStatusEventHandler(systemUpdater_StatusChanged), new object[] { source, e });
        return;
      }
      if (statusForm != null)
      {
        // Status strings are shown only while a status form exists; any update that arrives while
        // statusForm is null is dropped.
        statusForm.SetStatusStrings(e.GetStatusStrings());
      }
    }

    private void startUpdateButton_Click(object sender, System.EventArgs e)
    {
      SystemUpdater systemUpdater;
      // The field is assigned before the updater starts, so handlers fired during or after
      // BeginUpdate can already reach the dialog.
      statusForm = new SystemUpdaterStatusForm();
      // The using block disposes the dialog once ShowDialog returns. That happens when the
      // completion or error handler sets its DialogResult, or when the user closes it.
      using (statusForm)
      {
        systemUpdater = CreateSystemUpdater();
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.BeginUpdate(cbForceUpdate.Checked);

        Cursor.Current = _normalCursor;
        // Blocks here while the updater reports status; the local updater reference is held until
        // this call returns.
        statusForm.ShowDialog();
        systemUpdater = null;
      }
    }

    private void UpdateUI()
    {
    }

    private void UpdateStatus()
    {
      statusLabel.Text = "";
    }

    /// <summary>
    /// Unlike the updater handlers, this uses Invoke, which waits for UpdateStatus to finish on the
    /// UI thread before the calling thread continues.
    /// </summary>
    private void StatusChanged(object source, System.EventArgs e)
    {
      if (this.InvokeRequired)
      {
        this.Invoke(new MethodInvoker(UpdateStatus));
        return;
      }
      UpdateStatus();
    }

    private void groupBox1_Enter(object sender, System.EventArgs e)
    {

    }

    private void ShowError(Exception e)
    {
      // Shows only the exception message, with no owner window and no stack trace.
      MessageBox.Show(e.Message, "TAM III Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void Download()
    {
      // This is the pattern shared by the remote actions. Connect sits outside the inner try, so
      // the finally's Disconnect runs only after a successful connection. An exception at either
      // level ends in ShowError.
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Local path first, remote path second; Upload's CopyFile takes its paths in the
          // opposite order.
          systemUpdater.DownloadFile(localTextBox.Text, remoteTextBox.Text);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void DownloadLogFiles()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          string fileName = localTextBox.Text;
          // An empty destination stops the action after connecting but before any transfer; the
          // return still passes through the finally, so the connection is closed.
          if(fileName == null || fileName.Length == 0)
          {
            Cursor.Current = _normalCursor;
            MessageBox.Show("You must specify a destination filename", "TAM III Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }
          // The suffix check ignores case: "logs" becomes "logs.zip", while "Logs.ZIP" is left as
          // it is.
          if(!fileName.ToLower().EndsWith(".zip")) fileName = fileName + ".zip";

          EmbeddedVersionChanges changes = systemUpdater.CheckVersions();
          // The version comparison for the LabAssistant program decides which DownloadLogFiles
          // overload is called.
          if(changes.GetVersionChange(EmbeddedProgram.LabAssistant) == VersionChange.EmbeddedOlder)
          {
            // On this path a days value other than 1 only earns a warning; the single-argument
            // download still runs.
            if(numericUpDownDays.Value != 1)
            {
              Cursor.Current = _normalCursor;
              MessageBox.Show("Because of a version mismatch, TAM III Updater can only provide the most recent log files", "TAM III Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Puts back the wait cursor that the warning branch reset before its message box.
            Cursor.Current = Cursors.WaitCursor;

            //wd's version is too old to support multiple log file days so we do what we can
            systemUpdater.DownloadLogFiles(fileName);
          }
          else
          {
            // The spinner holds whole numbers 1..30 with no decimal places, so Value.ToString
            // gives text like "7" that int.Parse accepts.
            systemUpdater.DownloadLogFiles(fileName, int.Parse(numericUpDownDays.Value.ToString()));
          }
          
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void DownloadThermostat ()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // The convert checkbox is visible only for the thermostat and calorimeter downloads, and
          // every action change unchecks it, so it is false unless the user ticked it for one of
          // these.
          systemUpdater.DownloadThermostatCalibrationFiles(localTextBox.Text, cbConvertToAscii.Checked);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void DownloadCalorimeters()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Same flow as DownloadThermostat, fetching the calorimeter calibration files instead.
          systemUpdater.DownloadCalorimeterCalibrationFiles(localTextBox.Text, cbConvertToAscii.Checked);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void DownloadMultiCalorimeters()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Same flow as DownloadThermostat, fetching the multi-calorimeter calibration files
          // instead.
          systemUpdater.DownloadMultiCalorimeterCalibrationFiles(localTextBox.Text, cbConvertToAscii.Checked);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void ConvertLocalFileAsciiToBinary()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        try
        {
          // Runs locally without connecting; the path in the local box is passed as both the
          // source and the destination of the conversion.
          DataSetFileConverter.DataSetFileConverter.Convert(localTextBox.Text, DataSetFileConversion.ASCIIToBinary, localTextBox.Text);
        }
        finally
        {
          Cursor.Current = _normalCursor;
        }
      }
      catch (Exception ex)
      {
        ShowError(ex);
      }
    }

    private void ConvertLocalFileBinaryToAscii()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        try
        {
          // Mirror of ConvertLocalFileAsciiToBinary with the conversion direction reversed.
          DataSetFileConverter.DataSetFileConverter.Convert(localTextBox.Text, DataSetFileConversion.BinaryToASCII, localTextBox.Text);
        }
        finally
        {
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void browseLocalButton_Click(object sender, EventArgs e)
    {
      Cursor.Current = Cursors.WaitCursor;
      // Upload file and upload registry choose an existing file to send, so an open dialog with
      // CheckFileExists is used; the registry case narrows the filter to .reg files.
      if ((cbActionType.SelectedIndex == (int)eActionTypes.eUploadFile) ||
        (cbActionType.SelectedIndex == (int)eActionTypes.eUploadRegistry))
      {
        OpenFileDialog fd = new OpenFileDialog();
        fd.CheckFileExists = true;
        if (cbActionType.SelectedIndex == (int) eActionTypes.eUploadRegistry)
          fd.Filter = "Data files (*.reg)|*.reg";
        else fd.Filter = "All files (*.*)|*.*";
        if(fd.ShowDialog() == DialogResult.OK) localTextBox.Text = fd.FileName;
      }
      else if ((cbActionType.SelectedIndex == (int) eActionTypes.eUploadFolder) ||
              (cbActionType.SelectedIndex == (int) eActionTypes.eDownloadFolder))
      {
        FolderBrowserDialog fbd = new FolderBrowserDialog();
        // The new-folder button shows only for folder download, where the local folder is the
        // destination.
        fbd.ShowNewFolderButton = (cbActionType.SelectedIndex == (int)eActionTypes.eDownloadFolder) ? true: false;
        // Opens the browser at the path already typed in the local box.
        fbd.SelectedPath = localTextBox.Text;
        if(fbd.ShowDialog() == DialogResult.OK) localTextBox.Text = fbd.SelectedPath;
      }
      else
      {
        // Download file, the zip downloads and the local conversions all get a save dialog. With
        // the overwrite prompt off, picking an existing file, as the conversions need, raises no
        // warning. Execute and the placeholder never reach here because their local browse button
        // is disabled.
        SaveFileDialog fd = new SaveFileDialog();
        fd.OverwritePrompt = false;
        fd.FileName = localTextBox.Text;
        if((cbActionType.SelectedIndex == (int) eActionTypes.eDownloadLogFiles) ||
          (cbActionType.SelectedIndex == (int) eActionTypes.eDownloadThermostat) ||
          (cbActionType.SelectedIndex == (int) eActionTypes.eDownloadCalorimeters) ||
          (cbActionType.SelectedIndex == (int) eActionTypes.eDownloadMultiCalorimeters))
        {
          fd.Filter = "Zip files (*.zip)|*.zip";
        }
        else if((cbActionType.SelectedIndex == (int) eActionTypes.eConvertAsciiToBinary) ||
                (cbActionType.SelectedIndex == (int) eActionTypes.eConvertBinaryToAscii))
        {
          fd.Filter = "All files (*.*)|*.*";
        }
        else
        {
          fd.Filter = "All files (*.*)|*.*";
        }
        
        if(fd.ShowDialog() == DialogResult.OK) localTextBox.Text = fd.FileName;
      }
      Cursor.Current = _normalCursor;
    }

    private void buttonBrowseRemote_Click(object sender, System.EventArgs e)
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        // Connecting and disconnecting first checks that the host is reachable; a failure goes to
        // ShowError before the remote browser opens.
        systemUpdater.Connect();
        systemUpdater.Disconnect();
        string root = remoteTextBox.Text;
        // An empty remote box starts the remote browser at the C: drive root.
        if(root.Length == 0) root = @"c:\";
        using(RemoteBrowserForm dlg = new RemoteBrowserForm(addressEdit.Text, root))
        {
          DialogResult result = dlg.ShowDialog(this);
          if(result == DialogResult.OK)
          {
            // Only an OK result replaces the remote path; cancelling leaves the box unchanged.
            remoteTextBox.Text = dlg.PathSelectedFile;
          }
        }
        Cursor.Current = _normalCursor;
      }
      catch(Exception excep)
      {
        ShowError(excep);
      }
    }

    private void Upload()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Remote destination first, local source second.
          systemUpdater.CopyFile(remoteTextBox.Text, localTextBox.Text);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void groupBox2_Enter(object sender, System.EventArgs e)
    {

    }

    private void enterUpdateModeButton_Click(object sender, System.EventArgs e)
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          systemUpdater.EnterUpdateMode();
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void leaveUpdateModeButton_Click(object sender, System.EventArgs e)
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          systemUpdater.LeaveUpdateMode();
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void setLogLevelButton_Click(object sender, System.EventArgs e)
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          systemUpdater.SetLogLevel(int.Parse(logLevelEdit.Text));
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void getLogLevelButton_Click(object sender, EventArgs e)
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          logLevelEdit.Text = systemUpdater.GetLogLevel().ToString();
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void SetRegistry()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // The chosen .reg file goes to a fixed path on the remote system, and Regedt32 is then
          // run with /s against that same path. The copy has to complete first because the command
          // reads that file.
          systemUpdater.CopyFile("C:\\RegistryUpdate.reg", localTextBox.Text);
          systemUpdater.ExecuteCommand("C:\\Windows\\System32\\Regedt32.exe /s C:\\RegistryUpdate.reg",10000);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    /// <summary>
    /// Sends the remote box text exactly as typed; for this action that row is relabelled Command.
    /// </summary>
    private void Execute()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // As in the other actions, a connect or command failure is reported through ShowError.
          systemUpdater.ExecuteCommand(remoteTextBox.Text, 0);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch(Exception ex)
      {
        ShowError(ex);
      }
    }

    private void buttonUpdateWindowsImage_Click(object sender, System.EventArgs e)
    {
      SystemUpdater systemUpdater;
      string imageFolder;
      statusForm = new SystemUpdaterStatusForm();
      using (statusForm)
      {
        systemUpdater = CreateSystemUpdater();
        // Lets the user specify the folder (usually on a mounted write-enabled
        // CD which with to perform the update.
        using(FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
          // Unlike startUpdateButton_Click, the updater and the status form already exist when the
          // folder prompt appears. Cancelling returns out of both using blocks, so the status form
          // is disposed without ever being shown.
          if(dialog.ShowDialog() != DialogResult.OK)
          {
            return;
          }
          imageFolder = dialog.SelectedPath;
        }
        // Now perform the update..
        Cursor.Current = Cursors.WaitCursor;
        // Starts the image update from the chosen folder; the status dialog below then blocks
        // until a handler closes it.
        systemUpdater.BeginUpdateWindowsEmbedded(imageFolder);

        Cursor.Current = _normalCursor;
        statusForm.ShowDialog();
      }
    }

    private void UploadFolder()
    {
      // Paths of three characters or fewer, such as a bare drive root like "C:\", are refused
      // before any connection is made.
      if (localTextBox.Text.Length <= 3)
      {
        MessageBox.Show(this, "Path to the local folder is invalid.", "Upload folder", MessageBoxButtons.OK);
        return;
      }
      try
      {
        // The negated FF.EndSep result picks which FF helper supplies the local prefix that is
        // replaced in each file path below.
        bool sep = !FF.EndSep(localTextBox.Text);
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Lists every file under the local folder, subfolders included, as full paths. An empty
          // folder means nothing is copied, though the connection is still opened and closed.
          string[] files = Directory.GetFiles(localTextBox.Text, "*", SearchOption.AllDirectories);
          string remoteFile;
          foreach (string file in files)
          {
            // String.Replace swaps every occurrence of that prefix, not only the leading one, for
            // the remote folder text to build each destination path.
            if (sep) 
              remoteFile = file.Replace(FF.GetFilePath(localTextBox.Text), remoteTextBox.Text);
            else
              remoteFile = file.Replace(FF.RemoveSep(localTextBox.Text), remoteTextBox.Text);
            // Files are sent one at a time, so an exception stops the loop with earlier files
            // already copied and later ones not.
            systemUpdater.CopyFile(remoteFile, file);
          }
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch (Exception ex)
      {
        ShowError(ex);
      }
    }

    private void DownloadFolder()
    {
      try
      {
        SystemUpdater systemUpdater = new SystemUpdater(addressEdit.Text);
        Cursor.Current = Cursors.WaitCursor;
        systemUpdater.Connect();
        try
        {
          // Local destination first, remote source second, the same order as DownloadFile.
          systemUpdater.DownloadFolderRecursive(localTextBox.Text, remoteTextBox.Text);
        }
        finally
        {
          systemUpdater.Disconnect();
          Cursor.Current = _normalCursor;
        }
      }
      catch (Exception ex)
      {
        ShowError(ex);
      }
    }

    private void cbActionType_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Each selection first resets both labels, clears both paths and hides the optional
      // controls; the switch then applies only what differs for the chosen action.
      this.labelLocal.Text = "Local File:";
      this.labelRemote.Text = "Remote File:";
      this.labelLocal.Enabled = true;
      this.labelRemote.Enabled = true;
      numericUpDownDays.Visible = false;
      // Clearing the boxes raises TextChanged, and with both empty, TextHasChanged leaves GO
      // disabled for every action.
      localTextBox.Text = "";
      remoteTextBox.Text = "";
      browseRemote.Visible = true;
      btnGo.Enabled = false;
      cbConvertToAscii.Visible = false;
      cbConvertToAscii.Checked = false;
      switch (cbActionType.SelectedIndex)
      {
        case 0:
          this.labelLocal.Enabled = false;
          this.labelRemote.Enabled = false;
          break;
        // The command goes in the remote box, so only the remote row stays enabled, and its browse
        // button is hidden rather than disabled.
        case (int)eActionTypes.eExecuteCommand:
          this.labelLocal.Text = "N/A";
          this.labelRemote.Text = "Command:";
          this.labelLocal.Enabled = false;
          this.browseRemote.Visible = false;
          break;
        case (int) eActionTypes.eUploadFile:
          break;
        case (int) eActionTypes.eUploadFolder:
          this.labelLocal.Text = "Local Folder:";
          this.labelRemote.Text = "Remote Folder:";
          break;
        case (int) eActionTypes.eUploadRegistry:
          this.labelLocal.Text = "Reg File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          break;
        case (int) eActionTypes.eDownloadFile:
          break;
        case (int) eActionTypes.eDownloadFolder:
          this.labelLocal.Text = "Local Folder:";
          this.labelRemote.Text = "Remote Folder:";
          break;
        case (int) eActionTypes.eDownloadLogFiles:
          this.labelLocal.Text = "Zip File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          numericUpDownDays.Visible = true;
          break;
        case (int) eActionTypes.eDownloadThermostat:
          this.labelLocal.Text = "Zip File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          this.cbConvertToAscii.Visible = true;
          break;
        case (int) eActionTypes.eDownloadCalorimeters:
          this.labelLocal.Text = "Zip File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          this.cbConvertToAscii.Visible = true;
          break;
        case (int) eActionTypes.eDownloadMultiCalorimeters:
          this.labelLocal.Text = "Zip File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          this.cbConvertToAscii.Visible = true;
          break;
        case (int) eActionTypes.eConvertAsciiToBinary:
          this.labelLocal.Text = "Local File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          this.cbConvertToAscii.Visible = false;
          break;
        case (int) eActionTypes.eConvertBinaryToAscii:
          this.labelLocal.Text = "Local File:";
          this.labelRemote.Text = "N/A";
          this.labelRemote.Enabled = false;
          this.cbConvertToAscii.Visible = false;
          break;
      }
      // The label Enabled states set above drive the matching text box and browse button, so a
      // case disables a whole row just by disabling its label.
      this.localTextBox.Enabled = this.labelLocal.Enabled;
      this.browseLocal.Enabled = this.labelLocal.Enabled;
      this.remoteTextBox.Enabled = this.labelRemote.Enabled;
      this.browseRemote.Enabled = this.labelRemote.Enabled;
      // The days caption follows the spinner, which is shown only for the log download.
      this.labelDays.Visible = numericUpDownDays.Visible;
    }

    private void btnGo_Click(object sender, EventArgs e)
    {
      // Index 0, the placeholder, has no case, so GO does nothing there; TextHasChanged keeps GO
      // disabled for it anyway.
      switch (cbActionType.SelectedIndex)
      {
        case (int) eActionTypes.eExecuteCommand:
          Execute();
          break;
        case (int) eActionTypes.eUploadFile:
          Upload();
          break;
        case (int) eActionTypes.eUploadFolder:
          UploadFolder();
          break;
        case (int) eActionTypes.eUploadRegistry:
          SetRegistry();
          break;
        case (int) eActionTypes.eDownloadFile:
          Download();
          break;
        case (int) eActionTypes.eDownloadFolder:
          DownloadFolder();
          break;
        case (int) eActionTypes.eDownloadLogFiles:
          DownloadLogFiles();
          break;
        case (int) eActionTypes.eDownloadThermostat:
          DownloadThermostat();
          break;
        case (int) eActionTypes.eDownloadCalorimeters:
          DownloadCalorimeters();
          break;
        case (int) eActionTypes.eDownloadMultiCalorimeters:
          DownloadMultiCalorimeters();
          break;
        case (int) eActionTypes.eConvertAsciiToBinary:
          ConvertLocalFileAsciiToBinary();
          break;
        case (int) eActionTypes.eConvertBinaryToAscii:
          ConvertLocalFileBinaryToAscii();
          break;
      }
    }

    private void localTextBox_TextChanged(object sender, EventArgs e)
    {
      TextHasChanged();
    }

    private void remoteTextBox_TextChanged(object sender, EventArgs e)
    {
      TextHasChanged();
    }

    /// <summary>
    /// GO is enabled only when the paths the selected action reads are filled in. For actions that
    /// read a local file or folder, the FF check on that path must also pass; download destinations
    /// are not checked.
    /// </summary>
    private void TextHasChanged()
    {
      switch (cbActionType.SelectedIndex)
      {
        case 0:
          btnGo.Enabled = false;
          break;
        case (int)eActionTypes.eExecuteCommand:
          // Execute needs only a command; the local box is disabled for it.
          btnGo.Enabled = remoteTextBox.Text.Length > 0;
          break;
        case (int)eActionTypes.eUploadFile:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && 
                          (remoteTextBox.Text.Length > 0) && (FF.FileExists(localTextBox.Text));
          break;
        case (int)eActionTypes.eUploadFolder:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && 
                          (remoteTextBox.Text.Length > 0) && (FF.DirExists(localTextBox.Text));
          break;
        case (int)eActionTypes.eUploadRegistry:
          // Registry upload ignores the remote box because SetRegistry uses a fixed remote path.
          btnGo.Enabled = (localTextBox.Text.Length > 0) && (FF.FileExists(localTextBox.Text));
          break;
        case (int)eActionTypes.eDownloadFile:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && (remoteTextBox.Text.Length > 0);
          break;
        case (int)eActionTypes.eDownloadFolder:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && (remoteTextBox.Text.Length > 0);
          break;
        case (int)eActionTypes.eDownloadLogFiles:
          // The log and calibration downloads need only the local zip path; nothing is entered for
          // the remote side.
          btnGo.Enabled = (localTextBox.Text.Length > 0);
          break;
        case (int)eActionTypes.eDownloadThermostat:
          btnGo.Enabled = localTextBox.Text.Length > 0;
          break;
        case (int)eActionTypes.eDownloadCalorimeters:
          btnGo.Enabled = localTextBox.Text.Length > 0;
          break;
        case (int)eActionTypes.eDownloadMultiCalorimeters:
          btnGo.Enabled = localTextBox.Text.Length > 0;
          break;
        case (int)eActionTypes.eConvertAsciiToBinary:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && (FF.FileExists(localTextBox.Text));
          break;
        case (int)eActionTypes.eConvertBinaryToAscii:
          btnGo.Enabled = (localTextBox.Text.Length > 0) && (FF.FileExists(localTextBox.Text));
          break;
      }
    }
	}

}
