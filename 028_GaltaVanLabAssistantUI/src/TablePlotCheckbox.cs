/*
 * Legend check box that carries a table name, a column name, a quantity type, a unit and a prefix
 * flag for a plot. Every setter raises InfoChange so the plot can be rebuilt. The string getters
 * return an empty string instead of null.
 */
namespace GaltaVan.LabAssistant.UI
{
	using System;
	using System.Text;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Drawing.Design;

	using GaltaVan.UI;

	/// <summary>
	/// A checkbox representing a table's plot.
	/// </summary>
	public class TablePlotCheckbox : LegendCheckbox
	{
	
		private string m_columnName;

		public TablePlotCheckbox()
		{
		}	

		[
		Description( "Some setting in checkbox has changed that should update the associated plot." ),
		Category( "Action" )
		]
		public event EventHandler InfoChange;

		[
		Category("Data"),
		DefaultValue("")
		]
		public string ColumnName
		{
			get
			{
				if ( m_columnName == null )
					return String.Empty;
				return m_columnName;
			}
			set
			{
				// Raised even when the new value equals the old one.
				m_columnName = value;
				this.OnInfoChange( EventArgs.Empty );
			}
		}

		protected void OnInfoChange( EventArgs _event )
		{
			if ( InfoChange != null )
				InfoChange( this, _event );
		}

		string m_unit;

		[
		DefaultValue(""),
		Category("Data"),
		Description("The unit (W, l, J etc.)")
		]
		public string Unit
		{
			get
			{
				if (m_unit == null) return "";
				return m_unit;
			}
			set
			{
				m_unit = value;
				OnInfoChange( EventArgs.Empty );
			}
		}

		string m_type;

		[
		DefaultValue(""),
		Description("The quantity of the data this checkbox represents (P, Q etc.)"),
		Category("Data")
		]
		public string Type
		{
			get
			{
				if (m_type == null) return "";
				return m_type;
			}
			set
			{
				m_type = value;
				OnInfoChange( EventArgs.Empty );
			}
		}

		bool m_usePrefix = true;
		[
		Category("Data"),
		Description("Indicates whether prefixes should be used"),
		DefaultValue(true)
		]
		public bool UsePrefix
		{
			get
			{
				return m_usePrefix;
			}
			set
			{
				m_usePrefix = value;
				OnInfoChange( EventArgs.Empty );
			}
		}

		string m_tableName;
		[
		Category("Data"),
		Description( "The dataset table that this checkbox is associated with." ),
		DefaultValue("")
		]
		public string TableName
		{
			get
			{
				if (m_tableName == null) return string.Empty;
				return m_tableName;
			}
			set
			{
				m_tableName = value;
				OnInfoChange( EventArgs.Empty );
			}
		}

		/// <summary>
		/// Joins type and unit as "type (unit)": Type P and Unit W give "P (W)", an empty type
		/// gives "(W)", and an empty unit gives just "P". A null type appends nothing, since
		/// StringBuilder.Append ignores a null string.
		/// </summary>
		public string buildHintText()
		{
			StringBuilder builder = new StringBuilder();

			builder.Append(m_type);
	
			if (m_unit != null && m_unit.Length > 0)
			{
				if (m_type != null && m_type.Length > 0)
					builder.Append(' ');
				builder.Append('(');
				builder.Append(m_unit);
				builder.Append(')');
			}
			return builder.ToString();
		}
        }
}
