/*
 * Borderless, info-coloured popup laid out entirely by InitializeComponent. It holds the plot
 * name, a status message and a rich-text peak data area, which other classes reach through the
 * internal label fields.
 */
using System;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public partial class InteractivePeakForm : Form
	{
		public InteractivePeakForm()
		{
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (disposing && components != null)
            {
                components.Dispose();
            }
			base.Dispose( disposing );
		}

		/// <summary>
		/// These handlers are empty, but the designer code wires them, so removing one also
		/// requires removing its event hookup.
		/// </summary>
		private void panel1_Paint(object sender, PaintEventArgs e)
		{

		}

		private void peakDataLabel_Click(object sender, EventArgs e)
		{

		}
	}
}
