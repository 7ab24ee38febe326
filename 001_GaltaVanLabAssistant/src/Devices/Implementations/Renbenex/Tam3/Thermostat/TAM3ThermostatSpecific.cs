/*
 * Two WinForms forms that let a user change drift-mode and coupler settings on a TAM3 thermostat
 * device. DriftModePage sets its two checkboxes from the device when it is built. Each of its
 * checkbox or button handlers then forwards either an edited value or a fixed CheckDrift flag
 * pattern to the device. Any exception is reported through DeviceExceptionManager instead of
 * escaping the event. Its IValueProvider lookups are answered from the device cache fetched in the
 * constructor. CouplerSettingsForm sends one time constant to the device's CouplerTau.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Drawing;
using System.Security.Permissions;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimetry;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
  public class DriftModePage : System.Windows.Forms.Form , IValueProvider
  {
    private System.ComponentModel.IContainer components;
    private CheckBox checkBoxDiffCouplerEnable;
    private GroupBox groupBox2;
    private Label label12;
    private Button buttonSetDiffTau;
    private Label label13;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editDiffCouplerTau;
    private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
    private Button buttonSetRtTAndSetpoint;
    private Button buttonSetRtT;
    private Button buttonCalculateUOffset;
    private Button buttonDefineCheckpoint;
    private CheckBox checkBoxDriftModeEnable;
    private GroupBox groupBox1;
    private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
    private Label label11;
    private Button buttonUOffset;
    private Label label10;
    private GaltaVan.UI.FormattedEdit editUOffset;
    private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
    private Label label8;
    private Label label9;
    private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
    private Button buttonSetDynPars;
    private Label label7;
    private Label label6;
    private GaltaVan.UI.FormattedEdit editTau;
    private GaltaVan.UI.FormattedEdit editSeebeck;
    /// <summary>
    /// The device every handler writes to; it is assigned once in the constructor and never
    /// replaced.
    /// </summary>
    readonly private TAM3ThermostatDevice m_device;
    /// <summary>
    /// Read only by GetValue; the constructor's cast fails with InvalidCastException if the manager
    /// returns any other cache type.
    /// </summary>
    readonly private ThermostatDeviceCache m_deviceCache;
    
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Editable inputs sit on the left and SubscriberEdits drawn in the Control colour sit on the
    /// right. The diff-coupler pair share the key persistentData.publicData.diffCoupler.tau. The
    /// initial values 40 s, 0.02347 V/K and 0 V are only the starting contents of the input fields.
    /// </summary>
    private void InitializeComponent()
    {
      this.checkBoxDiffCouplerEnable = new System.Windows.Forms.CheckBox();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.label12 = new System.Windows.Forms.Label();
      this.buttonSetDiffTau = new System.Windows.Forms.Button();
      this.label13 = new System.Windows.Forms.Label();
      this.buttonSetRtTAndSetpoint = new System.Windows.Forms.Button();
      this.buttonSetRtT = new System.Windows.Forms.Button();
      this.buttonCalculateUOffset = new System.Windows.Forms.Button();
      this.buttonDefineCheckpoint = new System.Windows.Forms.Button();
      this.checkBoxDriftModeEnable = new System.Windows.Forms.CheckBox();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.label11 = new System.Windows.Forms.Label();
      this.buttonUOffset = new System.Windows.Forms.Button();
      this.label10 = new System.Windows.Forms.Label();
      this.label8 = new System.Windows.Forms.Label();
      this.label9 = new System.Windows.Forms.Label();
      this.buttonSetDynPars = new System.Windows.Forms.Button();
      this.label7 = new System.Windows.Forms.Label();
      this.label6 = new System.Windows.Forms.Label();
      this.editTau = new GaltaVan.UI.FormattedEdit();
      this.editSeebeck = new GaltaVan.UI.FormattedEdit();
      this.editUOffset = new GaltaVan.UI.FormattedEdit();
      this.editDiffCouplerTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.groupBox2.SuspendLayout();
      this.groupBox1.SuspendLayout();
      this.SuspendLayout();
      // 
      // checkBoxDiffCouplerEnable
      // 
      this.checkBoxDiffCouplerEnable.Location = new System.Drawing.Point(20, 286);
      this.checkBoxDiffCouplerEnable.Name = "checkBoxDiffCouplerEnable";
      this.checkBoxDiffCouplerEnable.Size = new System.Drawing.Size(118, 22);
      this.checkBoxDiffCouplerEnable.TabIndex = 19;
      this.checkBoxDiffCouplerEnable.Text = "Enable diff-coupler";
      this.checkBoxDiffCouplerEnable.CheckedChanged += new System.EventHandler(this.checkBoxDiffCouplerEnable_CheckedChanged);
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.subscriberEdit5);
      this.groupBox2.Controls.Add(this.label12);
      this.groupBox2.Controls.Add(this.buttonSetDiffTau);
      this.groupBox2.Controls.Add(this.label13);
      this.groupBox2.Controls.Add(this.editDiffCouplerTau);
      this.groupBox2.Location = new System.Drawing.Point(8, 290);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(446, 88);
      this.groupBox2.TabIndex = 20;
      this.groupBox2.TabStop = false;
      // 
      // buttonSetDiffTau
      // 
      this.buttonSetDiffTau.Location = new System.Drawing.Point(194, 18);
      this.buttonSetDiffTau.Name = "buttonSetDiffTau";
      this.buttonSetDiffTau.Size = new System.Drawing.Size(48, 23);
      this.buttonSetDiffTau.TabIndex = 21;
      this.buttonSetDiffTau.Text = "->";
      this.buttonSetDiffTau.Click += new System.EventHandler(this.buttonSetDiffTau_Click);
      // 
      // label13
      // 
      this.label13.Location = new System.Drawing.Point(12, 22);
      this.label13.Name = "label13";
      this.label13.Size = new System.Drawing.Size(34, 14);
      this.label13.TabIndex = 20;
      this.label13.Text = "Tau:";

      // 
      // buttonSetRtTAndSetpoint
      // 
      this.buttonSetRtTAndSetpoint.Location = new System.Drawing.Point(10, 256);
      this.buttonSetRtTAndSetpoint.Name = "buttonSetRtTAndSetpoint";
      this.buttonSetRtTAndSetpoint.Size = new System.Drawing.Size(116, 23);
      this.buttonSetRtTAndSetpoint.TabIndex = 18;
      this.buttonSetRtTAndSetpoint.Text = "ptT->rtT && setPoint";
      this.buttonSetRtTAndSetpoint.Click += new System.EventHandler(this.buttonSetRtTAndSetpoint_Click);
      // 
      // buttonSetRtT
      // 
      this.buttonSetRtT.Location = new System.Drawing.Point(10, 226);
      this.buttonSetRtT.Name = "buttonSetRtT";
      this.buttonSetRtT.Size = new System.Drawing.Size(116, 23);
      this.buttonSetRtT.TabIndex = 17;
      this.buttonSetRtT.Text = "ptT->rtT";
      this.buttonSetRtT.Click += new System.EventHandler(this.buttonSetRtT_Click);
      // 
      // buttonCalculateUOffset
      // 
      this.buttonCalculateUOffset.Location = new System.Drawing.Point(10, 196);
      this.buttonCalculateUOffset.Name = "buttonCalculateUOffset";
      this.buttonCalculateUOffset.Size = new System.Drawing.Size(116, 23);
      this.buttonCalculateUOffset.TabIndex = 16;
      this.buttonCalculateUOffset.Text = "Calculate uOffset";
      this.buttonCalculateUOffset.Click += new System.EventHandler(this.buttonCalculateUOffset_Click);
      // 
      // buttonDefineCheckpoint
      // 
      this.buttonDefineCheckpoint.Location = new System.Drawing.Point(10, 166);
      this.buttonDefineCheckpoint.Name = "buttonDefineCheckpoint";
      this.buttonDefineCheckpoint.Size = new System.Drawing.Size(116, 23);
      this.buttonDefineCheckpoint.TabIndex = 15;
      this.buttonDefineCheckpoint.Text = "Define checkpoint";
      this.buttonDefineCheckpoint.Click += new System.EventHandler(this.buttonDefineCheckpoint_Click);
      // 
      // checkBoxDriftModeEnable
      // 
      this.checkBoxDriftModeEnable.Location = new System.Drawing.Point(12, 12);
      this.checkBoxDriftModeEnable.Name = "checkBoxDriftModeEnable";
      this.checkBoxDriftModeEnable.Size = new System.Drawing.Size(120, 22);
      this.checkBoxDriftModeEnable.TabIndex = 14;
      this.checkBoxDriftModeEnable.Text = "Enable drift-mode";
      this.checkBoxDriftModeEnable.CheckedChanged += new System.EventHandler(this.checkBoxDriftModeEnable_CheckedChanged);
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.label11);
      this.groupBox1.Controls.Add(this.subscriberEdit3);
      this.groupBox1.Controls.Add(this.buttonUOffset);
      this.groupBox1.Controls.Add(this.label10);
      this.groupBox1.Controls.Add(this.editUOffset);
      this.groupBox1.Controls.Add(this.label8);
      this.groupBox1.Controls.Add(this.label9);
      this.groupBox1.Controls.Add(this.subscriberEdit2);
      this.groupBox1.Controls.Add(this.subscriberEdit1);
      this.groupBox1.Controls.Add(this.buttonSetDynPars);
      this.groupBox1.Controls.Add(this.label7);
      this.groupBox1.Controls.Add(this.label6);
      this.groupBox1.Controls.Add(this.editTau);
      this.groupBox1.Controls.Add(this.editSeebeck);
      this.groupBox1.Location = new System.Drawing.Point(8, 40);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(442, 116);
      this.groupBox1.TabIndex = 13;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Parameters";
      // 
      // buttonUOffset
      // 
      this.buttonUOffset.Location = new System.Drawing.Point(192, 80);
      this.buttonUOffset.Name = "buttonUOffset";
      this.buttonUOffset.Size = new System.Drawing.Size(48, 23);
      this.buttonUOffset.TabIndex = 16;
      this.buttonUOffset.Text = "->";
      this.buttonUOffset.Click += new System.EventHandler(this.buttonUOffset_Click);
      // 
      // label10
      // 
      this.label10.Location = new System.Drawing.Point(10, 84);
      this.label10.Name = "label10";
      this.label10.Size = new System.Drawing.Size(54, 14);
      this.label10.TabIndex = 15;
      this.label10.Text = "uOffset:";
      // 
      // label8
      // 
      this.label8.Location = new System.Drawing.Point(252, 50);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(34, 14);
      this.label8.TabIndex = 13;
      this.label8.Text = "Tau:";
      // 
      // label9
      // 
      this.label9.Location = new System.Drawing.Point(252, 22);
      this.label9.Name = "label9";
      this.label9.Size = new System.Drawing.Size(52, 16);
      this.label9.TabIndex = 12;
      this.label9.Text = "Seebeck:";
      // 
      // buttonSetDynPars
      // 
      this.buttonSetDynPars.Location = new System.Drawing.Point(192, 34);
      this.buttonSetDynPars.Name = "buttonSetDynPars";
      this.buttonSetDynPars.Size = new System.Drawing.Size(48, 23);
      this.buttonSetDynPars.TabIndex = 9;
      this.buttonSetDynPars.Text = "->";
      this.buttonSetDynPars.Click += new System.EventHandler(this.buttonSetDynPars_Click);
      // 
      // label7
      // 
      this.label7.Location = new System.Drawing.Point(10, 50);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(34, 14);
      this.label7.TabIndex = 8;
      this.label7.Text = "Tau:";
      // 
      // label6
      // 
      this.label6.Location = new System.Drawing.Point(10, 20);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(52, 16);
      this.label6.TabIndex = 7;
      this.label6.Text = "Seebeck:";
      // 
      // editTau
      // 
      this.editTau.BackColor = System.Drawing.Color.Transparent;
      this.editTau.EditColor = System.Drawing.SystemColors.Window;
      this.editTau.Format = "######.";
      this.editTau.Location = new System.Drawing.Point(70, 46);
      this.editTau.Name = "editTau";
      this.editTau.Size = new System.Drawing.Size(80, 20);
      this.editTau.TabIndex = 6;
      this.editTau.UsePrefix = true;
      this.editTau.Value = 40;
      this.editTau.WantedUnit = "s";
      // 
      // editSeebeck
      // 
      this.editSeebeck.BackColor = System.Drawing.Color.Transparent;
      this.editSeebeck.EditColor = System.Drawing.SystemColors.Window;
      this.editSeebeck.Format = "######.";
      this.editSeebeck.Location = new System.Drawing.Point(70, 18);
      this.editSeebeck.Name = "editSeebeck";
      this.editSeebeck.Size = new System.Drawing.Size(80, 20);
      this.editSeebeck.TabIndex = 5;
      this.editSeebeck.UsePrefix = true;
      this.editSeebeck.Value = 0.02347F;
      this.editSeebeck.WantedUnit = "V/K";
      // 
      // editUOffset
      // 
      this.editUOffset.BackColor = System.Drawing.Color.Transparent;
      this.editUOffset.EditColor = System.Drawing.SystemColors.Window;
      this.editUOffset.Format = "######.";
      this.editUOffset.Location = new System.Drawing.Point(70, 80);
      this.editUOffset.Name = "editUOffset";
      this.editUOffset.Size = new System.Drawing.Size(80, 20);
      this.editUOffset.TabIndex = 14;
      this.editUOffset.UsePrefix = true;
      this.editUOffset.Value = 0;
      this.editUOffset.WantedUnit = "V";

      // 
      // editDiffCouplerTau
      // 
      this.editDiffCouplerTau.BackColor = System.Drawing.Color.Transparent;
      this.editDiffCouplerTau.DataSetKey = "persistentData.publicData.diffCoupler.tau";
      this.editDiffCouplerTau.Location = new System.Drawing.Point(66, 20);
      this.editDiffCouplerTau.Name = "editDiffCouplerTau";
      this.editDiffCouplerTau.ParsePrefix = false;
      this.editDiffCouplerTau.ReadOnlyDefault = false;
      this.editDiffCouplerTau.Size = new System.Drawing.Size(82, 20);
      this.editDiffCouplerTau.Subscribe = true;
      this.editDiffCouplerTau.TabIndex = 24;
      this.editDiffCouplerTau.EditColor = System.Drawing.SystemColors.Window;
      this.editDiffCouplerTau.TabStop = false;
      // 
      // subscriberEdit5
      // 
      this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEdit5.DataSetKey = "persistentData.publicData.diffCoupler.tau";
      this.subscriberEdit5.Location = new System.Drawing.Point(314, 20);
      this.subscriberEdit5.Name = "subscriberEdit5";
      this.subscriberEdit5.ParsePrefix = false;
      this.subscriberEdit5.ReadOnlyDefault = false;
      this.subscriberEdit5.Size = new System.Drawing.Size(82, 20);
      this.subscriberEdit5.Subscribe = true;
      this.subscriberEdit5.TabIndex = 25;
      this.subscriberEdit5.TabStop = false;
      this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
      // 
      // label12
      // 
      this.label12.Location = new System.Drawing.Point(254, 22);
      this.label12.Name = "label12";
      this.label12.Size = new System.Drawing.Size(44, 14);
      this.label12.TabIndex = 23;
      this.label12.Text = "Tau:";
      // 
      // subscriberEdit2
      // 
      this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEdit2.DataSetKey = "volatileData.publicData.postDetectorDynPars.tau";
      this.subscriberEdit2.Format = "######.";
      this.subscriberEdit2.Location = new System.Drawing.Point(316, 46);
      this.subscriberEdit2.Name = "subscriberEdit2";
      this.subscriberEdit2.ReadOnlyDefault = false;
      this.subscriberEdit2.Size = new System.Drawing.Size(80, 20);
      this.subscriberEdit2.Subscribe = true;
      this.subscriberEdit2.TabIndex = 11;
      this.subscriberEdit2.TabStop = false;
      this.subscriberEdit2.UsePrefix = true;
      this.subscriberEdit2.WantedUnit = "s";
      this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
      // 
      // subscriberEdit1
      // 
      this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEdit1.DataSetKey = "volatileData.publicData.postDetectorDynPars.seebeck";
      this.subscriberEdit1.Format = "######.";
      this.subscriberEdit1.Location = new System.Drawing.Point(316, 18);
      this.subscriberEdit1.Name = "subscriberEdit1";
      this.subscriberEdit1.ReadOnlyDefault = false;
      this.subscriberEdit1.Size = new System.Drawing.Size(80, 20);
      this.subscriberEdit1.Subscribe = true;
      this.subscriberEdit1.TabIndex = 10;
      this.subscriberEdit1.TabStop = false;
      this.subscriberEdit1.UsePrefix = true;
      this.subscriberEdit1.WantedUnit = "V/K";
      this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
      // 
      // subscriberEdit3
      // 
      this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEdit3.DataSetKey = "volatileData.publicData.postDetectorDynPars.rtUOffset";
      this.subscriberEdit3.Format = "######.";
      this.subscriberEdit3.Location = new System.Drawing.Point(316, 82);
      this.subscriberEdit3.Name = "subscriberEdit3";
      this.subscriberEdit3.ReadOnlyDefault = false;
      this.subscriberEdit3.Size = new System.Drawing.Size(80, 20);
      this.subscriberEdit3.Subscribe = true;
      this.subscriberEdit3.TabIndex = 17;
      this.subscriberEdit3.TabStop = false;
      this.subscriberEdit3.UsePrefix = true;
      this.subscriberEdit3.WantedUnit = "V";
      this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
      // 
      // label11
      // 
      this.label11.Location = new System.Drawing.Point(252, 84);
      this.label11.Name = "label11";
      this.label11.Size = new System.Drawing.Size(44, 14);
      this.label11.TabIndex = 18;
      this.label11.Text = "uOffset:";
      // 
      // DriftModePage
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(636, 398);
      this.Controls.Add(this.checkBoxDiffCouplerEnable);
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.buttonSetRtTAndSetpoint);
      this.Controls.Add(this.buttonSetRtT);
      this.Controls.Add(this.buttonCalculateUOffset);
      this.Controls.Add(this.buttonDefineCheckpoint);
      this.Controls.Add(this.checkBoxDriftModeEnable);
      this.Controls.Add(this.groupBox1);
      this.Name = "DriftModePage";
      this.Text = "DriftModePage";
      this.groupBox2.ResumeLayout(false);
      this.groupBox1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    public DriftModePage(TAM3ThermostatDevice device)
    {
      m_device = device;
      // The cache is fetched before InitializeComponent, so it is already set if a control event
      // fires during construction.
      m_deviceCache = (ThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);
      
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      
      // This must follow InitializeComponent, because the checkboxes are created there. Setting
      // Checked to true raises CheckedChanged, so the handler writes the same value straight back
      // to the device.
      checkBoxDriftModeEnable.Checked = m_device.DriftModeOverride;
      checkBoxDiffCouplerEnable.Checked = m_device.DriftModeDiffCouplerEnable;
    }

    #region IValueProvider Members
    /// <summary>
    /// HasValue is checked first, so a path the cache lacks yields null without calling the cache's
    /// GetValue.
    /// </summary>
    public Value GetValue(string path)
    {
      if (!m_deviceCache.HasValue(path))
      {
        return null;
      }
      return m_deviceCache.GetValue(path);
    }
    #endregion

    /// <summary>
    /// This also runs when the constructor sets Checked, not only on a user click.
    /// </summary>
    private void checkBoxDriftModeEnable_CheckedChanged(object sender, System.EventArgs e)
    {
      try
      {
        bool driftMode = checkBoxDriftModeEnable.Checked;
        m_device.DriftModeOverride = driftMode;
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }

    private void buttonSetDynPars_Click(object sender, System.EventArgs e)
    {
      try
      {
        double seebeck = editSeebeck.Value;
        double tau = editTau.Value;

        // A NaN in either field stops the call entirely, so Seebeck and tau are sent together or
        // not at all.
        if (double.IsNaN(seebeck) || double.IsNaN(tau))
          return;
        
        m_device.SetDriftModeConstants(seebeck, tau);

      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }

    private void buttonUOffset_Click(object sender, System.EventArgs e)
    {
      try
      {
        double offset = editUOffset.Value;

        if (double.IsNaN(offset))
          return;

        // Only the offset varies; the three flags are fixed for this button.
        m_device.SetDriftModeUOffset(offset, true, false, false);

      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }

    /// <summary>
    /// The four drift buttons differ only in the flags given to CheckDrift. Define checkpoint sends
    /// (true,false,false,false), Calculate uOffset adds the second flag, ptT-&gt;rtT sends only the
    /// third, and ptT-&gt;rtT &amp;&amp; setPoint adds the fourth to that.
    /// </summary>
    private void buttonDefineCheckpoint_Click(object sender, System.EventArgs e)
    {
      try
      {
        m_device.CheckDrift(true, false, false, false);
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }
    
    private void buttonCalculateUOffset_Click(object sender, System.EventArgs e)
    {
      try
      {
        m_device.CheckDrift(true, true, false, false);
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }
    
    private void buttonSetRtT_Click(object sender, System.EventArgs e)
    {
      try
      {
        m_device.CheckDrift(false, false, true, false);
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }
    
    private void buttonSetRtTAndSetpoint_Click(object sender, System.EventArgs e)
    {
      try
      {
        m_device.CheckDrift(false, false, true, true);
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }

    /// <summary>
    /// Like the drift-mode checkbox, this fires from the constructor's assignment when the device
    /// reports true.
    /// </summary>
    private void checkBoxDiffCouplerEnable_CheckedChanged(object sender, System.EventArgs e)
    {
      try
      {
        bool diffCouplerEnable = checkBoxDiffCouplerEnable.Checked;
        m_device.DriftModeDiffCouplerEnable = diffCouplerEnable;
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }

    private void buttonSetDiffTau_Click(object sender, System.EventArgs e)
    {
      try
      {
        // Unlike the other handlers there is no NaN check here, and
        // UnauthorizedAccessException goes to the security message; any other
        // device error is reported through DeviceExceptionManager.
        double tau = editDiffCouplerTau.Value;
        m_device.SetDriftModeCouplerTau(tau);
      }
      catch (System.UnauthorizedAccessException ex)
      {
        SecurityMessage.UnauthorizedAccess(ex);
      }
      catch (System.Exception ex)
      {
        DeviceExceptionManager.ActionFailed(ex);
      }
    }
  }

  /// <summary>
  /// A form with one editable time constant and a read-only SubscriberEdit on the same key,
  /// persistentData.publicData.coupler.tau.
  /// </summary>
  internal class CouplerSettingsForm : System.Windows.Forms.Form
  {
    private TAM3ThermostatDevice device = null;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label7;
    private GaltaVan.LabAssistant.UI.SubscriberEdit timeConstant;
    private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
    private System.Windows.Forms.Button setTimeconstant;

    public CouplerSettingsForm(TAM3ThermostatDevice device)
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      // The device is stored after InitializeComponent, so it is still null during designer setup;
      // no handler can run before the constructor returns.
      this.device = device;
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    private void InitializeComponent()
    {
	  this.label4 = new System.Windows.Forms.Label();
	  this.label5 = new System.Windows.Forms.Label();
	  this.label6 = new System.Windows.Forms.Label();
	  this.label7 = new System.Windows.Forms.Label();
	  this.setTimeconstant = new System.Windows.Forms.Button();
	  this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
	  this.timeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
	  this.SuspendLayout();
	  // 
	  // subscriberEdit2
	  // 
	  this.subscriberEdit2.AllowFocus = false;
	  this.subscriberEdit2.Cursor = System.Windows.Forms.Cursors.IBeam;
	  this.subscriberEdit2.DataSetKey = "persistentData.publicData.coupler.tau";
	  this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
	  this.subscriberEdit2.Format = "#######e";
	  this.subscriberEdit2.Location = new System.Drawing.Point(334, 11);
	  this.subscriberEdit2.Name = "subscriberEdit2";
	  this.subscriberEdit2.ParsePrefix = false;
	  this.subscriberEdit2.ReadOnly = true;
	  this.subscriberEdit2.Size = new System.Drawing.Size(40, 20);
	  this.subscriberEdit2.Subscribe = true;
	  this.subscriberEdit2.TabIndex = 4;
	  this.subscriberEdit2.TabStop = false;
	  // 
	  // setTimeconstant
	  //
	  this.setTimeconstant.Location = new System.Drawing.Point(160, 8);
	  this.setTimeconstant.Name = "setTimeconstant";
	  this.setTimeconstant.Size = new System.Drawing.Size(42, 26);
	  this.setTimeconstant.TabIndex = 6;
	  this.setTimeconstant.Text = "->";
	  this.setTimeconstant.Click += new System.EventHandler(this.setTimeconstant_click);
	  // 
	  // label4
	  // 
	  this.label4.Location = new System.Drawing.Point(4, 14);
	  this.label4.Name = "label4";
	  this.label4.Size = new System.Drawing.Size(80, 14);
	  this.label4.TabIndex = 0;
	  this.label4.Text = "Timeconstant:";
	  // 
	  // label5
	  // 
	  this.label5.Location = new System.Drawing.Point(378, 14);
	  this.label5.Name = "label5";
	  this.label5.Size = new System.Drawing.Size(20, 14);
	  this.label5.TabIndex = 1;
	  this.label5.Text = "s";
	  // 
	  // label6
	  // 
	  this.label6.Location = new System.Drawing.Point(214, 14);
	  this.label6.Name = "label6";
	  this.label6.Size = new System.Drawing.Size(116, 14);
	  this.label6.TabIndex = 2;
	  this.label6.Text = "Current timeconstant:";
	  // 
	  // label7
	  // 
	  this.label7.Location = new System.Drawing.Point(132, 14);
	  this.label7.Name = "label7";
	  this.label7.Size = new System.Drawing.Size(18, 14);
	  this.label7.TabIndex = 3;
	  this.label7.Text = "s";



	  // 
	  // timeConstant
	  // 
	  this.timeConstant.AllowFocus = false;
	  this.timeConstant.Cursor = System.Windows.Forms.Cursors.IBeam;
	  this.timeConstant.DataSetKey = "persistentData.publicData.coupler.tau";
	  this.timeConstant.Format = "#######e";
	  this.timeConstant.Location = new System.Drawing.Point(86, 11);
	  this.timeConstant.Name = "timeConstant";
	  this.timeConstant.ParsePrefix = false;
	  this.timeConstant.Size = new System.Drawing.Size(40, 20);
	  this.timeConstant.TabIndex = 5;
	  this.timeConstant.TabStop = false;


	  // 
	  // CouplerSettingsForm
	  // 
	  this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
	  this.ClientSize = new System.Drawing.Size(552, 193);

	  this.Controls.AddRange(new System.Windows.Forms.Control[] {
																  this.setTimeconstant,
																  this.subscriberEdit2,
																  this.timeConstant,
																  this.label7,
																  this.label6,
																  this.label5,
																  this.label4
																});
	  this.Name = "CouplerSettingsForm";
	  this.Text = "CouplerSettingsForm";
	  this.ResumeLayout(false);
	} 
	#endregion
	private void setTimeconstant_click(object sender, System.EventArgs e)
	{
	  // This check sits outside the try, so an undefined entry returns silently and nothing
	  // reaches the device or the error reporter.
	  if (timeConstant.Undefined)
		return;
	  try
	  {
		device.CouplerTau = timeConstant.Value;
	  }
	  catch (Exception ex)
	  {
		DeviceExceptionManager.ActionFailed(ex);
	  }
	}
  }
}
