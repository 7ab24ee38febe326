/*
 * Modal progress dialog for one SystemUpdater run. The SystemUpdater property may be set once;
 * setting it subscribes to the updater's completion, error and status events, and Dispose removes
 * those subscriptions. Each handler re-posts itself to the UI thread with BeginInvoke when it is
 * raised elsewhere. Status events rewrite the text box as an indented list. Completion sets
 * DialogResult to OK and an error sets it to Cancel, which ends ShowDialog for the caller, so the
 * caller must set the property before starting the update or early events are lost.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Disk;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Summary description for SystemUpdaterStatusForm.
	/// </summary>
	public class SystemUpdaterStatusForm : GaltaVan.UI.TopLevelForm
	{
		/// <summary>
		/// Disabled in the designer and has no click handler.
		/// </summary>
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox statusTextBox;
		private System.ComponentModel.Container components = null;

		private SystemUpdater systemUpdater;
		
		public SystemUpdaterStatusForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Puts each non-empty string on its own line, indented two spaces for each non-empty
		/// string before it; empty strings are skipped and do not deepen the indent. For
		/// {"Connect", "", "Copy"} the text is "Connect", newline, then two spaces, "Copy" and a
		/// newline.
		/// </summary>
		public void SetStatusStrings( string[] statusStrings ) 
		{
			int indent = 0;

			System.Text.StringBuilder builder = new System.Text.StringBuilder();

			for( int i = 0; i < statusStrings.Length; i++ ) 
			{
				if( statusStrings[ i ].Length > 0 ) 
				{
					builder.Append( ' ', ( indent * 2 ) );
					builder.Append( statusStrings[ i ] );
					builder.Append( Environment.NewLine );
					indent++;
				}
			}

			statusTextBox.Text = builder.ToString();
		}

		protected override void OnHandleCreated( EventArgs e ) 
		{
			base.OnHandleCreated( e );
			// Gives the dialog keyboard focus as soon as its window exists.
			Focus();
		}

		#region - Public properties -

		public SystemUpdater SystemUpdater
		{
			get { return systemUpdater; }
			set
			{
				// A null value is rejected before any subscription happens.
				if( value == null )
					throw new ArgumentNullException();

				// A second assignment throws, so handlers are never attached to two updaters.
				if( systemUpdater != null )
					throw new InvalidOperationException( "Cannot set SystemUpdater twice in SystemUpdaterStatusForm" );

				systemUpdater = value;

				systemUpdater.UpdateCompleted += new EventHandler( systemUpdater_UpdateCompleted );
				systemUpdater.ErrorOccured += new SystemUpdaterErrorEventHandler( systemUpdater_ErrorOccured );
				systemUpdater.StatusChanged += new SystemUpdaterStatusEventHandler( systemUpdater_StatusChanged );
			}
		}

		/// <summary>
		/// The handler ignores its arguments, so re-posting it without arguments is enough.
		/// </summary>
		private void systemUpdater_UpdateCompleted( object source, EventArgs e )
		{
			if( InvokeRequired )
			{
				BeginInvoke( new EventHandler( systemUpdater_UpdateCompleted ) );
				return;
			}

			// Setting DialogResult on a modal form closes it; the message box is owned by this
			// form.
			DialogResult = DialogResult.OK;

			MessageBox.Show
			(
				this,
				String.Format( "Update was performed successfully." ),
				"TAM III System Updater",
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning
			);			
		}

		private void systemUpdater_ErrorOccured( object source, SystemUpdaterErrorEventArgs e )
		{
			if( InvokeRequired )
			{
				// Unlike the completion handler, this one needs e on the UI thread, so source and
				// e are passed along.
				BeginInvoke( new SystemUpdaterErrorEventHandler( systemUpdater_ErrorOccured ), new object[] { source, e } );
				return;
			}

			// The caller reads Cancel as an update that was cancelled or failed.
			DialogResult = DialogResult.Cancel;

			MessageBox.Show
			(
				this,
				String.Format( "Failed to perform action: {0}\nError: {1}",
				e.Action, e.Exception.Message ),
				"TAM III System Updater",
				MessageBoxButtons.OK,
				MessageBoxIcon.Warning
			);			
		}

		private void systemUpdater_StatusChanged( object source, SystemUpdaterStatusEventArgs e )
		{
			if( InvokeRequired )
			{
				BeginInvoke( new SystemUpdaterStatusEventHandler( systemUpdater_StatusChanged ), new object[] { source, e } );
				return;
			}

			// Runs on the UI thread because a cross-thread call was re-posted above.
			SetStatusStrings( e.GetStatusStrings() );
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Null when the property was never set, in which case there is nothing to
				// unsubscribe.
				if( systemUpdater != null )
				{
					systemUpdater.UpdateCompleted -= new EventHandler( systemUpdater_UpdateCompleted );
					systemUpdater.ErrorOccured -= new SystemUpdaterErrorEventHandler( systemUpdater_ErrorOccured );
					systemUpdater.StatusChanged -= new SystemUpdaterStatusEventHandler( systemUpdater_StatusChanged );
				}
				
				if( components != null ) 
					components.Dispose();
			}

			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.statusTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(235, 118);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "Cancel";
			// 
			// statusTextBox
			// 
			this.statusTextBox.BackColor = System.Drawing.SystemColors.Control;
			this.statusTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.statusTextBox.Location = new System.Drawing.Point(12, 8);
			this.statusTextBox.Multiline = true;
			this.statusTextBox.Name = "statusTextBox";
			this.statusTextBox.ReadOnly = true;
			this.statusTextBox.Size = new System.Drawing.Size(518, 98);
			this.statusTextBox.TabIndex = 1;
			this.statusTextBox.Text = "";
			// 
			// SystemUpdaterStatusForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(544, 146);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.statusTextBox,
																		  this.button1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SystemUpdaterStatusForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Please wait, updating TAM III system...";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
