using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using System.Windows.Forms;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant;


namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Base class for selecting the destination table for adding calculated columns together with the calculated
	/// assigned to those columns.
	/// </summary>
	public abstract class AddToTableSelector
	{
		/// <summary>
		/// Holds the single implementation registered through SetImpl; stays null until then.
		/// </summary>
		private static AddToTableSelector s_selector;

		#region Public static properties

		/// <summary>
		/// Gets the current implementation
		/// </summary>
		public static AddToTableSelector Current
		{
			get
			{
				return s_selector;
			}
		}

		#endregion

		/// <summary>
		/// Should be called by the initial program main method.
		/// </summary>
		/// <param name="addToTableSelector">The instance providing the implementation</param>
		public static void SetImpl(AddToTableSelector addToTableSelector)
		{
			// A null implementation is rejected so that Current never goes back to null once set.
			if (addToTableSelector == null)
				throw new ArgumentNullException("addToTableSelector");
			// Registering the same instance again does nothing, so repeated start-up calls do not
			// throw.
			if (addToTableSelector == s_selector)
				return;

			// Any other instance after the first throws; the registered implementation cannot be
			// replaced.
			if (s_selector != null)
				throw new InvalidOperationException("AddToTableSelector implementation can only be set once");
			s_selector = addToTableSelector;
		}

		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid).
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="tableAcceptor">Delegate that accepts or rejects tables</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <returns>Chosen destination table</returns>
		public static TableValue SelectTable(IWin32Window owner, TableAcceptor tableAcceptor, TableValue defaultDestination)
		{
			// Copied to a local once, so the null check and the call below use the same reference.
			AddToTableSelector impl = s_selector;
			// With no implementation registered, no dialog is shown and the caller gets null, the
			// same as a cancelled choice.
			if (impl == null)
				return null;

			return impl.DoSelectTable(owner, tableAcceptor, defaultDestination);
		}

		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid).
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="tableAcceptor">Delegate that accepts or rejects tables</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <param name="timeOrigin">Time origin for new columns of T unit type</param>
		/// <returns>Chosen destination table</returns>
		public static TableValue SelectTable(IWin32Window owner, TableAcceptor tableAcceptor, TableValue defaultDestination, double timeOrigin)
		{
			AddToTableSelector impl = s_selector;
			if (impl == null)
				return null;

			return impl.DoSelectTable(owner, tableAcceptor, defaultDestination, timeOrigin);
		}

		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid). Any
		/// non-function column (i.e. column without native units) is accepted.
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <returns>Chosen destination table</returns>
		public static TableValue SelectTable(IWin32Window owner, TableValue defaultDestination)
		{
			// The overloads without an acceptor fall back to OmniAccept, which rejects any table
			// containing a function column.
			TableAcceptor tableAcceptor = new TableAcceptor(OmniAccept);
			return SelectTable(owner, tableAcceptor, defaultDestination);
		}


		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid). Any
		/// non-function column (i.e. column without native units) is accepted.
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <param name="timeOrigin">Time origin for new columns of T unit type</param>
		/// <returns>Chosen destination table</returns>
		public static TableValue SelectTable(IWin32Window owner, TableValue defaultDestination, double timeOrigin)
		{
			TableAcceptor tableAcceptor = new TableAcceptor(OmniAccept);
			return SelectTable(owner, tableAcceptor, defaultDestination, timeOrigin);
		}

		/// <summary>
		/// Accepts a table only if none of the keys returned by GetKeys(true) is a function column.
		/// A table with no keys is accepted.
		/// </summary>
		private static bool OmniAccept(TableValue table)
		{
			foreach (string key in table.GetKeys(true))
				if (table.isFunctionColumn(key))
					return false;
			return true;
		}

		#region Protected instance methods

		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid).
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="tableAcceptor">Delegate that accepts or rejects tables</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <returns>Chosen destination table</returns>
		protected abstract TableValue DoSelectTable(IWin32Window owner, TableAcceptor tableAcceptor, TableValue defaultDestination);


		/// <summary>
		/// Selects a destination table for a number of columns 
		/// in a multiple-column calculated table (typically an interactive fit or known sinusoid).
		/// </summary>
		/// <param name="owner">Reference to parent form</param>
		/// <param name="tableAcceptor">Delegate that accepts or rejects tables</param>
		/// <param name="defaultDestination">Table to be initially selected (if any)</param>
		/// <param name="timeOrigin">Time origin for new columns of T unit type</param>
		/// <returns>Chosen destination table</returns>
		protected abstract TableValue DoSelectTable(IWin32Window owner, TableAcceptor tableAcceptor, TableValue defaultDestination, double timeOrigin);

		#endregion
	}
}
