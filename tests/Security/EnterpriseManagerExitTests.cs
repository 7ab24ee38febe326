using System;
using System.Threading;
using System.Windows.Forms;
using EnterpriseManager;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	/// <summary>
	/// EnterpriseManager's main window closed before its audit page was ever shown: Mono validates
	/// every child of a closing form, the audit page's user box too.
	/// </summary>
	public class EnterpriseManagerExitTests
	{
		[Test]
		public void TheMainWindowClosesBeforeItsAuditPageIsShown()
		{
			// A domain of its own: the window takes the main thread's dispatcher and idle handler.
			AppDomain domain = AppDomain.CreateDomain("EnterpriseManager", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(OpenAndClose);
				Assert.AreEqual("", domain.GetData("failure"));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void OpenAndClose()
		{
			AppDomain.CurrentDomain.SetData("failure", "");
			Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
			{
				AppDomain.CurrentDomain.SetData("failure", e.Exception.Message);
			};
			// Closed before its first paint, where it would connect to a security server.
			using (EnterpriseManagerForm form = new EnterpriseManagerForm(null))
			{
				form.Show();
				form.Close();
			}
		}
	}
}
