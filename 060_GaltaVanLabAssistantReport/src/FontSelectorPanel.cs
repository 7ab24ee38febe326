using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Report.Graph;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Shows the font of the font data sets (as report graphs store them) under DataSetKey, and
	/// lets the user choose another, with its colour where EditColor is set, in the font dialog.
	/// The font chosen there is the edit: it is written to every data set at once, whatever
	/// ValueTransfer says, as a dialog's OK ends an edit. Without a font of its own in the data
	/// sets, the DefaultFont is shown.
	/// </summary>
	public class FontSelectorPanel : UserControl, ISubscriberControl {
		private readonly Label fontLabel = new Label();
		private readonly Button chooseButton = new Button();
		private Value[] values;
		private string dataSetKey;
		private IMultiValueProvider multiValueProvider;
		private AcceptEventHandler checkoutHandler;
		private Font defaultFont = Control.DefaultFont;

		public FontSelectorPanel() {
			chooseButton.Text = "...";
			chooseButton.Dock = DockStyle.Right;
			chooseButton.Width = 24;
			chooseButton.Click += new EventHandler(chooseButton_Click);
			fontLabel.Dock = DockStyle.Fill;
			fontLabel.TextAlign = ContentAlignment.MiddleLeft;
			fontLabel.BorderStyle = BorderStyle.Fixed3D;
			Controls.Add(fontLabel);
			Controls.Add(chooseButton);
		}

		[Category("Behavior"), DefaultValue(false)]
		public bool Subscribe { get; set; }

		[Category("Behavior"), DefaultValue(ValueTransfer.None)]
		public ValueTransfer ValueTransfer { get; set; } = ValueTransfer.None;

		[Category("Behavior"), DefaultValue(false)]
		public bool ReadOnlyDefault { get; set; }

		[Category("Behavior"), DefaultValue(false)]
		public bool EditColor { get; set; }

		/// <summary>The dialog edits no orientation; the data sets keep theirs.</summary>
		[Category("Behavior"), DefaultValue(false)]
		public bool EditOrientation { get; set; }

		[Category("Appearance")]
		public Font DefaultFont {
			get { return defaultFont; }
			set {
				defaultFont = value;
				ShowFont();
			}
		}

		[Category("Data"), DefaultValue(null)]
		public string DataSetKey {
			get { return dataSetKey; }
			set {
				dataSetKey = value;
				values = null;
				ShowFont();
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IMultiValueProvider MultiValueProvider {
			get { return multiValueProvider; }
			set {
				multiValueProvider = value;
				FetchValues();
			}
		}

		public void FetchValues() {
			if (multiValueProvider != null && dataSetKey != null)
				values = null;
			ShowFont();
		}

		public Value GetDataSetValue(bool useKey) {
			Value[] current = GetDataSetValues(useKey);
			return current.Length > 0 ? current[0] : null;
		}

		public Value[] GetDataSetValues(bool useKey) {
			if (values == null && useKey && multiValueProvider != null && !string.IsNullOrEmpty(dataSetKey))
				return multiValueProvider.GetValues(dataSetKey);
			return values ?? new Value[0];
		}

		public void SetDataSetValue(Value value) {
			SetDataSetValues(value != null ? new Value[] { value } : null);
		}

		public void SetDataSetValues(Value[] values) {
			this.values = values == null ? null : (Value[]) values.Clone();
			ShowFont();
		}

		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		/// <summary>The font shown is in the data sets already: nothing is left to write.</summary>
		public void TransferToDataSet() {
		}

		private DataSet FirstFontData() {
			foreach (Value value in GetDataSetValues(true))
				if (value is DataSet && ((DataSet) value).exists("name"))
					return (DataSet) value;
			return null;
		}

		private void ShowFont() {
			DataSet fontData = FirstFontData();
			FontDescr font = fontData != null ? GraphDataSetUtil.parseFont(fontData) : new FontDescr(defaultFont);
			fontLabel.Text = font.Name + ", " + font.Size + " pt";
			fontLabel.ForeColor = EditColor && fontData != null && fontData.exists("color")
				? Color.FromArgb(fontData.getRawInteger("color")) : ForeColor;
		}

		private void chooseButton_Click(object sender, EventArgs e) {
			DataSet fontData = FirstFontData();
			using (FontDialog dialog = new FontDialog()) {
				dialog.ShowColor = EditColor;
				FontDescr font = fontData != null ? GraphDataSetUtil.parseFont(fontData) : null;
				dialog.Font = font != null ? new Font(font.Name, font.Size, font.Style, GraphicsUnit.Point) : defaultFont;
				dialog.Color = fontLabel.ForeColor;
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				if (checkoutHandler != null) {
					if (!checkoutHandler(this, EventArgs.Empty))
						return;
					checkoutHandler = null;
				}
				foreach (Value value in GetDataSetValues(true)) {
					DataSet data = value as DataSet;
					if (data == null)
						continue;
					if (EditColor)
						GraphDataSetUtil.setFontData(data, new FontDescr(dialog.Font), dialog.Color);
					else
						GraphDataSetUtil.setFontData(data, new FontDescr(dialog.Font));
				}
			}
			ShowFont();
		}
	}
}
