/*
 * Hooks server connection events to compare the software on a TAM III system reached over TCP with
 * this computer's, before the connection goes on. Initialize must run for any check to happen.
 * When a connection starts, a SystemUpdater reads the version differences, and the user chooses
 * whether to upgrade the system, connect anyway, or abort. The outcome is cached per connection in
 * s_responseHash so later starts to the same server reuse it without prompting, until the server
 * is removed from the registry. When a connection fails, the user can retry a failed upgrade, or
 * the system is told to leave update mode and the connection is retried. Prompts run on the main
 * form's thread through Prompt.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Disk;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Only static members; the private constructor prevents instances.
	/// </summary>
	public class Tam3VersionsChecker
	{
		#region - Construction -

		private Tam3VersionsChecker()
		{
		}

		#endregion

		#region - Public interface -

		/// <summary>
		/// Subscribes the three static handlers; no version check takes place until this has run.
		/// </summary>
		public static void Initialize()
		{
			ServerConnector.ServerConnectionStarted += new ServerConnectionStartEventHandler( ServerConnectionStarted );
			ServerConnector.ServerConnectionFailing += new ServerConnectionFailingEventHandler( ServerConnectionFailing );
			ServerConnectionTracker.ServerRemovedFromRegistry += ServerConnectionTracker_ServerRemovedFromRegistry;
		}


		#endregion

		#region - Private members -

		/// <summary>
		/// Dropping the cached answer means the next connection to this server prompts again.
		/// </summary>
		private static void ServerConnectionTracker_ServerRemovedFromRegistry( object sender, ServerConnectionInfoEventArgs e )
		{
			if( e.ServerConnectionInfo is TcpServerConnectionInfo )
				s_responseHash.Remove( ( TcpServerConnectionInfo )e.ServerConnectionInfo );
		}


		/// <summary>
		/// Lets Prompt run a prompt method on the main form's thread through Control.Invoke and get
		/// its DialogResult back.
		/// </summary>
		private delegate DialogResult Prompter();

		/// <summary>
		/// Maps a server connection to whether its last checked start was cancelled (true) or
		/// allowed (false).
		/// </summary>
		private static Dictionary<TcpServerConnectionInfo, bool> s_responseHash = new Dictionary<TcpServerConnectionInfo, bool>();

		/// <summary>
		/// Runs the update behind a status dialog and repeats while the user asks to retry. It
		/// returns the dialog's last result: OK when the update completed, Cancel when it was
		/// cancelled or failed and the user declined to retry.
		/// </summary>
		private static DialogResult UpdateSystem( SystemUpdater systemUpdater )
		{
			systemUpdater.ThrowActionException = false;			

			DialogResult result;
			bool retry = false;

			do
			{
				bool cancelled = false;
				retry = false;

				using( SystemUpdaterStatusForm statusForm = new SystemUpdaterStatusForm() )
				{
					// Set before BeginUpdate so the form is subscribed before the updater can
					// raise any event.
					statusForm.SystemUpdater = systemUpdater;
					systemUpdater.BeginUpdate( false );

					// Blocks until the status form sets its DialogResult from a completion or
					// error event.
					result = statusForm.ShowDialog( BaseUIProvider.MainForm );
			
					if( result == DialogResult.Cancel )
						cancelled = true;
				}

				if( cancelled )
				{
					// The updater's Cancelled flag separates a cancelled run from a failed one;
					// both offer a retry.
					if( systemUpdater.Cancelled )
					{
						DialogResult reallyCancel = MessageBox.Show(
							BaseUIProvider.MainForm,
							"The upgrade was cancelled before it was finished. You will not be able to connect to the TAM III system until a full upgrade has been performed.\n\n" +
							"Do you want to try again?",
							LabAssistantCore.ApplicationName,
							MessageBoxButtons.YesNo,
							MessageBoxIcon.Warning,
							MessageBoxDefaultButton.Button1 );

						retry = ( reallyCancel == DialogResult.Yes );
					}
					else
					{
						DialogResult reallyCancel = MessageBox.Show(
							BaseUIProvider.MainForm,
							"The upgrade failed! You will not be able to connect to the TAM III system until a full upgrade has been performed. " +
							"If you want to retry the upgrade, close any message boxes on the TAM III system and then press \"Yes\"\n\n" +
							".Do you want to try again?",
							LabAssistantCore.ApplicationName,
							MessageBoxButtons.YesNo,
							MessageBoxIcon.Warning,
							MessageBoxDefaultButton.Button1 );

						retry = ( reallyCancel == DialogResult.Yes );
					}
				}
			}
			while( retry );

			return result;
		}

		/// <summary>
		/// Asks whether to upgrade the system. It returns Yes only after the user confirms the
		/// restart, and No only after the user confirms connecting without upgrading. Cancel, or
		/// closing the first box, is returned as is. Declining either confirmation shows the first
		/// question again; for example, Yes then No loops back.
		/// </summary>
		private static DialogResult DoPromptLabAssistantUpgrade()
		{
			while( true )
			{
				Form mainForm = BaseUIProvider.MainForm;

				DialogResult result = MessageBox.Show(
					mainForm,
					"The TAM III system is running an old version of the software. " +
					"It is highly recommended that the software is upgraded before connecting to the system.\n" +
					"NOTE! Since upgrading the system will cause it to be restarted, " +
					"DO NOT select Yes unless there are no experiments running on the system.\n\n" +
					"Do you want to upgrade the TAM III system (press Cancel to abort connection)?",
					LabAssistantCore.ApplicationName,
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button3 );

				if( result == DialogResult.Yes )
				{
					result = MessageBox.Show(
						BaseUIProvider.MainForm,
						"The system will be restarted and any experiments running on the TAM III system will be ended.\n\n" +
						"Are you sure you want to upgrade the system?",
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2 );

					if( result == DialogResult.Yes )
						return result;
				}
				else if( result == DialogResult.No )
				{
					result = MessageBox.Show(
						BaseUIProvider.MainForm,
							"If you connect to a system with older software, you may experience unexpected behaviour both " +
							"on this computer and the TAM III system.\n\n" +
							"Are you sure you want to connect to the system without upgrading the software?",
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2 );

					if( result == DialogResult.Yes )
						break;
				}
				else
					return result;
			}

			// Reached only through the break, after the user confirms connecting without an
			// upgrade.
			return DialogResult.No;
		}

		/// <summary>
		/// Returns No when the first question is answered No, and Yes after Yes is confirmed. Yes
		/// followed by No on the confirmation asks the first question again.
		/// </summary>
		private static DialogResult DoPromptEmbeddedNewer()
		{
			DialogResult result;

			do
			{
				result = MessageBox.Show(
					BaseUIProvider.MainForm,
					"The TAM III system is running a newer version of the software. " +
					"It is highly recommended that the software on this computer be upgraded before connecting to the system.\n\n" +
					"Do you want to connect to the TAM III system anyway?",
					LabAssistantCore.ApplicationName,
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button2 );

				if( result == DialogResult.Yes )
				{
					result = MessageBox.Show(
						BaseUIProvider.MainForm,
						"If you connect to a system with newer software, you may experience unexpected behaviour both " +
						"on this computer and the TAM III system.\n\n" +
						"Are you sure you want to connect to the system before upgrading the software on this computer?",
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2 );
				}
				else
					return result;
			}
			while( result != DialogResult.Yes );
			
			return DialogResult.Yes;
		}

		/// <summary>
		/// Control.Invoke runs the method on the main form's thread and blocks the calling thread
		/// until it returns, so this works from any thread; the boxed result is unboxed to
		/// DialogResult.
		/// </summary>
		private static DialogResult Prompt( Prompter method )
		{
			Form mainForm = BaseUIProvider.MainForm;

			object result = mainForm.Invoke( method );

			return ( DialogResult )result;
		}

		private static DialogResult PromptLabAssistantUpgrade()
		{
			return Prompt( new Prompter( DoPromptLabAssistantUpgrade ) );
		}

		private static DialogResult PromptEmbeddedNewer()
		{
			return Prompt( new Prompter( DoPromptEmbeddedNewer ) );
		}

		/// <summary>
		/// Decides whether a starting TCP connection may go ahead by setting e.Cancel; other
		/// connection types and embedded mode are not checked.
		/// </summary>
		private static void ServerConnectionStarted( object source, ServerConnectionStartEventArgs e )
		{
			// Don't test in embedded mode
			if( LabAssistantCore.IsEmbedded )
				return;

			TcpServerConnectionInfo tcpServerInfo = e.ConnectionInfo as TcpServerConnectionInfo;
			if( tcpServerInfo != null )
			{
				// A fresh updater for the host being connected to; it is also the one used if the
				// user chooses to upgrade.
				SystemUpdater systemUpdater = new SystemUpdater( tcpServerInfo.HostName );
				EmbeddedVersionChanges versionChanges = null;

				// Failures throw here; any exception leaves versionChanges null, and the
				// connection goes ahead unchecked and nothing is cached.
				systemUpdater.ThrowActionException = true;

				try
				{
					systemUpdater.Connect();
					versionChanges = systemUpdater.CheckVersions();					
					systemUpdater.Disconnect();
				}
				catch( Exception )
				{
				}

				if( versionChanges != null )
				{
					// A cached answer is reused without prompting and without looking at the new
					// version differences.
					if( s_responseHash.ContainsKey( tcpServerInfo ) )
					{
						bool cancel = s_responseHash[tcpServerInfo];
						e.Cancel = cancel;
					}
					else
					{
						// Checked in this order: the LabAssistant program being older, then newer,
						// then any other program being older. In any other case e.Cancel is left
						// as it is.
						if( versionChanges.GetVersionChange( EmbeddedProgram.LabAssistant ) == VersionChange.EmbeddedOlder )
						{
							DialogResult result = PromptLabAssistantUpgrade();

							// No lets the connection go ahead without upgrading; only Cancel
							// aborts it.
							if( result == DialogResult.Yes )
							{
								// A cancelled or failed upgrade that the user did not retry aborts
								// the connection.
								if( UpdateSystem( systemUpdater ) == DialogResult.Cancel )
									e.Cancel = true;
							}
							else if( result == DialogResult.Cancel )
								e.Cancel = true;
						}
						else if( versionChanges.GetVersionChange( EmbeddedProgram.LabAssistant ) == VersionChange.EmbeddedNewer )
						{
							DialogResult result = PromptEmbeddedNewer();

							// Anything but a confirmed Yes aborts the connection.
							if( result != DialogResult.Yes )
								e.Cancel = true;
						}
						else if( versionChanges.AnyOlder )
						{
							DialogResult result = PromptLabAssistantUpgrade();

							if( result == DialogResult.Yes )
							{
								if( UpdateSystem( systemUpdater ) == DialogResult.Cancel )
									e.Cancel = true;
							}
							else if( result == DialogResult.Cancel )
								e.Cancel = true;
						}

						// Recorded even when no prompt was needed, so e.Cancel as left here is
						// what later starts will reuse.
						s_responseHash[ tcpServerInfo ] = e.Cancel;
					}
				}
			}
		}

		/// <summary>
		/// For a failing TCP connection, sets e.Retry when another attempt is worthwhile. Any
		/// exception, from the version check or from the actions that follow, is ignored and leaves
		/// e.Retry as it was.
		/// </summary>
		private static void ServerConnectionFailing( object source, ServerConnectionFailingEventArgs e )
		{
			TcpServerConnectionInfo tcpServerInfo = e.ConnectionInfo as TcpServerConnectionInfo;

			if( tcpServerInfo != null )
			{
				SystemUpdater systemUpdater = new SystemUpdater( tcpServerInfo.HostName );

				systemUpdater.ThrowActionException = true;

				try
				{					
					systemUpdater.Connect();
					EmbeddedVersionChanges versionChanges = systemUpdater.CheckVersions();					
					systemUpdater.Disconnect();

					try
					{
						if( versionChanges.AnyOlder )
						{
							DialogResult result = MessageBox.Show(
								BaseUIProvider.MainForm,
								"An upgrade of the TAM III system seems to have failed. Do you want to try to update it again?",
								LabAssistantCore.ApplicationName,
								MessageBoxButtons.YesNo,
								MessageBoxIcon.Warning,
								MessageBoxDefaultButton.Button1 );

							if( result == DialogResult.Yes )
							{
								// Retry unless the upgrade ended cancelled or failed; answering No
								// leaves e.Retry unchanged.
								e.Retry = ( UpdateSystem( systemUpdater ) != DialogResult.Cancel );
							}
						}
						else
						{
							// A new session is opened because the one used for the version check
							// was closed just above.
							systemUpdater.Connect();
							systemUpdater.LeaveUpdateMode();
							systemUpdater.Disconnect();
							e.Retry = true;
						}
					
					}
					catch( Exception )
					{
					}
				
				}
				catch( Exception )
				{
				}
			}
		}

		#endregion
	}
}
