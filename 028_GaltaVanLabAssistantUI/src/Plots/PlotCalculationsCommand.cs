/*
 * A named UI command (the name goes to UICommand) that carries an IPlotCalculator, which is read
 * back through Calculator.
 */
using System.Windows.Forms;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI.Plots {
	public class PlotCalculationsCommand : UICommand {
		private IPlotCalculator calculator;

		public PlotCalculationsCommand(string name, IPlotCalculator calculator) : base(name) {
			this.calculator = calculator;
		}

		public IPlotCalculator Calculator {
			get { return calculator; }
		}
	}
}
