using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Settings control of the polynomial fitter mode: a polynomial has no settings beyond its
	/// degree, which the mode fixes, so the control names the function that is fitted.
	/// </summary>
	public class ConstantFitControl : UserControl
	{
		public ConstantFitControl(PolynomGraphFitterMode fitterMode)
		{
			Label label = new Label();
			label.Dock = DockStyle.Fill;
			switch (fitterMode.PolynomialDegree)
			{
				case 0:
					label.Text = "Constant";
					break;
				case 1:
					label.Text = "Straight line";
					break;
				default:
					label.Text = "Polynomial of degree " + fitterMode.PolynomialDegree;
					break;
			}
			Controls.Add(label);
			Height = 24;
		}
	}
}
