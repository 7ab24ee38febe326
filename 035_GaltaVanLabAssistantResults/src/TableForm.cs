using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI.DataSets
{
	/// <summary>
	/// Shows a table of a results document as a grid, one column for each of its columns under
	/// its localized name; the grid follows the table's changes and is not edited here.
	/// </summary>
	public class TableForm : Form
	{
		private GridControl gridControl = new GridControl();
		private TableMatrix tableMatrix = new TableMatrix();

		public TableForm(RootedValue rv, DataSet viewSettings)
		{
			TableValue table = rv.Value as TableValue;
			if (table == null)
				throw new ArgumentException("The value is not a table", "rv");

			foreach (string key in table.GetKeys(false))
			{
				string name = table.getLocalizedName(key);
				tableMatrix.addColumn(table, key, name == null ? key : name, true);
			}
			gridControl.Dock = DockStyle.Fill;
			gridControl.setMatrix(tableMatrix);
			this.Controls.Add(gridControl);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			this.gridControl.trimColumnHeaders();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				tableMatrix.Dispose();
			base.Dispose(disposing);
		}
	}
}
