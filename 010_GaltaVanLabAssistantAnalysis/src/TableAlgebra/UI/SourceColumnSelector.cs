using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// Whether a column of a table may be chosen.
	/// </summary>
	public delegate bool SingleColumnAcceptor(TableValue table, string keyColumn);

	/// <summary>
	/// Whether a data column and a coordinate column of a table may be chosen together.
	/// </summary>
	public delegate bool ColumnPairAcceptor(TableValue table, string keyDataColumn, string keyCoordColumn);

	/// <summary>
	/// Lets the user choose the source column (or data and coordinate columns) of a calculated
	/// table, as a dialog or as a control to put on a page. The client installs the implementation
	/// (SetImpl); the static methods hand on to it. A null acceptor accepts any table or column.
	/// </summary>
	public abstract class SourceColumnSelector
	{
		/// <summary>
		/// A chosen source: a reference to the table, its data column and, for a pair, its
		/// coordinate column and whether the baseline is subtracted.
		/// </summary>
		public class SourceColumn
		{
			private readonly ExternalValue m_refTable;
			private readonly string m_keyDataColumn;
			private readonly string m_keyCoordColumn;
			private readonly bool m_subtractBaseline;

			public SourceColumn(ExternalValue refTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline)
			{
				m_refTable = refTable;
				m_keyDataColumn = keyDataColumn;
				m_keyCoordColumn = keyCoordColumn;
				m_subtractBaseline = subtractBaseline;
			}

			public ExternalValue RefTable { get { return m_refTable; } }
			public string KeyDataColumn { get { return m_keyDataColumn; } }
			public string KeyCoordColumn { get { return m_keyCoordColumn; } }
			public bool SubtractBaseline { get { return m_subtractBaseline; } }
		}

		private static SourceColumnSelector s_impl;

		public static void SetImpl(SourceColumnSelector impl)
		{
			s_impl = impl;
		}

		private static SourceColumnSelector Impl
		{
			get
			{
				if (s_impl == null)
					throw new InvalidOperationException("No source column selector has been registered");
				return s_impl;
			}
		}

		/// <summary>
		/// Null when the user cancels.
		/// </summary>
		public static SourceColumn SelectSingleSource(IWin32Window owner, TableAcceptor tableAcceptor,
			SingleColumnAcceptor colAcceptor, SourceColumn defaultSelection)
		{
			return Impl.DoSelectSingleSource(owner, tableAcceptor, colAcceptor, defaultSelection);
		}

		/// <summary>
		/// Null when the user cancels.
		/// </summary>
		public static SourceColumn SelectSourcePair(IWin32Window owner, TableAcceptor tableAcceptor,
			SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor,
			ColumnPairAcceptor columnPairAcceptor, SourceColumn defaultSelection)
		{
			return Impl.DoSelectSourcePair(owner, tableAcceptor, dataColAcceptor, coordColAcceptor,
				columnPairAcceptor, defaultSelection);
		}

		public static SourceColumnSelectorControl CreateSingleSourceSelectorControl(TableAcceptor tableAcceptor,
			SingleColumnAcceptor colAcceptor, SourceColumn defaultSelection)
		{
			return Impl.DoCreateSingleSourceSelectorControl(tableAcceptor, colAcceptor, defaultSelection);
		}

		public static SourceColumnSelectorControl CreateSourcePairSelectorControl(TableAcceptor tableAcceptor,
			SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor,
			ColumnPairAcceptor columnPairAcceptor, SourceColumn defaultSelection)
		{
			return Impl.DoCreateSourcePairSelectorControl(tableAcceptor, dataColAcceptor, coordColAcceptor,
				columnPairAcceptor, defaultSelection);
		}

		protected abstract SourceColumn DoSelectSingleSource(IWin32Window owner, TableAcceptor tableAcceptor,
			SingleColumnAcceptor colAcceptor, SourceColumn defaultSelection);

		protected abstract SourceColumn DoSelectSourcePair(IWin32Window owner, TableAcceptor tableAcceptor,
			SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor,
			ColumnPairAcceptor columnPairAcceptor, SourceColumn defaultSelection);

		protected abstract SourceColumnSelectorControl DoCreateSingleSourceSelectorControl(TableAcceptor tableAcceptor,
			SingleColumnAcceptor colAcceptor, SourceColumn defaultSelection);

		protected abstract SourceColumnSelectorControl DoCreateSourcePairSelectorControl(TableAcceptor tableAcceptor,
			SingleColumnAcceptor dataColAcceptor, SingleColumnAcceptor coordColAcceptor,
			ColumnPairAcceptor columnPairAcceptor, SourceColumn defaultSelection);
	}

	/// <summary>
	/// A source column selector to put on a page: the control, whether its input is valid, and the
	/// source chosen (null while the choice is incomplete).
	/// </summary>
	public class SourceColumnSelectorControl
	{
		private readonly Control m_control;
		private readonly IReadProperty<bool> m_validInput;
		private readonly IPollProperty<SourceColumnSelector.SourceColumn> m_chosenSource;

		public SourceColumnSelectorControl(Control control, IReadProperty<bool> validInput,
			IPollProperty<SourceColumnSelector.SourceColumn> chosenSource)
		{
			m_control = control;
			m_validInput = validInput;
			m_chosenSource = chosenSource;
		}

		public Control Control { get { return m_control; } }
		public IReadProperty<bool> ValidInput { get { return m_validInput; } }
		public SourceColumnSelector.SourceColumn ChosenSource { get { return m_chosenSource.Value; } }
	}
}
