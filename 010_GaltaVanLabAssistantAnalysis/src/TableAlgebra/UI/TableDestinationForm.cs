/*
 * Dialog that docks a TableDestinationControl in its panel and passes through its default
 * document, suggested name, chosen name and destination document. OK and Cancel close it through
 * their DialogResult values, and Commit then hands the table to the control.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.Results;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// Form for selecting the result file and name of a <see cref="TableValue"/>.
	/// </summary>
	public partial class TableDestinationForm : Form
	{
		private TableDestinationControl m_destinationControl;

		public TableDestinationForm ()
		{
			InitializeComponent();
			
			m_destinationControl = new TableDestinationControl ();
			panelDestinationControl.Controls.Add (m_destinationControl);
			m_destinationControl.Dock = DockStyle.Fill;
		}

		public ResultsDocument DefaultResultsDocument
		{
			get { return m_destinationControl.DefaultResultsDocument; }
			set { m_destinationControl.DefaultResultsDocument = value; }
		}

		public string SuggestedTableName
		{
			get { return m_destinationControl.SuggestedTableName; }
			set { m_destinationControl.SuggestedTableName = value; }
		}

		public string LocalizedTableName
		{
			get { return m_destinationControl.LocalizedTableName; }
		}

		public ResultsDocument DestinationDocument
		{
			get { return m_destinationControl.DestinationDocument; }
		}

		/// <summary>
		/// Storing the table is left entirely to the control; the document it reports is returned
		/// unchanged.
		/// </summary>
		public ResultsDocument Commit (TableValue table)
		{
			ResultsDocument resultsDoc = m_destinationControl.Commit (table);
			return resultsDoc;
		}
	}
}
