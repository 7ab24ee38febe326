using System;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Exception raised for table matrix errors.
	/// </summary>
	public class TableMatrixException : ApplicationException
	{
		/// <summary>
		/// Minimal exception type; the message constructor is the only way to carry details.
		/// </summary>
		public TableMatrixException()
		{
		}

		public TableMatrixException(string msg) : base(msg)
		{
		}
	}
}
