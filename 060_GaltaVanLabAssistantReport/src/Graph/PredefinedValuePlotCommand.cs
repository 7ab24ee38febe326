namespace GaltaVan.LabAssistant.Report.Graph {
    using GaltaVan.UI;

    /// <summary>
	/// An instance of the <code>PredefinedValuePlotCommand</code> class represents
	/// a command for a predefined value plot. The <code>getLocalizedPlotName()</code>
	/// method returns the localized name of that plot.
	/// </summary>
	public class PredefinedValuePlotCommand : UICommand {
		/// <summary>
		/// Carries only a localized display name; the base command id is null, so this command
		/// cannot be told apart by id.
		/// </summary>
		private string localizedName;

		public PredefinedValuePlotCommand(string localizedName)
            : base(null)
		{
            this.localizedName = localizedName;
		}

        public string getLocalizedPlotName() {
            return localizedName;
        }
	}
}
