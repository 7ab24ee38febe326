/*
 * A properties editor lets the user choose between two kinds of coordinate shift and type the
 * value for the chosen kind. It reads its starting state from the table's evaluator data. Every
 * edit recomputes Valid, which holds while the chosen text box parses as a number, and sets
 * Modified. ApplyProperties writes the value through CoordShiftFactory and clears Modified, and it
 * needs Valid to be true. Register makes the editor available for the shift evaluator key and adds
 * a calculated table creator that builds a shift table from a chosen data column and coordinate
 * column.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
	/// <summary>
	/// Properties editor of the coordinate shift calculator: either shifts the coordinates by a
	/// constant, or moves their origin (zero) to a given coordinate.
	/// </summary>
	public class CoordShiftPropertiesControl : UserControl, IDataSetProvider, ITableCalculatorEvaluatorInterface
	{
		/// <summary>
		/// Both flags start false and change only through Set; callers see them through the Valid
		/// and Modified readers.
		/// </summary>
		private readonly Property<bool> m_valid = new Property<bool>(false);
		private readonly Property<bool> m_modified = new Property<bool>(false);

		private readonly TableValue m_table;
		private readonly DataSet m_evaluatorData;

		private readonly RadioButton radioShift = new RadioButton();
		private readonly RadioButton radioOrigin = new RadioButton();
		private readonly TextBox editShift = new TextBox();
		private readonly TextBox editOrigin = new TextBox();

		/// <summary>
		/// The constructor that PropEditorFactoryManager calls; the editor has no preview, so
		/// applicable changes nothing.
		/// </summary>
		public CoordShiftPropertiesControl(TableValue table, bool applicable)
		{
			m_table = table;
			m_evaluatorData = TableCalculator.GetEvaluatorData(table);

			radioShift.Text = "Shift coordinates by:";
			radioOrigin.Text = "New coordinate origin at:";
			radioShift.SetBounds(8, 8, 170, 20);
			editShift.SetBounds(184, 8, 100, 20);
			radioOrigin.SetBounds(8, 36, 170, 20);
			editOrigin.SetBounds(184, 36, 100, 20);
			Controls.AddRange(new Control[] { radioShift, editShift, radioOrigin, editOrigin });
			Size = new System.Drawing.Size(300, 64);

			// The type is stored as a raw integer. A value that is neither Shift nor Relocation
			// leaves both radio buttons unchecked and both text boxes disabled.
			CoordShiftType type = (CoordShiftType)m_evaluatorData.getRawInteger("type");
			radioShift.Checked = type == CoordShiftType.Shift;
			radioOrigin.Checked = type == CoordShiftType.Relocation;
			// A missing stored value shows as empty text, which makes the editor invalid if that
			// value belongs to the chosen kind.
			editShift.Text = FormatValue(m_evaluatorData.GetFloat("coordShift").ToNullable());
			editOrigin.Text = FormatValue(m_evaluatorData.GetFloat("coordOrigin").ToNullable());

			// Checking one radio button unchecks the other, so the CheckedChanged event of
			// radioShift alone sees every switch between the two.
			radioShift.CheckedChanged += Edited;
			editShift.TextChanged += Edited;
			editOrigin.TextChanged += Edited;
			// Called directly rather than through Edited, so the loaded state is validated without
			// marking the editor as modified.
			UpdateEnables();
		}

		internal static void Register()
		{
			PropEditorFactoryManager.Instance.RegisterEditor(CoordShiftFactory.KeyEvaluator, typeof(CoordShiftPropertiesControl));

			CalculatedTableCreatorManager.Register(new Processor(), "Coordinate shift",
				"Shifts the coordinates by a constant or moves their origin.", ColumnInfoEditFlags.All);
		}

		/// <summary>
		/// Builds a shift table (by 0) of the chosen data column over its coordinate column.
		/// </summary>
		private class Processor : ITableColumnPairProcessor
		{
			TableValue ITableColumnPairProcessor.Process(TableSourcePair source)
			{
				return CoordShiftFactory.CreateShift(source.ValueSource.Table, source.ValueSource.KeyColumn,
					source.CoordSource.KeyColumn, source.SubtractBaseline);
			}
		}

		private static string FormatValue(double? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.CurrentCulture) : "";
		}

		/// <summary>
		/// Accepts the current culture's number format, so with a comma decimal separator "1,5"
		/// gives 1.5. Exponents such as 1e3 are allowed, and anything else gives null.
		/// </summary>
		private static double? ParseValue(string text)
		{
			double value;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
				return value;
			return null;
		}

		private TextBox ChosenEdit
		{
			// With neither radio button checked, this returns editOrigin.
			get { return radioShift.Checked ? editShift : editOrigin; }
		}

		private void UpdateEnables()
		{
			editShift.Enabled = radioShift.Checked;
			editOrigin.Enabled = radioOrigin.Checked;
			// Valid is true exactly when ValidateProperties finds no error.
			m_valid.Set(ValidateProperties() == null);
		}

		private void Edited(object sender, EventArgs e)
		{
			UpdateEnables();
			// Any edit marks the editor as modified, even one that restores the earlier text.
			m_modified.Set(true);
		}

		public ValidationErrors ValidateProperties()
		{
			if (ParseValue(ChosenEdit.Text) == null)
				return new ValidationErrors(radioShift.Checked ? "Shift not specified" : "Coordinate origin not specified");
			return null;
		}

		/// <summary>
		/// Writes the chosen value and type to the table's evaluator data.
		/// </summary>
		public void ApplyProperties()
		{
			// Value throws if the text does not parse, so callers must check Valid or
			// ValidateProperties first.
			double value = ParseValue(ChosenEdit.Text).Value;
			if (radioShift.Checked)
				CoordShiftFactory.SetShift(m_table, value);
			else
				CoordShiftFactory.SetOrigin(m_table, value);
			m_modified.Set(false);
		}

		public IReadProperty<bool> Modified
		{
			get { return m_modified.Reader; }
		}

		public IReadProperty<bool> Valid
		{
			get { return m_valid.Reader; }
		}

		DataSet IDataSetProvider.getDataSet()
		{
			return m_evaluatorData;
		}

		/// <summary>
		/// A relocated time axis gets new columns, so the user names the output columns too.
		/// </summary>
		ColumnInfoEditFlags ITableCalculatorEvaluatorInterface.ColumnInfoEditFlags
		{
			get { return ColumnInfoEditFlags.DataInfo | ColumnInfoEditFlags.CoordInfo; }
		}

		IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedQuantity
		{
			// No quantity or unit is suggested for the output columns.
			get { return null; }
		}

		IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedUnit
		{
			get { return null; }
		}
	}
}
