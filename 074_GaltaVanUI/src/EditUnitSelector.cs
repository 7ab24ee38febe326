using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Lets the user choose the unit of a FormattedEdit from a menu on the edit (and on its quantity
	/// label): UnitStrings[i] goes with QuantityStrings[i]. The edit shows the chosen unit and the
	/// label the matching quantity; CurrentUnitChanged follows each choice.
	/// </summary>
	public class EditUnitSelector : Component
	{
		private FormattedEdit edit;
		private Label quantityLabel;
		private string[] unitStrings = new string[0];
		private string[] quantityStrings = new string[0];
		private string currentUnit = "";
		private readonly ContextMenu menu = new ContextMenu();

		public event EventHandler CurrentUnitChanged;

		public EditUnitSelector()
		{
			menu.Popup += new EventHandler(menu_Popup);
		}

		public EditUnitSelector(IContainer container)
			: this()
		{
			container.Add(this);
		}

		public FormattedEdit Edit
		{
			get { return edit; }
			set
			{
				if (edit != null)
					edit.ContextMenu = null;
				edit = value;
				if (edit != null)
					edit.ContextMenu = menu;
				show();
			}
		}

		public Label QuantityLabel
		{
			get { return quantityLabel; }
			set
			{
				if (quantityLabel != null)
					quantityLabel.ContextMenu = null;
				quantityLabel = value;
				if (quantityLabel != null)
					quantityLabel.ContextMenu = menu;
				show();
			}
		}

		public string[] UnitStrings
		{
			get { return unitStrings; }
			set { unitStrings = value ?? new string[0]; show(); }
		}

		public string[] QuantityStrings
		{
			get { return quantityStrings; }
			set { quantityStrings = value ?? new string[0]; show(); }
		}

		public string CurrentUnit
		{
			get { return currentUnit; }
			set
			{
				string unit = value ?? "";
				if (unit == currentUnit)
					return;
				currentUnit = unit;
				show();
				if (CurrentUnitChanged != null)
					CurrentUnitChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>The quantity that goes with the current unit; "" where the unit is none of the list.</summary>
		public string CurrentQuantity
		{
			get
			{
				int i = Array.IndexOf(unitStrings, currentUnit);
				return i >= 0 && i < quantityStrings.Length ? quantityStrings[i] : "";
			}
		}

		private void show()
		{
			if (edit != null)
				edit.WantedUnit = currentUnit;
			if (quantityLabel != null)
				quantityLabel.Text = CurrentQuantity;
		}

		private void menu_Popup(object sender, EventArgs e)
		{
			menu.MenuItems.Clear();
			for (int i = 0; i < unitStrings.Length; i++)
			{
				string unit = unitStrings[i];
				string text = i < quantityStrings.Length ? quantityStrings[i] + " (" + unit + ")" : unit;
				MenuItem item = new MenuItem(text, delegate { CurrentUnit = unit; });
				item.RadioCheck = true;
				item.Checked = unit == currentUnit;
				menu.MenuItems.Add(item);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				menu.Dispose();
			base.Dispose(disposing);
		}
	}
}
