/*
 * Supplies the dialog-based implementation behind AddToTableSelector. Register installs the single
 * shared instance through SetImpl. Each DoSelectTable overload shows a modal AddToTableForm and
 * returns the chosen destination table on OK, or null on any other dialog result.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Results
{
	public class AddToTableSelectorImpl : AddToTableSelector 
	{
		private static readonly AddToTableSelectorImpl Instance = new AddToTableSelectorImpl();

		public static void Register()
		{
			AddToTableSelector.SetImpl(Instance);
		}

		protected override TableValue DoSelectTable(IWin32Window owner, TableAcceptor tableAcceptor,
			TableValue defaultDestination)
		{
			// A null owner falls back to the main form, so the dialog still has a parent window.
			if (owner == null)
				owner = BaseUIProvider.MainForm;
			
			using (AddToTableForm f = new AddToTableForm(tableAcceptor, defaultDestination))
			{
				if (f.ShowDialog(owner) == DialogResult.OK)
				{
					// The destination is read inside the using block, before the form is disposed.
					return f.DestinationTable;
				}

				return null;
			}
		}


		protected override TableValue DoSelectTable(IWin32Window owner, TableAcceptor tableAcceptor,
												    TableValue defaultDestination, double timeOrigin) 
		{
			if (owner == null)
				owner = BaseUIProvider.MainForm;

			using (AddToTableForm f = new AddToTableForm(tableAcceptor, defaultDestination))
			{
				if (f.ShowDialog(owner) == DialogResult.OK) 
				{
					// Unlike the other overload, the destination is resolved with the given time
					// origin.
					return f.GetDestinationTable(timeOrigin);
				}

				return null;
			}
		}

	}
}
