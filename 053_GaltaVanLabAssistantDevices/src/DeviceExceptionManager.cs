using System;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// The DeviceExceptionManager handles exceptions that are thrown in the device framework. </summary>
	public class DeviceExceptionManager
	{
		/// <summary>
		/// Show, hide and dispose failures all come through here, so none of them ever shows a
		/// message box; only unexpected exceptions are reported.
		/// </summary>
		public static void UpdateFailed(Exception e)
		{
			if (e is UnauthorizedAccessException)
			{
				// Silently ignore. If useraccount isn't correct then the next call will fail as well.
				return;
			}

			if(GaltaVan.Util.ExceptionManager.IsCommunicationException(e))
			{
				// Silently ignore communication failures.
				return;
			}

			GaltaVan.Util.ExceptionManager.UnexpectedException(e, true);
		}

		/// <summary>
		/// Unlike UpdateFailed, a user-started action reports access and device errors to the user,
		/// because the user is waiting on the result.
		/// </summary>
		public static void ActionFailed(Exception e)
		{
			if(e is UnauthorizedAccessException)
			{
				Security.SecurityMessage.UnauthorizedAccess((UnauthorizedAccessException)e);
			}
			else if(GaltaVan.Util.ExceptionManager.IsCommunicationException(e))
			{
				// Silently ignore communication failures.
				return;
			}
			else if(e is DeviceActionException)
			{
				DeviceActionException deviceException = (DeviceActionException)e;
				// The inner message is added only when present, so the dialog never shows an empty
				// reason line.
				if(deviceException.InnerException == null)
					MessageBox.Show(BaseUIProvider.MainForm, $"{deviceException.Message}", "Device action failed", MessageBoxButtons.OK);
				else
					MessageBox.Show(BaseUIProvider.MainForm, $"{deviceException.Message}\nInner exception reason: {deviceException.InnerException.Message}", "Device action failed", MessageBoxButtons.OK);
			}
			else
			{
				GaltaVan.Util.ExceptionManager.UnexpectedException(e, true);
			}
		}

		public static void OnShowFailed(Exception e)
		{
			UpdateFailed(e);
		}

		public static void OnHideFailed(Exception e)
		{
			UpdateFailed(e);
		}

		public static void DisposeFailed(Exception e)
		{
			UpdateFailed(e);
		}
	}
}
