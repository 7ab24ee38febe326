using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	/// State passed to a reducer: whether it is active and how many rows were added since the last
	/// cleanup.
	/// </summary>
	public struct ReducerState {
		public bool isActive;
		public int nAddedSinceLastCleanup;
	}

	public enum ReductionCause {
		OnClose,
		OnAdd
	}

	/// <summary>
	/// Provides a way for the logger to use a generic algorithm to decide which statistical qualities to preserve
	/// </summary>
	public interface ITableReducer {
		int MaxSourceSize { get; }
		/// <summary>
		/// Reduces the table in place, using xColumnName as the x axis.
		/// </summary>
		void Reduce(TableValue table, string xColumnName, ReducerState state, ReductionCause cause);
	}
}
