/*
 * Fixed-size dialog that asks for one temperature. Add closes it with OK and is enabled only while
 * the edit holds a defined value, which is rechecked on every text change. Callers read
 * Temperature after ShowDialog returns OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Dialogs;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class AddRangeTemperatureForm : TopLevelForm
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button button2;
		private GaltaVan.UI.FormattedEdit editTemperature;
  
    /// <summary>
    /// Required designer variable.
    /// </summary>
		private System.ComponentModel.Container components = null;
  


    #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      this.editTemperature = new GaltaVan.UI.FormattedEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
      // 
      // editTemperature
      // 
      this.editTemperature.Location = new System.Drawing.Point(102, 15);
      this.editTemperature.Name = "editTemperature";
      this.editTemperature.ParsePrefix = false;
      this.editTemperature.Size = new System.Drawing.Size(84, 20);
      this.editTemperature.TabIndex = 0;
      this.editTemperature.TextChanged += new System.EventHandler(this.formattedEdit1_TextChanged);
      // 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 17);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "Temperature:";
			// 
			// buttonAdd
			// 
			this.buttonAdd.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonAdd.Location = new System.Drawing.Point(202, 14);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.TabIndex = 2;
			this.buttonAdd.Text = "Add";
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(202, 58);
			this.button2.Name = "button2";
			this.button2.TabIndex = 3;
			this.button2.Text = "Cancel";
			// 
			// AddRangeTemperatureForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(286, 89);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.label1);
      this.Controls.Add(this.editTemperature);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddRangeTemperatureForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AddRangeTemperatureForm";
			this.ResumeLayout(false);

		}
		#endregion

    public AddRangeTemperatureForm()
    {
			InitializeComponent();
      // The Add button starts out matching whatever the edit holds initially.
      updateAddButton();
		}

    public double Temperature {
      get
      {
        // Checked to be defined only when the dialog was closed through Add, so read it only after
        // an OK result.
        return editTemperature.Value;
      }
    }

    private void updateAddButton()
    {
      // This is the only rule for closing with OK: any defined value is accepted, with no range
      // check here.
      bool enableAdd = !editTemperature.Undefined;
      buttonAdd.Enabled = enableAdd;
    }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
    protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
				  components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

    private void formattedEdit1_TextChanged(object sender, EventArgs e)
    {
      // The designer wires the edit's TextChanged to this handler, so the Add button state follows
      // every keystroke.
      updateAddButton();
    }
	}
}
