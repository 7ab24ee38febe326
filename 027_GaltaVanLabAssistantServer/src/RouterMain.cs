/*
 * Runs the router server from a console: it sets up logging, hooks an unhandled-exception handler,
 * keeps the router running until a console line is read, then stops the router and shuts logging
 * down.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

using GaltaVan.Diagnostics;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Server
{
	public class RouterMain : Object
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		public static void Main( string[] args )
		{
			LoggerManager.Init();

			ExceptionManager.UnhandledException += new ThreadExceptionEventHandler(OnThreadException);					
			
			// With a debugger attached, exceptions stay uncaught so the debugger breaks where they
			// are thrown.
			if ( Debugger.IsAttached ) 
			{
				RunServer(args);
			}
			else 
			{
				try {
					RunServer(args);
				}
				catch ( Exception x ) {
					Unexpected.exception(x);
				}
			}

			LoggerManager.Shutdown();
		}

		private static void RunServer(string[] args)
		{
			// Settings are read before startRouter runs.
			ServerBase.getArguments(args);
			ServerBase.getRegistrySettings();


			Thread.CurrentThread.Name = "Console main";			
			ServerBase.startRouter(args);

			// Blocks until Enter or end of input while the router runs.
			Console.ReadLine();

			ServerBase.stopRouter();
		}

		private static void OnThreadException(object sender, ThreadExceptionEventArgs t)
		{
			DialogResult result = DialogResult.Cancel;
			try
			{
				result = showThreadExceptionDialog(t.Exception);
			}
			catch
			{
				// If the detailed dialog fails, a plain box is tried, and the application exits
				// either way.
				try
				{
					MessageBox.Show("Fatal Error", 
						"Fatal Error", 
						MessageBoxButtons.AbortRetryIgnore,
						MessageBoxIcon.Stop);
				}
				finally
				{
					Application.Exit();
				}
			}
		}

		private static DialogResult showThreadExceptionDialog(Exception e)
		{
			string str;
			str = "An error occurred. Please contact the administrator with the following information:\n\n";
			// The inner exception's message and type come before the outer exception's.
			if (e.InnerException != null)
				str = str + "Inner exception: " + e.InnerException.Message +
					"\n" + e.InnerException.GetType();
			str = str + e.Message + "\n" + e.GetType() +
				"\n\nStack Trace:\n" + e.StackTrace;
			return MessageBox.Show(str, "Application Error", 
				MessageBoxButtons.AbortRetryIgnore,
				MessageBoxIcon.Stop);
		}
	}
}
