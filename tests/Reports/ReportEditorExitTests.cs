using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Reports
{
	/// <summary>
	/// The report editor on its own, ReportEditor.exe started in a domain of its own as its command
	/// starts it, ends once its window is up and is closed: by File > exit, or by its close box (the
	/// system menu's close, which Mono hands the window for the window manager's close box).
	/// </summary>
	public class ReportEditorExitTests
	{
		[TestCase(false)]
		[TestCase(true)]
		public void TheEditorEndsWhenItsWindowIsClosed(bool closeBox)
		{
			AppDomain domain = AppDomain.CreateDomain("ReportEditor", null, AppDomain.CurrentDomain.SetupInformation);
			domain.SetData("closeBox", closeBox);
			Thread editor = new Thread(delegate() { domain.DoCallBack(RunAndClose); });
			editor.SetApartmentState(ApartmentState.STA);
			editor.Start();
			Assert.IsTrue(editor.Join(TimeSpan.FromMinutes(2)), "the editor did not end");
			Assert.AreEqual("", domain.GetData("failure"));
			AppDomain.Unload(domain);
		}

		private static void RunAndClose()
		{
			AppDomain.CurrentDomain.SetData("failure", "");
			EventHandler close = null;
			close = delegate
			{
				Application.Idle -= close;
				try
				{
					if ((bool)AppDomain.CurrentDomain.GetData("closeBox"))
					{
						Form mainForm = BaseUIProvider.MainForm;
						object[] message = { Message.Create(mainForm.Handle, 0x0112, (IntPtr)0xF060, IntPtr.Zero) };
						typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mainForm, message);
					}
					else
						UICommandManager.InvokeCommand(UICommandManager.getCommand("exit"), null);
				}
				catch (Exception e)
				{
					AppDomain.CurrentDomain.SetData("failure", (e.InnerException ?? e).Message);
					LabAssistantBase.ForceExit(DomainExitAction.Exit);
				}
			};
			Application.Idle += close;
			AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportEditor.exe"));
		}
	}
}
