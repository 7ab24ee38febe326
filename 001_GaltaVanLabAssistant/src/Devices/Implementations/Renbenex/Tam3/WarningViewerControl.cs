/*
 * Lists the entries of a WarningServer in three columns (time, level, message) and lets the user
 * remove selected entries or all of them. As an IDisplayStateListener it subscribes to the
 * server's ListChanged in OnShow and unsubscribes in OnHide, and each change rebuilds the whole
 * list from m_warningServer.List. The remove buttons change only the server; while the control is
 * shown, the view catches up through the ListChanged handler. Failures during a refresh go to
 * DeviceExceptionManager.UpdateFailed, and failures during a user action go to ActionFailed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Summary description for WarningViewerControl.
	/// </summary>
	public class WarningViewerControl : System.Windows.Forms.UserControl, IDisplayStateListener 
	{
		/// <summary>
		/// Assigned after InitializeComponent and never replaced.
		/// </summary>
		private readonly WarningServer m_warningServer;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListView listViewWarnings;
		private System.Windows.Forms.ColumnHeader columnHeaderLevel;
		private System.Windows.Forms.ColumnHeader columnHeaderMessage;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.Button buttonRemoveAll;
		private System.Windows.Forms.ColumnHeader columnHeaderTime;

		public WarningViewerControl( WarningServer warningServer )
		{
			InitializeComponent();

			m_warningServer = warningServer;
		}

		#region Updating the list

		private void UpdateList()
		{
			listViewWarnings.SuspendLayout();

			try
			{
				listViewWarnings.Items.Clear();

				foreach( WarningEntry entry in m_warningServer.List )
				{
					string timeString;
				
					// Entries whose time is not valid show "[Repeated]" in the time column.
					if( entry.Time.Valid )
						timeString = TimeConvert.AbsTimeToString( entry.Time, DateTimeFormat.DateAndTime );						
					else
						timeString = "[Repeated]";

					ListViewItem entryItem = new ListViewItem( new string[] 
					{ 
						timeString,
						entry.LogLevel.ToString(),
						entry.Message
					});

					// Lets buttonRemove_Click recover the WarningEntry that produced this row.
					entryItem.Tag = entry;
					// The full message is also shown as a tooltip (ShowItemToolTips is on) because
					// the message column is only 480 pixels wide.
					entryItem.ToolTipText = entry.Message;
					
					listViewWarnings.Items.Add( entryItem );
				}
			}
			catch( Exception ex )
			{
				// An exception part way through leaves the rows added so far in the list.
				DeviceExceptionManager.UpdateFailed( ex );
			}
			finally
			{
				// In finally so layout resumes even when the refresh throws.
				listViewWarnings.ResumeLayout();
			}
		}

		public void OnShow()
		{
			// Changes made while the control was hidden were not followed, so the list is
			// refreshed right away after subscribing.
			m_warningServer.ListChanged.AddMainThread( new EventHandler( warningServer_ListChanged ) );
			UpdateList();
		}

		public void OnHide() 
		{	
			// The delegate made here targets the same method and instance as the one added in
			// OnShow.
			m_warningServer.ListChanged.Remove( new EventHandler( warningServer_ListChanged ) );
		}

		private void warningServer_ListChanged( object sender, EventArgs e )
		{
			UpdateList();
		}

		#endregion

		#region Event handlers

		private void buttonRemove_Click( object sender, System.EventArgs e )
		{
			try
			{
				ListView.SelectedListViewItemCollection selectedItems = listViewWarnings.SelectedItems;
				// No row is removed from the view here; the view changes only when ListChanged
				// reaches UpdateList.
				for( int i = 0; i < selectedItems.Count; i++ )
				{
					WarningEntry entry = ( WarningEntry ) selectedItems[i].Tag;

					m_warningServer.Remove( entry );
				}
			}
			catch( Exception ex )
			{
				// An exception stops the loop, so selected entries after the failing one stay on
				// the server.
				DeviceExceptionManager.ActionFailed( ex );
			}
		}
			
		private void buttonRemoveAll_Click( object sender, System.EventArgs e )
		{
			try
			{
				m_warningServer.RemoveAll();
			}
			catch( Exception ex )
			{
				DeviceExceptionManager.ActionFailed( ex );
			}
		}

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
																													 "03/03/03 - 10:49",
																													 "Warning",
																													 "Too much salt was added, and in an attemp to remedy the dish, the brusselsprouts were"}, -1);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
																													 "04/04/04 - 10:49",
																													 "Error",
																													 "The next message"}, -1);
			this.listViewWarnings = new System.Windows.Forms.ListView();
			this.columnHeaderTime = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderLevel = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderMessage = new System.Windows.Forms.ColumnHeader();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.buttonRemoveAll = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listViewWarnings
			// 
			this.listViewWarnings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.listViewWarnings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																								this.columnHeaderTime,
																								this.columnHeaderLevel,
																								this.columnHeaderMessage});
			this.listViewWarnings.FullRowSelect = true;
			listViewItem1.ToolTipText = "Tooltip text";
			listViewItem2.ToolTipText = "Tooltip text 2";
			this.listViewWarnings.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																							  listViewItem1,
																							  listViewItem2});
			this.listViewWarnings.LabelWrap = false;
			this.listViewWarnings.Location = new System.Drawing.Point(3, 3);
			this.listViewWarnings.Name = "listViewWarnings";
			this.listViewWarnings.ShowItemToolTips = true;
			this.listViewWarnings.Size = new System.Drawing.Size(667, 412);
			this.listViewWarnings.TabIndex = 0;
			this.listViewWarnings.UseCompatibleStateImageBehavior = false;
			this.listViewWarnings.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderLevel
			// 
			this.columnHeaderLevel.Text = "Level";
			// 
			// columnHeaderMessage
			// 
			this.columnHeaderMessage.Text = "Message";
			this.columnHeaderMessage.Width = 480;
			// 
			// buttonRemove
			// 
			this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonRemove.Location = new System.Drawing.Point(676, 3);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(75, 23);
			this.buttonRemove.TabIndex = 1;
			this.buttonRemove.Text = "Remove";
			this.buttonRemove.UseVisualStyleBackColor = true;
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// buttonRemoveAll
			// 
			this.buttonRemoveAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonRemoveAll.Location = new System.Drawing.Point(676, 32);
			this.buttonRemoveAll.Name = "buttonRemoveAll";
			this.buttonRemoveAll.Size = new System.Drawing.Size(75, 23);
			this.buttonRemoveAll.TabIndex = 2;
			this.buttonRemoveAll.Text = "Remove all";
			this.buttonRemoveAll.UseVisualStyleBackColor = true;
			this.buttonRemoveAll.Click += new System.EventHandler(this.buttonRemoveAll_Click);
			// 
			// columnHeaderTime
			// 
			this.columnHeaderTime.Text = "Time";
			this.columnHeaderTime.Width = 100;
			// 
			// WarningViewerControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.buttonRemoveAll);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.listViewWarnings);
			this.Name = "WarningViewerControl";
			this.Size = new System.Drawing.Size(754, 418);
			this.ResumeLayout(false);

		}
		#endregion
		
	}
}
