/*
 * A form that shows and edits the board info string kept on the device. It also shows a summary of
 * the calibration data stored in flash, and opens a dialog to examine that data. OnShow subscribes
 * to the device's flash upload and download events and then fills every field; OnHide
 * unsubscribes. Writing reads the current info string again, replaces only the keys whose boxes
 * are non-empty, writes it back and then re-reads it. Device errors go to DeviceExceptionManager,
 * and failed transfers are reported in message boxes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for FlashPage.
	/// </summary>
	public class FlashPage : Form, IDisplayStateListener
	{
		/// <summary>
		/// Each CR and LF is matched on its own, so a "\r\n" pair is removed as two separate
		/// characters.
		/// </summary>
		private static readonly char[] lineDelimeters = "\r\n".ToCharArray();

		TAM3CalorimeterDevice device;
		CalorimeterDeviceCache deviceCache;
		private System.Windows.Forms.Label labelPromVersion;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox editDeviceId;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonWriteFlash;
		private System.Windows.Forms.TextBox editSN;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox editAddress;
		private System.Windows.Forms.Label labelInfoString;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button buttonExamineFlash;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label labelCalDataSummary;
		private System.ComponentModel.Container components = null;

		public FlashPage(TAM3CalorimeterDevice device)
		{
			this.device = device;
			// The cast throws InvalidCastException if the cache manager returns a cache of another
			// type for this device.
			this.deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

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
			this.labelPromVersion = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.editDeviceId = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.buttonWriteFlash = new System.Windows.Forms.Button();
			this.editSN = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.editAddress = new System.Windows.Forms.TextBox();
			this.labelInfoString = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.buttonExamineFlash = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.labelCalDataSummary = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelPromVersion
			// 
			this.labelPromVersion.Location = new System.Drawing.Point(96, 12);
			this.labelPromVersion.Name = "labelPromVersion";
			this.labelPromVersion.Size = new System.Drawing.Size(100, 12);
			this.labelPromVersion.TabIndex = 32;
			this.labelPromVersion.Text = "label11";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(12, 12);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(82, 12);
			this.label8.TabIndex = 31;
			this.label8.Text = "PROM version:";
			// 
			// editDeviceId
			// 
			this.editDeviceId.Location = new System.Drawing.Point(70, 76);
			this.editDeviceId.Name = "editDeviceId";
			this.editDeviceId.Size = new System.Drawing.Size(54, 20);
			this.editDeviceId.TabIndex = 28;
			this.editDeviceId.Text = "textBox1";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(14, 78);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 14);
			this.label2.TabIndex = 27;
			this.label2.Text = "Device id:";
			// 
			// buttonWriteFlash
			// 
			this.buttonWriteFlash.Location = new System.Drawing.Point(152, 100);
			this.buttonWriteFlash.Name = "buttonWriteFlash";
			this.buttonWriteFlash.Size = new System.Drawing.Size(82, 23);
			this.buttonWriteFlash.TabIndex = 26;
			this.buttonWriteFlash.Text = "Write to flash";
			this.buttonWriteFlash.Click += new System.EventHandler(this.buttonWriteFlash_Click);
			// 
			// editSN
			// 
			this.editSN.Location = new System.Drawing.Point(70, 50);
			this.editSN.Name = "editSN";
			this.editSN.Size = new System.Drawing.Size(54, 20);
			this.editSN.TabIndex = 23;
			this.editSN.Text = "textBox1";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(14, 52);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(56, 16);
			this.label4.TabIndex = 22;
			this.label4.Text = "Serial no.:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(14, 26);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(50, 12);
			this.label3.TabIndex = 21;
			this.label3.Text = "Address:";
			// 
			// editAddress
			// 
			this.editAddress.Location = new System.Drawing.Point(70, 24);
			this.editAddress.Name = "editAddress";
			this.editAddress.Size = new System.Drawing.Size(54, 20);
			this.editAddress.TabIndex = 20;
			this.editAddress.Text = "textBox1";
			// 
			// labelInfoString
			// 
			this.labelInfoString.Location = new System.Drawing.Point(70, 32);
			this.labelInfoString.Name = "labelInfoString";
			this.labelInfoString.Size = new System.Drawing.Size(594, 12);
			this.labelInfoString.TabIndex = 19;
			this.labelInfoString.Text = "\"adr:114,sn:114,devId:4003,devId:4004,multiIndex:0\"";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(60, 12);
			this.label1.TabIndex = 18;
			this.label1.Text = "Board info:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.editAddress);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.editSN);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.editDeviceId);
			this.groupBox1.Controls.Add(this.buttonWriteFlash);
			this.groupBox1.Location = new System.Drawing.Point(10, 54);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(262, 136);
			this.groupBox1.TabIndex = 37;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Flash configuration";
			// 
			// buttonExamineFlash
			// 
			this.buttonExamineFlash.Location = new System.Drawing.Point(38, 256);
			this.buttonExamineFlash.Name = "buttonExamineFlash";
			this.buttonExamineFlash.Size = new System.Drawing.Size(200, 23);
			this.buttonExamineFlash.TabIndex = 38;
			this.buttonExamineFlash.Text = "Examine flash calibration data...";
			this.buttonExamineFlash.Click += new System.EventHandler(this.buttonExamineFlash_Click);
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.Location = new System.Drawing.Point(12, 196);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(220, 16);
			this.label5.TabIndex = 39;
			this.label5.Text = "Calibration data stored in flash memory";
			// 
			// labelCalDataSummary
			// 
			this.labelCalDataSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.labelCalDataSummary.Location = new System.Drawing.Point(38, 216);
			this.labelCalDataSummary.Name = "labelCalDataSummary";
			this.labelCalDataSummary.Size = new System.Drawing.Size(702, 32);
			this.labelCalDataSummary.TabIndex = 40;
			this.labelCalDataSummary.Text = "label6";
			// 
			// FlashPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(762, 438);
			this.Controls.Add(this.labelCalDataSummary);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.buttonExamineFlash);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.labelPromVersion);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.labelInfoString);
			this.Controls.Add(this.label1);
			this.Name = "FlashPage";
			this.Text = "FlashPage";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		public void OnShow()
		{
			// The handlers are registered before the first refresh, so a transfer that finishes
			// while the page is showing updates it.
			device.UploadedCalibrationDataToFlash.AddMainThread( new FlashLoadEventHandler( Device_Uploaded ) );
			device.DownloadedCalibrationDataFromFlash.AddMainThread( new FlashLoadEventHandler( Device_Downloaded ) );
			UpdateBoardData();
			UpdateSummary();
		}

		public void OnHide()
		{
			device.UploadedCalibrationDataToFlash.Remove( new FlashLoadEventHandler( Device_Uploaded ) );
			device.DownloadedCalibrationDataFromFlash.Remove( new FlashLoadEventHandler( Device_Downloaded ) );
		}



		/// <summary>
		/// Any exception from reading info block 0 becomes null, so a board that cannot be read
		/// shows empty fields instead of an error dialog.
		/// </summary>
		private string GetInfoStr()
		{
			try
			{
				string str = device.ReadInfo( 0 );
				return str;
			}
			catch ( Exception )
			{
				return null;
			}
		}

		/// <summary>
		/// Removes every CR and LF character. For "a\r\nb": "a" is appended and the scan resumes at
		/// 2, an empty piece is appended at '\n' and it resumes at 3, then the tail "b" is
		/// appended, giving "ab".
		/// </summary>
		private string StripLineDelimeters( string str ) 
		{
			if (str.IndexOfAny(lineDelimeters) < 0) 
			{
				return str;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int nextIndex = 0;
			while (true) 
			{
				int nextIndexOfAny = str.IndexOfAny( lineDelimeters, nextIndex );
				if ( nextIndexOfAny < 0 ) 
				{
					sb.Append( str.Substring( nextIndex ) );
					break;
				}
				else 
				{
					sb.Append( str.Substring( nextIndex, nextIndexOfAny - nextIndex ) );
					nextIndex = nextIndexOfAny + 1;
				}
			}
			return sb.ToString();
		}

		private void UpdateBoardData() 
		{
			string str = GetInfoStr();
			if ( str == null ) 
			{
				str = "";
			}
			// The quotes make an empty or whitespace-only info string visible on the label.
			labelInfoString.Text = "\"" + str + "\"";
			editAddress.Text = DeviceUtil.lookupInfoData( str, "adr" );
			editSN.Text = DeviceUtil.lookupInfoData( str, "sn" );
			int[] deviceIds = DeviceUtil.parseDeviceIds( str );
			// Zero or several parsed ids leave the box empty. The write handler then skips the
			// devId key, so the ids already on the device are kept.
			if (deviceIds.Length == 1) 
			{
				editDeviceId.Text = "" + deviceIds[0];
			}
			else 
			{
				editDeviceId.Text = "";
			}
			try
			{
				int promVersion = device.RPCVersion;
				// The version is shown in lowercase hex, so 419 appears as "1a3".
				labelPromVersion.Text = promVersion.ToString("x"); // format in hex (cf. firmware for displaying)
			}
			catch ( Exception e ) 
			{
				DeviceExceptionManager.UpdateFailed( e );
			}
		}

		private void UpdateSummary()
		{
			try
			{
				FlashInfo info = device.GetFlashInfo(false);
				string summary = FlashTransferForm.GetFlashCalibrationDataSummary( device, info );
				labelCalDataSummary.Text = summary;
			}
			catch (Exception e) 
			{
				DeviceExceptionManager.UpdateFailed( e );
			}
		}

		private void NotifyUploadFailed( string message ) 
		{
			MessageBox.Show( this, "Upload failed.\n\"" + message + "\"" );
		}

		private void NotifyDownloadFailed( string message )
		{
			MessageBox.Show( this, "Download failed.\n\"" + message + "\"" );
		}

		/// <summary>
		/// A successful upload re-reads the board info, since the info block may have changed; a
		/// failure shows the device's message.
		/// </summary>
		private void Device_Uploaded( object source, FlashLoadEventArgs e )
		{
			if ( e.Succeeded ) 
			{
				UpdateBoardData();
			}
			else 
			{
				NotifyUploadFailed( e.Message );
			}
		}

		/// <summary>
		/// A successful download needs no refresh here; only a failure is reported.
		/// </summary>
		private void Device_Downloaded( object source, FlashLoadEventArgs e )
		{
			if ( ! e.Succeeded ) 
			{
				NotifyDownloadFailed( e.Message );
			}
		}

		/// <summary>
		/// The info string is read again rather than taken from the label, so keys that have no
		/// edit box are written back unchanged.
		/// </summary>
		private void buttonWriteFlash_Click( object sender, EventArgs e )
		{
			string str;
			try
			{
				str = device.ReadInfo( 0 );
			}
			catch ( Exception ex )
			{
				DeviceExceptionManager.ActionFailed( ex );
				return;
			}
			if ( str == null ) 
			{
				str = "";
			}
			try
			{
				if ( editDeviceId.Text.Length > 0 )
				{
					int newId = Int32.Parse( editDeviceId.Text );
					// A value of zero or less is rejected before anything is written to the
					// device.
					if ( newId <= 0 )
					{
						MessageBox.Show( "Device ID must be greater than zero", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return;
					}
					str = DeviceUtil.setData( str, "devId", "" + newId );
				}
				if ( editSN.Text.Length > 0 )
				{
					int newSn = Int32.Parse( editSN.Text );
					if ( newSn <= 0 )
					{
						MessageBox.Show( "Serial number must be greater than zero", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return;
					}
					str = DeviceUtil.setData( str, "sn", "" + newSn);
				}
				if ( editAddress.Text.Length > 0 )
				{
					int newAddress = Int32.Parse( editAddress.Text );
					// The address has no range check, so any value Int32.Parse accepts is written.
					str = DeviceUtil.setData( str, "adr", "" + newAddress);
				}
				try
				{
					// A failed write is reported, but UpdateBoardData still runs, so the boxes
					// show what the device holds afterwards.
					device.WriteInfo(0,str);
				}
				catch (Exception ex) 
				{
					DeviceExceptionManager.ActionFailed( ex );
				}
				
				UpdateBoardData();
			}
			catch (Exception) 
			{
				return;
			}
		}

		private void buttonExamineFlash_Click(object sender, EventArgs e)
		{
			// Show summary
			try
			{
				FlashInfo info = device.GetFlashInfo( false );
				using (FlashTransferForm form = new FlashTransferForm(device, info, false))
				{
					form.ShowDialog();
				}
				// The summary is read again after the dialog closes, so the label matches the
				// flash at that moment.
				UpdateSummary();
			}
			catch (Exception x)
			{
				DeviceExceptionManager.ActionFailed( x );
			}
		}
	}
}
