using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Defines	an handle/reference	to an asynchronous search.
	/// </summary>
	[Serializable]
	public sealed class AsyncSearch
	{
		/// <summary>
		/// Two handles are equal when their ids match, so a copy that came back from the server
		/// still finds the same search.
		/// </summary>
		private int	searchId;

		///	<summary>
		/// Constructs a new AsyncSearch object.
		/// </summary>
		public AsyncSearch(int searchId)
		{
			this.searchId =	searchId;
		}

		///	<see cref="Object.Equals(object)"/>
		public override	bool Equals(object obj)
		{
			AsyncSearch	ab = obj as	AsyncSearch;

			return ab != null &&
				ab.searchId == searchId;
		}

		///	<see cref="Object.GetHashCode"/>
		public override	int GetHashCode()
		{
			// The id itself is the hash, which stays consistent with Equals.
			return searchId;
		}
	}
}
