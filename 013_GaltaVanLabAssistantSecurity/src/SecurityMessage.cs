using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Tells the user that an action was refused for want of a permission.
	/// </summary>
	public sealed class SecurityMessage
	{
		private SecurityMessage()
		{
		}

		public static void UnauthorizedAccess(UnauthorizedAccessException exception)
		{
			MessageBox.Show(exception.Message, "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
}
