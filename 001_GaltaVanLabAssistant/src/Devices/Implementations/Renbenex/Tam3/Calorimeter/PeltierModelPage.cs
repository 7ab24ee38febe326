/*
 * A Windows Forms page for viewing and changing the Peltier regulation model of a TAM3 calorimeter
 * device. The "Set Default Model" edits carry data-set keys under persistentData…defaultPars but
 * do not subscribe; the "->" button reads them, builds a HeatsinkRegulationDynamicsParameters and
 * passes it to the device. Two read-only groups subscribe to the stored default and the active
 * (volatileData…activePars) parameters. OnShow registers for regulator-enabled changes and OnHide
 * unregisters, so the activate and conclude buttons follow the device's flag only while the page
 * is shown.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;

using GaltaVan.UI;
using GaltaVan.UI.Plots;

using Ctr = GaltaVan.LabAssistant.Calorimetry;
using Dev = GaltaVan.LabAssistant.Devices;
using Io = System.IO;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class PeltierModelPage : System.Windows.Forms.Form, GaltaVan.UI.IDisplayStateListener
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox groupBox34;
		private System.Windows.Forms.Button buttonSetModel;
		private System.Windows.Forms.GroupBox groupBox30;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editUHeatsinkOffset;
		private System.Windows.Forms.Label label92;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTauHeatsinkToAmpoule;
		private System.Windows.Forms.Label label91;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTauRegToHeatsink;
		private System.Windows.Forms.Label label70;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTauHeatsinkToReg;
		private System.Windows.Forms.Label label69;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editk_dr;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editk_da;
		private System.Windows.Forms.Label label67;
		private System.Windows.Forms.Label label68;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
		private System.Windows.Forms.Label label2;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
		private System.Windows.Forms.Label label3;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit4;
		private System.Windows.Forms.Label label4;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit6;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button buttonActivateRegulator;
		private System.Windows.Forms.GroupBox groupBox1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit7;
		private System.Windows.Forms.Label label7;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit8;
		private System.Windows.Forms.Label label8;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit9;
		private System.Windows.Forms.Label label9;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit10;
		private System.Windows.Forms.Label label10;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit11;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit12;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Button buttonConcludeRegulation;
		private System.Windows.Forms.Button buttonTrustParameters;

		/// <summary>
		/// Device every handler acts on; assigned once in the constructor.
		/// </summary>
		private TAM3CalorimeterDevice device;
		/// <summary>
		/// Looked up with "as", so this is null if the manager returns a cache of another type.
		/// </summary>
		private CalorimeterDeviceCache deviceCache;

		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox34 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label2 = new System.Windows.Forms.Label();
			this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.buttonSetModel = new System.Windows.Forms.Button();
			this.groupBox30 = new System.Windows.Forms.GroupBox();
			this.editUHeatsinkOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label92 = new System.Windows.Forms.Label();
			this.editTauHeatsinkToAmpoule = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label91 = new System.Windows.Forms.Label();
			this.editTauRegToHeatsink = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label70 = new System.Windows.Forms.Label();
			this.editTauHeatsinkToReg = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label69 = new System.Windows.Forms.Label();
			this.editk_dr = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editk_da = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label67 = new System.Windows.Forms.Label();
			this.label68 = new System.Windows.Forms.Label();
			this.buttonActivateRegulator = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label7 = new System.Windows.Forms.Label();
			this.subscriberEdit8 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.subscriberEdit9 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label9 = new System.Windows.Forms.Label();
			this.subscriberEdit10 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.subscriberEdit11 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit12 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label11 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.buttonConcludeRegulation = new System.Windows.Forms.Button();
			this.buttonTrustParameters = new System.Windows.Forms.Button();
			this.groupBox34.SuspendLayout();
			this.groupBox30.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox34
			// 
			this.groupBox34.Controls.Add(this.subscriberEdit1);
			this.groupBox34.Controls.Add(this.label1);
			this.groupBox34.Controls.Add(this.subscriberEdit2);
			this.groupBox34.Controls.Add(this.label2);
			this.groupBox34.Controls.Add(this.subscriberEdit3);
			this.groupBox34.Controls.Add(this.label3);
			this.groupBox34.Controls.Add(this.subscriberEdit4);
			this.groupBox34.Controls.Add(this.label4);
			this.groupBox34.Controls.Add(this.subscriberEdit5);
			this.groupBox34.Controls.Add(this.subscriberEdit6);
			this.groupBox34.Controls.Add(this.label5);
			this.groupBox34.Controls.Add(this.label6);
			this.groupBox34.Location = new System.Drawing.Point(374, 12);
			this.groupBox34.Name = "groupBox34";
			this.groupBox34.Size = new System.Drawing.Size(298, 170);
			this.groupBox34.TabIndex = 36;
			this.groupBox34.TabStop = false;
			this.groupBox34.Text = "Current Default Model";
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit1.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.uHeatsinkOffset";
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit1.Format = "#.####";
			this.subscriberEdit1.Location = new System.Drawing.Point(187, 134);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ReadOnlyDefault = true;
			this.subscriberEdit1.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 23;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.UsePrefix = true;
			this.subscriberEdit1.WantedUnit = "V";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(13, 138);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(166, 14);
			this.label1.TabIndex = 22;
			this.label1.Text = "U_HeatsinkOffset";
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit2.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauHeatsinkToAmp" +
				"oule";
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit2.Format = "#.####";
			this.subscriberEdit2.Location = new System.Drawing.Point(187, 110);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ReadOnlyDefault = true;
			this.subscriberEdit2.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 21;
			this.subscriberEdit2.TabStop = false;
			this.subscriberEdit2.UsePrefix = true;
			this.subscriberEdit2.WantedUnit = "s";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(13, 114);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(144, 14);
			this.label2.TabIndex = 20;
			this.label2.Text = "tau_{Heatsink->Ampoule}:";
			// 
			// subscriberEdit3
			// 
			this.subscriberEdit3.AllowFocus = false;
			this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit3.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauRegToHeatsink";
			this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit3.Format = "#.####";
			this.subscriberEdit3.Location = new System.Drawing.Point(187, 86);
			this.subscriberEdit3.Name = "subscriberEdit3";
			this.subscriberEdit3.ReadOnlyDefault = true;
			this.subscriberEdit3.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit3.Subscribe = true;
			this.subscriberEdit3.TabIndex = 19;
			this.subscriberEdit3.TabStop = false;
			this.subscriberEdit3.UsePrefix = true;
			this.subscriberEdit3.WantedUnit = "s";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(13, 90);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(118, 14);
			this.label3.TabIndex = 18;
			this.label3.Text = "tau_{Reg->Heatsink}:";
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit4.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauHeatsinkToReg";
			this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit4.Format = "#.####";
			this.subscriberEdit4.Location = new System.Drawing.Point(187, 62);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.ReadOnlyDefault = true;
			this.subscriberEdit4.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 17;
			this.subscriberEdit4.TabStop = false;
			this.subscriberEdit4.UsePrefix = true;
			this.subscriberEdit4.WantedUnit = "s";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(13, 66);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(146, 14);
			this.label4.TabIndex = 16;
			this.label4.Text = "tau_{Heatsink->Reg}:";
			// 
			// subscriberEdit5
			// 
			this.subscriberEdit5.AllowFocus = false;
			this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit5.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.k_dr";
			this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit5.Format = "#.####";
			this.subscriberEdit5.Location = new System.Drawing.Point(187, 38);
			this.subscriberEdit5.Name = "subscriberEdit5";
			this.subscriberEdit5.ReadOnlyDefault = true;
			this.subscriberEdit5.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit5.Subscribe = true;
			this.subscriberEdit5.TabIndex = 14;
			this.subscriberEdit5.TabStop = false;
			this.subscriberEdit5.UsePrefix = true;
			// 
			// subscriberEdit6
			// 
			this.subscriberEdit6.AllowFocus = false;
			this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit6.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.k_da";
			this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit6.Format = "#.####";
			this.subscriberEdit6.Location = new System.Drawing.Point(187, 14);
			this.subscriberEdit6.Name = "subscriberEdit6";
			this.subscriberEdit6.ReadOnlyDefault = true;
			this.subscriberEdit6.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit6.Subscribe = true;
			this.subscriberEdit6.TabIndex = 15;
			this.subscriberEdit6.TabStop = false;
			this.subscriberEdit6.UsePrefix = true;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(13, 42);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(168, 14);
			this.label5.TabIndex = 13;
			this.label5.Text = "k_dr:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(13, 18);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(142, 14);
			this.label6.TabIndex = 12;
			this.label6.Text = "k_da:";
			// 
			// buttonSetModel
			// 
			this.buttonSetModel.Location = new System.Drawing.Point(324, 84);
			this.buttonSetModel.Name = "buttonSetModel";
			this.buttonSetModel.Size = new System.Drawing.Size(36, 26);
			this.buttonSetModel.TabIndex = 35;
			this.buttonSetModel.Text = "->";
			this.buttonSetModel.Click += new System.EventHandler(this.buttonSetModel_Click);
			// 
			// groupBox30
			// 
			this.groupBox30.Controls.Add(this.editUHeatsinkOffset);
			this.groupBox30.Controls.Add(this.label92);
			this.groupBox30.Controls.Add(this.editTauHeatsinkToAmpoule);
			this.groupBox30.Controls.Add(this.label91);
			this.groupBox30.Controls.Add(this.editTauRegToHeatsink);
			this.groupBox30.Controls.Add(this.label70);
			this.groupBox30.Controls.Add(this.editTauHeatsinkToReg);
			this.groupBox30.Controls.Add(this.label69);
			this.groupBox30.Controls.Add(this.editk_dr);
			this.groupBox30.Controls.Add(this.editk_da);
			this.groupBox30.Controls.Add(this.label67);
			this.groupBox30.Controls.Add(this.label68);
			this.groupBox30.Location = new System.Drawing.Point(12, 12);
			this.groupBox30.Name = "groupBox30";
			this.groupBox30.Size = new System.Drawing.Size(298, 170);
			this.groupBox30.TabIndex = 34;
			this.groupBox30.TabStop = false;
			this.groupBox30.Text = "Set Default Model";
			// 
			// editUHeatsinkOffset
			// 
			this.editUHeatsinkOffset.AllowFocus = false;
			this.editUHeatsinkOffset.BackColor = System.Drawing.Color.Transparent;
			this.editUHeatsinkOffset.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.uHeatsinkOffset" +
				"";
			this.editUHeatsinkOffset.EditColor = System.Drawing.SystemColors.Window;
			this.editUHeatsinkOffset.Format = "#.####";
			this.editUHeatsinkOffset.Location = new System.Drawing.Point(186, 138);
			this.editUHeatsinkOffset.Name = "editUHeatsinkOffset";
			this.editUHeatsinkOffset.ReadOnlyDefault = false;
			this.editUHeatsinkOffset.Size = new System.Drawing.Size(70, 20);
			this.editUHeatsinkOffset.TabIndex = 11;
			this.editUHeatsinkOffset.TabStop = false;
			this.editUHeatsinkOffset.UsePrefix = true;
			this.editUHeatsinkOffset.WantedUnit = "V";
			this.editUHeatsinkOffset.Click += new System.EventHandler(this.editOutputFilterTimeConstant_Click);
			// 
			// label92
			// 
			this.label92.Location = new System.Drawing.Point(12, 142);
			this.label92.Name = "label92";
			this.label92.Size = new System.Drawing.Size(166, 14);
			this.label92.TabIndex = 10;
			this.label92.Text = "U_HeatsinkOffset";
			// 
			// editTauHeatsinkToAmpoule
			// 
			this.editTauHeatsinkToAmpoule.AllowFocus = false;
			this.editTauHeatsinkToAmpoule.BackColor = System.Drawing.Color.Transparent;
			this.editTauHeatsinkToAmpoule.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauHeatsinkToAmpo" +
				"ule";
			this.editTauHeatsinkToAmpoule.EditColor = System.Drawing.SystemColors.Window;
			this.editTauHeatsinkToAmpoule.Format = "#.####";
			this.editTauHeatsinkToAmpoule.Location = new System.Drawing.Point(186, 114);
			this.editTauHeatsinkToAmpoule.Name = "editTauHeatsinkToAmpoule";
			this.editTauHeatsinkToAmpoule.ReadOnlyDefault = false;
			this.editTauHeatsinkToAmpoule.Size = new System.Drawing.Size(70, 20);
			this.editTauHeatsinkToAmpoule.TabIndex = 9;
			this.editTauHeatsinkToAmpoule.TabStop = false;
			this.editTauHeatsinkToAmpoule.UsePrefix = true;
			this.editTauHeatsinkToAmpoule.WantedUnit = "s";
			this.editTauHeatsinkToAmpoule.Click += new System.EventHandler(this.editIntegralTimeConstant_Click);
			// 
			// label91
			// 
			this.label91.Location = new System.Drawing.Point(12, 118);
			this.label91.Name = "label91";
			this.label91.Size = new System.Drawing.Size(144, 14);
			this.label91.TabIndex = 8;
			this.label91.Text = "tau_{Heatsink->Ampoule}:";
			// 
			// editTauRegToHeatsink
			// 
			this.editTauRegToHeatsink.AllowFocus = false;
			this.editTauRegToHeatsink.BackColor = System.Drawing.Color.Transparent;
			this.editTauRegToHeatsink.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauRegToHeatsink" +
				"";
			this.editTauRegToHeatsink.EditColor = System.Drawing.SystemColors.Window;
			this.editTauRegToHeatsink.Format = "#.####";
			this.editTauRegToHeatsink.Location = new System.Drawing.Point(186, 90);
			this.editTauRegToHeatsink.Name = "editTauRegToHeatsink";
			this.editTauRegToHeatsink.ReadOnlyDefault = false;
			this.editTauRegToHeatsink.Size = new System.Drawing.Size(70, 20);
			this.editTauRegToHeatsink.TabIndex = 7;
			this.editTauRegToHeatsink.TabStop = false;
			this.editTauRegToHeatsink.UsePrefix = true;
			this.editTauRegToHeatsink.WantedUnit = "s";
			this.editTauRegToHeatsink.Click += new System.EventHandler(this.editDurationHeating_Click);
			// 
			// label70
			// 
			this.label70.Location = new System.Drawing.Point(12, 94);
			this.label70.Name = "label70";
			this.label70.Size = new System.Drawing.Size(118, 14);
			this.label70.TabIndex = 6;
			this.label70.Text = "tau_{Reg->Heatsink}:";
			// 
			// editTauHeatsinkToReg
			// 
			this.editTauHeatsinkToReg.AllowFocus = false;
			this.editTauHeatsinkToReg.BackColor = System.Drawing.Color.Transparent;
			this.editTauHeatsinkToReg.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.tauHeatsinkToReg" +
				"";
			this.editTauHeatsinkToReg.EditColor = System.Drawing.SystemColors.Window;
			this.editTauHeatsinkToReg.Format = "#.####";
			this.editTauHeatsinkToReg.Location = new System.Drawing.Point(186, 66);
			this.editTauHeatsinkToReg.Name = "editTauHeatsinkToReg";
			this.editTauHeatsinkToReg.ReadOnlyDefault = false;
			this.editTauHeatsinkToReg.Size = new System.Drawing.Size(70, 20);
			this.editTauHeatsinkToReg.TabIndex = 5;
			this.editTauHeatsinkToReg.TabStop = false;
			this.editTauHeatsinkToReg.UsePrefix = true;
			this.editTauHeatsinkToReg.WantedUnit = "s";
			// 
			// label69
			// 
			this.label69.Location = new System.Drawing.Point(12, 70);
			this.label69.Name = "label69";
			this.label69.Size = new System.Drawing.Size(146, 14);
			this.label69.TabIndex = 4;
			this.label69.Text = "tau_{Heatsink->Reg}:";
			// 
			// editk_dr
			// 
			this.editk_dr.AllowFocus = false;
			this.editk_dr.BackColor = System.Drawing.Color.Transparent;
			this.editk_dr.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.k_dr";
			this.editk_dr.EditColor = System.Drawing.SystemColors.Window;
			this.editk_dr.Format = "#.####";
			this.editk_dr.Location = new System.Drawing.Point(186, 42);
			this.editk_dr.Name = "editk_dr";
			this.editk_dr.ReadOnlyDefault = false;
			this.editk_dr.Size = new System.Drawing.Size(70, 20);
			this.editk_dr.TabIndex = 2;
			this.editk_dr.TabStop = false;
			this.editk_dr.UsePrefix = true;
			this.editk_dr.Click += new System.EventHandler(this.editDurationMeasurement_Click);
			// 
			// editk_da
			// 
			this.editk_da.AllowFocus = false;
			this.editk_da.BackColor = System.Drawing.Color.Transparent;
			this.editk_da.DataSetKey = "persistentData.publicData.peltierRegulationData.meta.defaultPars.k_da";
			this.editk_da.EditColor = System.Drawing.SystemColors.Window;
			this.editk_da.Format = "#.####";
			this.editk_da.Location = new System.Drawing.Point(186, 18);
			this.editk_da.Name = "editk_da";
			this.editk_da.ReadOnlyDefault = false;
			this.editk_da.Size = new System.Drawing.Size(70, 20);
			this.editk_da.TabIndex = 3;
			this.editk_da.TabStop = false;
			this.editk_da.UsePrefix = true;
			// 
			// label67
			// 
			this.label67.Location = new System.Drawing.Point(12, 46);
			this.label67.Name = "label67";
			this.label67.Size = new System.Drawing.Size(168, 14);
			this.label67.TabIndex = 1;
			this.label67.Text = "k_dr:";
			// 
			// label68
			// 
			this.label68.Location = new System.Drawing.Point(12, 22);
			this.label68.Name = "label68";
			this.label68.Size = new System.Drawing.Size(142, 14);
			this.label68.TabIndex = 0;
			this.label68.Text = "k_da:";
			// 
			// buttonActivateRegulator
			// 
			this.buttonActivateRegulator.Location = new System.Drawing.Point(12, 364);
			this.buttonActivateRegulator.Name = "buttonActivateRegulator";
			this.buttonActivateRegulator.Size = new System.Drawing.Size(142, 23);
			this.buttonActivateRegulator.TabIndex = 47;
			this.buttonActivateRegulator.Text = "Activate Regulator";
			this.buttonActivateRegulator.Click += new System.EventHandler(this.buttonActivateRegulator_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.subscriberEdit7);
			this.groupBox1.Controls.Add(this.label7);
			this.groupBox1.Controls.Add(this.subscriberEdit8);
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.subscriberEdit9);
			this.groupBox1.Controls.Add(this.label9);
			this.groupBox1.Controls.Add(this.subscriberEdit10);
			this.groupBox1.Controls.Add(this.label10);
			this.groupBox1.Controls.Add(this.subscriberEdit11);
			this.groupBox1.Controls.Add(this.subscriberEdit12);
			this.groupBox1.Controls.Add(this.label11);
			this.groupBox1.Controls.Add(this.label12);
			this.groupBox1.Location = new System.Drawing.Point(12, 188);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(298, 170);
			this.groupBox1.TabIndex = 48;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Active Model";
			// 
			// subscriberEdit7
			// 
			this.subscriberEdit7.AllowFocus = false;
			this.subscriberEdit7.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit7.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.uHeatsinkOffset";
			this.subscriberEdit7.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit7.Format = "#.####";
			this.subscriberEdit7.Location = new System.Drawing.Point(187, 134);
			this.subscriberEdit7.Name = "subscriberEdit7";
			this.subscriberEdit7.ReadOnlyDefault = true;
			this.subscriberEdit7.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit7.Subscribe = true;
			this.subscriberEdit7.TabIndex = 23;
			this.subscriberEdit7.TabStop = false;
			this.subscriberEdit7.UsePrefix = true;
			this.subscriberEdit7.WantedUnit = "V";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(13, 138);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(166, 14);
			this.label7.TabIndex = 22;
			this.label7.Text = "U_HeatsinkOffset";
			// 
			// subscriberEdit8
			// 
			this.subscriberEdit8.AllowFocus = false;
			this.subscriberEdit8.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit8.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.tauHeatsinkToAmpou" +
				"le";
			this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit8.Format = "#.####";
			this.subscriberEdit8.Location = new System.Drawing.Point(187, 110);
			this.subscriberEdit8.Name = "subscriberEdit8";
			this.subscriberEdit8.ReadOnlyDefault = true;
			this.subscriberEdit8.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit8.Subscribe = true;
			this.subscriberEdit8.TabIndex = 21;
			this.subscriberEdit8.TabStop = false;
			this.subscriberEdit8.UsePrefix = true;
			this.subscriberEdit8.WantedUnit = "s";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(13, 114);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(144, 14);
			this.label8.TabIndex = 20;
			this.label8.Text = "tau_{Heatsink->Ampoule}:";
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.AllowFocus = false;
			this.subscriberEdit9.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit9.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.tauRegToHeatsink";
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit9.Format = "#.####";
			this.subscriberEdit9.Location = new System.Drawing.Point(187, 86);
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ReadOnlyDefault = true;
			this.subscriberEdit9.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit9.Subscribe = true;
			this.subscriberEdit9.TabIndex = 19;
			this.subscriberEdit9.TabStop = false;
			this.subscriberEdit9.UsePrefix = true;
			this.subscriberEdit9.WantedUnit = "s";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(13, 90);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(118, 14);
			this.label9.TabIndex = 18;
			this.label9.Text = "tau_{Reg->Heatsink}:";
			// 
			// subscriberEdit10
			// 
			this.subscriberEdit10.AllowFocus = false;
			this.subscriberEdit10.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit10.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.tauHeatsinkToReg";
			this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit10.Format = "#.####";
			this.subscriberEdit10.Location = new System.Drawing.Point(187, 62);
			this.subscriberEdit10.Name = "subscriberEdit10";
			this.subscriberEdit10.ReadOnlyDefault = true;
			this.subscriberEdit10.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit10.Subscribe = true;
			this.subscriberEdit10.TabIndex = 17;
			this.subscriberEdit10.TabStop = false;
			this.subscriberEdit10.UsePrefix = true;
			this.subscriberEdit10.WantedUnit = "s";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(13, 66);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(146, 14);
			this.label10.TabIndex = 16;
			this.label10.Text = "tau_{Heatsink->Reg}:";
			// 
			// subscriberEdit11
			// 
			this.subscriberEdit11.AllowFocus = false;
			this.subscriberEdit11.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit11.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.k_dr";
			this.subscriberEdit11.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit11.Format = "#.####";
			this.subscriberEdit11.Location = new System.Drawing.Point(187, 38);
			this.subscriberEdit11.Name = "subscriberEdit11";
			this.subscriberEdit11.ReadOnlyDefault = true;
			this.subscriberEdit11.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit11.Subscribe = true;
			this.subscriberEdit11.TabIndex = 14;
			this.subscriberEdit11.TabStop = false;
			this.subscriberEdit11.UsePrefix = true;
			// 
			// subscriberEdit12
			// 
			this.subscriberEdit12.AllowFocus = false;
			this.subscriberEdit12.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit12.DataSetKey = "volatileData.publicData.peltierRegulationState.meta.activePars.k_da";
			this.subscriberEdit12.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit12.Format = "#.####";
			this.subscriberEdit12.Location = new System.Drawing.Point(187, 14);
			this.subscriberEdit12.Name = "subscriberEdit12";
			this.subscriberEdit12.ReadOnlyDefault = true;
			this.subscriberEdit12.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit12.Subscribe = true;
			this.subscriberEdit12.TabIndex = 15;
			this.subscriberEdit12.TabStop = false;
			this.subscriberEdit12.UsePrefix = true;
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(13, 42);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(168, 14);
			this.label11.TabIndex = 13;
			this.label11.Text = "k_dr:";
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(13, 18);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(142, 14);
			this.label12.TabIndex = 12;
			this.label12.Text = "k_da:";
			// 
			// buttonConcludeRegulation
			// 
			this.buttonConcludeRegulation.Location = new System.Drawing.Point(168, 364);
			this.buttonConcludeRegulation.Name = "buttonConcludeRegulation";
			this.buttonConcludeRegulation.Size = new System.Drawing.Size(142, 23);
			this.buttonConcludeRegulation.TabIndex = 49;
			this.buttonConcludeRegulation.Text = "Conclude regulation";
			this.buttonConcludeRegulation.Click += new System.EventHandler(this.buttonConcludeRegulation_Click);
			// 
			// buttonTrustParameters
			// 
			this.buttonTrustParameters.Location = new System.Drawing.Point(374, 188);
			this.buttonTrustParameters.Name = "buttonTrustParameters";
			this.buttonTrustParameters.Size = new System.Drawing.Size(142, 23);
			this.buttonTrustParameters.TabIndex = 50;
			this.buttonTrustParameters.Text = "Trust parameters";
			this.buttonTrustParameters.Click += new System.EventHandler(this.buttonTrustParameters_Click);
			// 
			// PeltierModelPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(777, 556);
			this.Controls.Add(this.buttonTrustParameters);
			this.Controls.Add(this.buttonConcludeRegulation);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.buttonActivateRegulator);
			this.Controls.Add(this.groupBox34);
			this.Controls.Add(this.buttonSetModel);
			this.Controls.Add(this.groupBox30);
			this.Name = "PeltierModelPage";
			this.Text = "PeltierModelPage";
			this.groupBox34.ResumeLayout(false);
			this.groupBox30.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The device is stored before InitializeComponent, so it is set before any control exists
		/// or any handler can run.
		/// </summary>
		public PeltierModelPage(TAM3CalorimeterDevice device)
		{
			this.device = device;
			this.deviceCache = GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device) as CalorimeterDeviceCache;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#region IDisplayStateListener Members

		/// <summary>
		/// Subscribes first and then refreshes the buttons once. Changes made while the page was
		/// hidden raise no callback here, so the explicit refresh shows the current state. Failures
		/// go to DeviceExceptionManager.OnShowFailed instead of propagating.
		/// </summary>
		public void OnShow()
		{			
			try
			{				
				device.MetaPeltierRegulatorEnabledChanged.AddMainThread(new EventHandler(Device_MetaPeltierRegulatorEnabledChanged));
				UpdatePeltierButtons();				
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.OnShowFailed(ex);
			}
		}

		public void OnHide()
		{			
			try
			{
				// A fresh delegate for the same instance and method equals the one added in OnShow
				// under .NET delegate equality, so it can serve as the key for removal.
				device.MetaPeltierRegulatorEnabledChanged.Remove(new EventHandler(Device_MetaPeltierRegulatorEnabledChanged));
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.OnHideFailed(ex);
			}
		}

		#endregion

		/// <summary>
		/// Reads the flag once and derives both buttons from it. For example, true gives the text
		/// "Deactivate Regulator" and enables Conclude; false gives "Activate Regulator" and
		/// disables Conclude.
		/// </summary>
		private void UpdatePeltierButtons()
		{
			bool peltierRegulatorEnabled = device.MetaPeltierRegulatorEnabled;

			this.buttonActivateRegulator.Text = peltierRegulatorEnabled?"Deactivate Regulator":"Activate Regulator";
			this.buttonConcludeRegulation.Enabled = peltierRegulatorEnabled;			
		}

		private void Device_MetaPeltierRegulatorEnabledChanged(object source, EventArgs e)
		{
			UpdatePeltierButtons();
		}

		private void editIntegralTimeConstant_Click(object sender, System.EventArgs e)
		{
		}

		private void editDurationMeasurement_Click(object sender, System.EventArgs e)
		{
		}

		private void editDurationHeating_Click(object sender, System.EventArgs e)
		{
		}

		private void editOutputFilterTimeConstant_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Only reachable while the regulator is enabled, because UpdatePeltierButtons disables
		/// this button otherwise.
		/// </summary>
		private void buttonConcludeRegulation_Click(object sender, System.EventArgs e)
		{
			try
			{
				device.DbgConcludeMetaPeltierRegulation();
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// Toggles the device flag but does not touch the button text. The text changes later, when
		/// the device raises MetaPeltierRegulatorEnabledChanged and UpdatePeltierButtons runs.
		/// </summary>
		private void buttonActivateRegulator_Click(object sender, System.EventArgs e)
		{
			try
			{
				bool peltierRegulatorEnabled = device.MetaPeltierRegulatorEnabled;

				this.device.MetaPeltierRegulatorEnabled = !peltierRegulatorEnabled;
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void buttonSetModel_Click(object sender, System.EventArgs e)
		{		
			try
			{
				// k_da and k_dr are negated before use, so an entered 0.5 reaches the device as
				// -0.5. The time constants and the offset pass through unchanged.
				double k_da = -editk_da.Value;
				double k_dr = -editk_dr.Value;
				double tauHeatsinkToReg = editTauHeatsinkToReg.Value;				
				double tauRegToHeatsink = editTauRegToHeatsink.Value;
				double tauHeatsinkToAmpoule = editTauHeatsinkToAmpoule.Value;
				double uHeatsinkOffset = editUHeatsinkOffset.Value;

				// Argument order must match the constructor: k_da, k_dr, tauHeatsinkToReg,
				// tauRegToHeatsink, tauHeatsinkToAmpoule, uHeatsinkOffset.
				HeatsinkRegulationDynamicsParameters val = new HeatsinkRegulationDynamicsParameters(k_da,
					k_dr, tauHeatsinkToReg, tauRegToHeatsink, tauHeatsinkToAmpoule, uHeatsinkOffset);

				// Any exception, whether from reading an edit or from the device, is reported
				// through ActionFailed, and no partial model is sent.
				device.SetMetaPeltierDefaultModel(val);
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// Failures are reported through DeviceExceptionManager.ActionFailed, as in the other
		/// button handlers.
		/// </summary>
		private void buttonTrustParameters_Click(object sender, System.EventArgs e)
		{
			try
			{
				device.DbgTrustMetaPeltierParameters();
			}
			catch (Exception ex)
			{
				Dev.DeviceExceptionManager.ActionFailed(ex);
			}
		}
	}
}
