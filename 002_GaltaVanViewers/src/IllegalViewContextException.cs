using System;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// <p>Exception thrown when an attempt is made to attach a viewer to an viewcontext that
	/// is not accepted by the viewer.
	/// E.g. shows a form as child to a NotKnownViewer.</p>
	///
	/// <p>Not all implementations will throw exceptions of this type. MacOS will probably treat
	/// the call as a no-op.</p>
	/// </summary>
	public class IllegalViewContextException : ApplicationException
	{
		/// <summary>
		/// Creates a new instance of this class
		/// </summary>
		public IllegalViewContextException()
			: base()
		{
		}

		/// <summary>
		/// Creates a new instance of this class
		/// </summary>
		public IllegalViewContextException(String str)
			: base(str)
		{
		}
	}
}
