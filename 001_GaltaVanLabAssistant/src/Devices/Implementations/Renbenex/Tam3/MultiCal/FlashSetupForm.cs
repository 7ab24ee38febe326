/*
 * A dialog that shows and edits the key:value info and type strings held in flash for each board
 * of a multi-calorimeter device and for each AD channel on that board, and starts uploads and
 * downloads of calibration data for the chosen channel. The two combo boxes set currentIndexRPC
 * and currentIndexAD. updateBoardData and updateADData read the strings for that selection and
 * split them into edit boxes through DeviceUtil. The write buttons re-read the strings, patch them
 * from the boxes, write them back and refresh. Upload and download finish through device events
 * that the constructor subscribes to and Dispose removes. The upload click blocks on a semaphore
 * until its completion event arrives.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Permissions;

using GaltaVan;
using GaltaVan.Util;
using System.Text;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class FlashSetupForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label labelInfoString;
		private System.Windows.Forms.TextBox editAddress;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox editSN;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ComboBox comboIndexRPC;
		private System.Windows.Forms.ComboBox comboIndexAD;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.TextBox editADCalSN;
		private System.Windows.Forms.TextBox editADSN;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.TextBox editDeviceId2;
		private System.Windows.Forms.TextBox editDeviceId;
		private System.Windows.Forms.Button buttonWriteADFlash;
		private System.Windows.Forms.Label labelADInfoString;
		private System.Windows.Forms.Button buttonWriteFlash;
		private System.Windows.Forms.TextBox editMultiIndex;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Device whose boards and calorimeters are read and written; also the source of the flash
		/// load events.
		/// </summary>
		private MultiCalorimeterDevice device;
		/// <summary>
		/// Board index taken from comboIndexRPC by updateBoardData; -1 when nothing is selected,
		/// which every reader treats as "no board".
		/// </summary>
		int currentIndexRPC;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label labelPromVersion;
		private System.Windows.Forms.Button buttonUpload;
        private System.Windows.Forms.Button buttonDownload;
		/// <summary>
		/// AD index taken from comboIndexAD by updateADData; combined with currentIndexRPC through
		/// device.GetIndexCalorimeter.
		/// </summary>
		int currentIndexAD;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label labelFlashCalibrationData;
        private System.Windows.Forms.Label labelADTypeString;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label labelDeviceId;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox editGain;
        private System.Windows.Forms.Label labelTypeString;
        private System.Windows.Forms.Label label16;

		public FlashSetupForm(MultiCalorimeterDevice device)
		{
			this.device = device;

			// Required for Windows Form Designer support
			InitializeComponent();

			// If reading the board count fails with an access or communication error, the board
			// combo stays empty and the form still opens; any other exception escapes the
			// constructor.
			try
			{
                int numRPCs = this.device.NumRPCs;
                
                for (int ix = 0; ix < numRPCs; ix++)
                    comboIndexRPC.Items.Add((ix + 1).ToString());
			}
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                if (!(ExceptionManager.IsCommunicationException(ex)))
                    throw;
            }

            // The AD list always offers 12 entries whatever the board holds; a pair that does not
            // map to a calorimeter gives a negative index and reads as empty.
            const int maxCalsPerRPC = 12;

            for (int ix = 0; ix < maxCalsPerRPC; ix++)
				comboIndexAD.Items.Add((ix + 1).ToString());

			// Guarded because the list may be empty; setting SelectedIndex raises
			// SelectedIndexChanged, which runs the same refresh methods as a user selection.
			if (comboIndexRPC.Items.Count > 0)
				comboIndexRPC.SelectedIndex = 0;
			comboIndexAD.SelectedIndex = 0;

            // The semaphore handler is registered with Add rather than AddMainThread, so
            // signalling it does not wait for the UI thread, which sits in await inside
            // buttonUpload_Click during an upload.
            device.UploadedCalibrationDataToFlash.Add(
				new FlashLoadEventHandler(this.Device_Uploaded_NotMain));
            device.UploadedCalibrationDataToFlash.AddMainThread(
                new FlashLoadEventHandler(this.Device_Uploaded));

			device.DownloadedCalibrationDataFromFlash.AddMainThread(
				new FlashLoadEventHandler(this.Device_Downloaded));

			// Quotes make an empty or space-padded id visible.
			labelDeviceId.Text = "\"" + device.IdDevice + "\"";
			// Board data must be read first because updateADData uses the currentIndexRPC it sets;
			// with no boards it becomes -1 and the AD refresh returns at once.
			updateBoardData();
			updateADData();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// A failure while detaching from the device is reported, and base.Dispose still runs
			// afterwards.
			try
			{
				if (disposing )
				{
					device.UploadedCalibrationDataToFlash.Remove(
						new FlashLoadEventHandler(this.Device_Uploaded_NotMain));
					device.UploadedCalibrationDataToFlash.Remove(
						new FlashLoadEventHandler(this.Device_Uploaded));
					device.DownloadedCalibrationDataFromFlash.Remove(
						new FlashLoadEventHandler(this.Device_Downloaded));
					
					if (components != null) 
					{
						components.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.DisposeFailed(ex);
			}
			
			base.Dispose( disposing );
		}

        /// <summary>
        /// Returns -1 without asking the device when either selection is unset; otherwise it
        /// returns the device's mapping, which callers also treat as invalid when negative.
        /// </summary>
        private int getIndexCalorimeter()
        {
            if (currentIndexRPC < 0 || currentIndexAD < 0)
                return -1;

            int IndexCalorimeter = device.GetIndexCalorimeter(currentIndexRPC, currentIndexAD);

            return IndexCalorimeter;
        }

		/// <summary>
		/// Any read failure becomes null; display code shows it as empty text, while
		/// buttonWriteFlash_Click stops without writing.
		/// </summary>
		private string getInfoStr(int indexRPC)
		{
			try
			{
				string infoStr = device.ReadUnitInfo(indexRPC);

				return infoStr;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private string getTypeStr(int indexRPC)
		{
			try
			{
				string deviceType = device.ReadUnitType(indexRPC);

				return deviceType;
			}
			catch (Exception)
			{
				return null;
			}
		}

        private void updateBoardData()
		{
            try
            {
                currentIndexRPC = comboIndexRPC.SelectedIndex;
                // With no board selected, the previous field values stay on screen.
                if (currentIndexRPC < 0)
                    return;

                string infoStr = getInfoStr(currentIndexRPC);
                if (infoStr == null) infoStr = "";
                string typeStr = getTypeStr(currentIndexRPC);
                if (typeStr == null) typeStr = "";

                labelInfoString.Text = "\"" + infoStr + "\"";
                labelTypeString.Text = "\"" + typeStr + "\"";

                editAddress.Text = DeviceUtil.lookupInfoData(infoStr, "adr");
                editSN.Text = DeviceUtil.lookupInfoData(infoStr, "sn");
                editMultiIndex.Text = DeviceUtil.lookupInfoData(infoStr, "multiIndex");
                // Up to two ids are shown. With one id the second box is cleared, and with null or
                // none both are cleared, so stale values from the previous board never remain.
                int[] deviceIds = DeviceUtil.parseDeviceIds(infoStr);

                int deviceIdsCount = 0;
                if (deviceIds != null && deviceIds.Length > 0)
                {
                    editDeviceId.Text = deviceIds[0].ToString();
                    deviceIdsCount = 1;

                    if (deviceIds.Length > 1)
                    {
                        editDeviceId2.Text = deviceIds[1].ToString();
                        deviceIdsCount++;
                    }
                }

                if (deviceIdsCount < 2)
                {
                    editDeviceId2.Text = "";
                    if (deviceIdsCount < 1)
                        editDeviceId.Text = "";
                }

                // The code version is shown in hex, so 255 appears as "ff"; an invalid result
                // blanks the label.
                GaltaVan.Util.IntEx versionEx = device.GetUnitCodeVersion(currentIndexRPC);
                if (versionEx.Valid)
                    labelPromVersion.Text = versionEx.Value.ToString("x");
                else
                    labelPromVersion.Text = "";
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }
		}

		/// <summary>
		/// Returns null both when the board/AD pair maps to no calorimeter and when the read
		/// throws.
		/// </summary>
		private string getADInfoStr(int indexRPC, int indexAD)
		{
			try
			{
				int indexCalorimeter = device.GetIndexCalorimeter(indexRPC, indexAD);
				if (indexCalorimeter < 0)
					return null;

				string infoStr = device.ReadCalorimeterInfo(indexCalorimeter);

				return infoStr;
			}
            catch (Exception)
			{
                return null;
            }
        }

		private string getADTypeStr(int indexRPC, int indexAD)
		{
			try
			{
				int indexCalorimeter = device.GetIndexCalorimeter(indexRPC, indexAD);
				if (indexCalorimeter < 0)
					return null;

				string deviceType = device.ReadCalorimeterADType(indexCalorimeter);

				return deviceType;
			}
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both CR and LF are removed one character at a time, so "\r\n" costs two loop passes.
        /// </summary>
        static readonly char[] lineDelimeters = "\r\n".ToCharArray();

		/// <summary>
		/// Returns the input unchanged when it has no delimiter. Otherwise it copies the pieces
		/// between delimiters: for "ab\r\ncd", "ab" is copied and ix moves to 3, an empty piece is
		/// copied and ix moves to 4, then "cd" ends the loop, giving "abcd".
		/// </summary>
		private string stripLineDelimeters(string str)
		{
            if (str.IndexOfAny(lineDelimeters) < 0)
                return str;

            StringBuilder sb = new StringBuilder();

            int ix = 0;
            while (true)
            {
                int ixLineDelimeter = str.IndexOfAny(lineDelimeters, ix);

                if (ixLineDelimeter < 0)
                {
                    sb.Append(str.Substring(ix));
                    break;
                }
                else
                {
                    sb.Append(str.Substring(ix, ixLineDelimeter - ix));
                    ix = ixLineDelimeter + 1;
                }
            }

            return sb.ToString();
		}

		/// <summary>
		/// Reads at most 120 characters from offset 0 for one-line display. A result of 119 or more
		/// characters is treated as possibly cut and gets "..." appended; the length test is made
		/// before delimiters are stripped. Any failure or an unmapped pair yields "".
		/// </summary>
		private string getAdditionalDataSniplet(int indexRPC, int indexAD)
		{
			try
			{
				int indexCalorimeter = device.GetIndexCalorimeter(indexRPC, indexAD);
				if (indexCalorimeter < 0)
					return "";

				const int maxLength = 120;
				string dataStr = device.ReadCalorimeterAdditionalData(indexCalorimeter,
																0, maxLength);
				if (dataStr == null)
					return "";

				if (dataStr.Length > (maxLength - 1))
				{
					string s = stripLineDelimeters(dataStr) + "...";
					return s;
				}
				else
				{
					string s = stripLineDelimeters(dataStr);
					return s;
				}
			}
            catch (Exception)
            {
                return "";
            }
        }

		private void updateADData()
		{
			currentIndexAD = comboIndexAD.SelectedIndex;
			// currentIndexRPC is not re-read here, so a board change must run updateBoardData
			// before this.
			if (currentIndexRPC < 0 || currentIndexAD < 0)
				return;

			string infoStr = getADInfoStr(currentIndexRPC, currentIndexAD);
			if (infoStr == null) infoStr = "";
			string typeStr = getADTypeStr(currentIndexRPC, currentIndexAD);
			if (typeStr == null) typeStr = "";
			labelADInfoString.Text = "\"" + infoStr + "\"";
			labelADTypeString.Text = "\"" + typeStr + "\"";

			editADSN.Text = DeviceUtil.lookupInfoData(infoStr, "sn");
			editADCalSN.Text = DeviceUtil.lookupInfoData(infoStr, "snCal");

			editGain.Text = DeviceUtil.lookupInfoData(typeStr, "gain");

			// Additional data
			string s = getAdditionalDataSniplet(currentIndexRPC, currentIndexAD);
			labelFlashCalibrationData.Text = "\"" + s + "\"";

			// Download is possible only when a snippet was read; an empty or failed read disables
			// it.
			buttonDownload.Enabled = (s.Length > 0);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labelTypeString = new System.Windows.Forms.Label();
			this.label16 = new System.Windows.Forms.Label();
			this.labelPromVersion = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.editDeviceId2 = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.editDeviceId = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.comboIndexAD = new System.Windows.Forms.ComboBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label13 = new System.Windows.Forms.Label();
			this.editGain = new System.Windows.Forms.TextBox();
			this.labelADTypeString = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.labelFlashCalibrationData = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.buttonDownload = new System.Windows.Forms.Button();
			this.buttonUpload = new System.Windows.Forms.Button();
			this.buttonWriteADFlash = new System.Windows.Forms.Button();
			this.editADCalSN = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.editADSN = new System.Windows.Forms.TextBox();
			this.labelADInfoString = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.buttonWriteFlash = new System.Windows.Forms.Button();
			this.editMultiIndex = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.editSN = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.editAddress = new System.Windows.Forms.TextBox();
			this.labelInfoString = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.comboIndexRPC = new System.Windows.Forms.ComboBox();
			this.label12 = new System.Windows.Forms.Label();
			this.labelDeviceId = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.labelTypeString);
			this.groupBox1.Controls.Add(this.label16);
			this.groupBox1.Controls.Add(this.labelPromVersion);
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.editDeviceId2);
			this.groupBox1.Controls.Add(this.label10);
			this.groupBox1.Controls.Add(this.editDeviceId);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.comboIndexAD);
			this.groupBox1.Controls.Add(this.groupBox2);
			this.groupBox1.Controls.Add(this.buttonWriteFlash);
			this.groupBox1.Controls.Add(this.editMultiIndex);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.editSN);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.editAddress);
			this.groupBox1.Controls.Add(this.labelInfoString);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(10, 31);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(684, 361);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Module:";
			// 
			// labelTypeString
			// 
			this.labelTypeString.Location = new System.Drawing.Point(105, 64);
			this.labelTypeString.Name = "labelTypeString";
			this.labelTypeString.Size = new System.Drawing.Size(561, 19);
			this.labelTypeString.TabIndex = 19;
			this.labelTypeString.Text = "\"rev:1111_3\"";
			// 
			// label16
			// 
			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(14, 65);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(85, 13);
			this.label16.TabIndex = 18;
			this.label16.Text = "Board type data:";
			// 
			// labelPromVersion
			// 
			this.labelPromVersion.Location = new System.Drawing.Point(98, 26);
			this.labelPromVersion.Name = "labelPromVersion";
			this.labelPromVersion.Size = new System.Drawing.Size(100, 12);
			this.labelPromVersion.TabIndex = 17;
			this.labelPromVersion.Text = "label11";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(14, 26);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(82, 12);
			this.label8.TabIndex = 16;
			this.label8.Text = "PROM version:";
			// 
			// editDeviceId2
			// 
			this.editDeviceId2.Location = new System.Drawing.Point(282, 112);
			this.editDeviceId2.Name = "editDeviceId2";
			this.editDeviceId2.Size = new System.Drawing.Size(54, 20);
			this.editDeviceId2.TabIndex = 15;
			this.editDeviceId2.Text = "textBox1";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(146, 114);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(138, 14);
			this.label10.TabIndex = 14;
			this.label10.Text = "Optional second device id:";
			// 
			// editDeviceId
			// 
			this.editDeviceId.Location = new System.Drawing.Point(76, 112);
			this.editDeviceId.Name = "editDeviceId";
			this.editDeviceId.Size = new System.Drawing.Size(54, 20);
			this.editDeviceId.TabIndex = 13;
			this.editDeviceId.Text = "textBox1";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 114);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 14);
			this.label2.TabIndex = 12;
			this.label2.Text = "Device id:";
			// 
			// comboIndexAD
			// 
			this.comboIndexAD.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboIndexAD.Location = new System.Drawing.Point(36, 140);
			this.comboIndexAD.MaxDropDownItems = 13;
			this.comboIndexAD.Name = "comboIndexAD";
			this.comboIndexAD.Size = new System.Drawing.Size(62, 21);
			this.comboIndexAD.TabIndex = 11;
			this.comboIndexAD.SelectedIndexChanged += new System.EventHandler(this.comboIndexAD_SelectedIndexChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label13);
			this.groupBox2.Controls.Add(this.editGain);
			this.groupBox2.Controls.Add(this.labelADTypeString);
			this.groupBox2.Controls.Add(this.label14);
			this.groupBox2.Controls.Add(this.labelFlashCalibrationData);
			this.groupBox2.Controls.Add(this.label11);
			this.groupBox2.Controls.Add(this.buttonDownload);
			this.groupBox2.Controls.Add(this.buttonUpload);
			this.groupBox2.Controls.Add(this.buttonWriteADFlash);
			this.groupBox2.Controls.Add(this.editADCalSN);
			this.groupBox2.Controls.Add(this.label6);
			this.groupBox2.Controls.Add(this.label7);
			this.groupBox2.Controls.Add(this.editADSN);
			this.groupBox2.Controls.Add(this.labelADInfoString);
			this.groupBox2.Controls.Add(this.label9);
			this.groupBox2.Location = new System.Drawing.Point(6, 144);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(668, 207);
			this.groupBox2.TabIndex = 10;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "AD:";
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(18, 98);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(32, 13);
			this.label13.TabIndex = 26;
			this.label13.Text = "Gain:";
			// 
			// editGain
			// 
			this.editGain.Location = new System.Drawing.Point(77, 94);
			this.editGain.Name = "editGain";
			this.editGain.Size = new System.Drawing.Size(54, 20);
			this.editGain.TabIndex = 25;
			this.editGain.Text = "textBox1";
			// 
			// labelADTypeString
			// 
			this.labelADTypeString.Location = new System.Drawing.Point(62, 45);
			this.labelADTypeString.Name = "labelADTypeString";
			this.labelADTypeString.Size = new System.Drawing.Size(582, 15);
			this.labelADTypeString.TabIndex = 24;
			this.labelADTypeString.Text = "\"rev:1111_2\"";
			// 
			// label14
			// 
			this.label14.AutoSize = true;
			this.label14.Location = new System.Drawing.Point(14, 45);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(34, 13);
			this.label14.TabIndex = 23;
			this.label14.Text = "Type:";
			// 
			// labelFlashCalibrationData
			// 
			this.labelFlashCalibrationData.Location = new System.Drawing.Point(148, 124);
			this.labelFlashCalibrationData.Name = "labelFlashCalibrationData";
			this.labelFlashCalibrationData.Size = new System.Drawing.Size(304, 72);
			this.labelFlashCalibrationData.TabIndex = 22;
			this.labelFlashCalibrationData.Text = "label12";
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(18, 124);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(124, 13);
			this.label11.TabIndex = 21;
			this.label11.Text = "Streamed flash contents:";
			// 
			// buttonDownload
			// 
			this.buttonDownload.Location = new System.Drawing.Point(462, 147);
			this.buttonDownload.Name = "buttonDownload";
			this.buttonDownload.Size = new System.Drawing.Size(198, 23);
			this.buttonDownload.TabIndex = 20;
			this.buttonDownload.Text = "Download calibration data from flash";
			this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
			// 
			// buttonUpload
			// 
			this.buttonUpload.Location = new System.Drawing.Point(462, 119);
			this.buttonUpload.Name = "buttonUpload";
			this.buttonUpload.Size = new System.Drawing.Size(198, 23);
			this.buttonUpload.TabIndex = 19;
			this.buttonUpload.Text = "Upload calibration data to flash";
			this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
			// 
			// buttonWriteADFlash
			// 
			this.buttonWriteADFlash.Location = new System.Drawing.Point(331, 77);
			this.buttonWriteADFlash.Name = "buttonWriteADFlash";
			this.buttonWriteADFlash.Size = new System.Drawing.Size(82, 23);
			this.buttonWriteADFlash.TabIndex = 18;
			this.buttonWriteADFlash.Text = "Write to flash";
			this.buttonWriteADFlash.Click += new System.EventHandler(this.buttonWriteADFlash_Click);
			// 
			// editADCalSN
			// 
			this.editADCalSN.Location = new System.Drawing.Point(248, 68);
			this.editADCalSN.Name = "editADCalSN";
			this.editADCalSN.Size = new System.Drawing.Size(54, 20);
			this.editADCalSN.TabIndex = 15;
			this.editADCalSN.Text = "textBox1";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(138, 70);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(116, 16);
			this.label6.TabIndex = 14;
			this.label6.Text = "Calorimeter serial no.:";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(18, 72);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(54, 13);
			this.label7.TabIndex = 13;
			this.label7.Text = "Serial no.:";
			// 
			// editADSN
			// 
			this.editADSN.Location = new System.Drawing.Point(77, 68);
			this.editADSN.Name = "editADSN";
			this.editADSN.Size = new System.Drawing.Size(54, 20);
			this.editADSN.TabIndex = 12;
			this.editADSN.Text = "textBox1";
			// 
			// labelADInfoString
			// 
			this.labelADInfoString.Location = new System.Drawing.Point(62, 26);
			this.labelADInfoString.Name = "labelADInfoString";
			this.labelADInfoString.Size = new System.Drawing.Size(582, 16);
			this.labelADInfoString.TabIndex = 11;
			this.labelADInfoString.Text = "\"sn:114,snCal:441,iOffset:3e-6,uOffset:2e-6\"";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(14, 26);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(46, 12);
			this.label9.TabIndex = 10;
			this.label9.Text = "AD info:";
			// 
			// buttonWriteFlash
			// 
			this.buttonWriteFlash.Location = new System.Drawing.Point(410, 108);
			this.buttonWriteFlash.Name = "buttonWriteFlash";
			this.buttonWriteFlash.Size = new System.Drawing.Size(82, 23);
			this.buttonWriteFlash.TabIndex = 9;
			this.buttonWriteFlash.Text = "Write to flash";
			this.buttonWriteFlash.Click += new System.EventHandler(this.buttonWriteFlash_Click);
			// 
			// editMultiIndex
			// 
			this.editMultiIndex.Location = new System.Drawing.Point(324, 84);
			this.editMultiIndex.Name = "editMultiIndex";
			this.editMultiIndex.Size = new System.Drawing.Size(54, 20);
			this.editMultiIndex.TabIndex = 8;
			this.editMultiIndex.Text = "textBox1";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(266, 86);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(60, 16);
			this.label5.TabIndex = 7;
			this.label5.Text = "MultiIndex:";
			// 
			// editSN
			// 
			this.editSN.Location = new System.Drawing.Point(194, 84);
			this.editSN.Name = "editSN";
			this.editSN.Size = new System.Drawing.Size(54, 20);
			this.editSN.TabIndex = 6;
			this.editSN.Text = "textBox1";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(138, 86);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(56, 16);
			this.label4.TabIndex = 5;
			this.label4.Text = "Serial no.:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(18, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(50, 12);
			this.label3.TabIndex = 4;
			this.label3.Text = "Address:";
			// 
			// editAddress
			// 
			this.editAddress.Location = new System.Drawing.Point(70, 84);
			this.editAddress.Name = "editAddress";
			this.editAddress.Size = new System.Drawing.Size(54, 20);
			this.editAddress.TabIndex = 3;
			this.editAddress.Text = "textBox1";
			// 
			// labelInfoString
			// 
			this.labelInfoString.Location = new System.Drawing.Point(105, 46);
			this.labelInfoString.Name = "labelInfoString";
			this.labelInfoString.Size = new System.Drawing.Size(558, 16);
			this.labelInfoString.TabIndex = 2;
			this.labelInfoString.Text = "\"adr:114,sn:114,devId:4003,devId:4004,multiIndex:0\"";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(14, 46);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(58, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Board info:";
			// 
			// comboIndexRPC
			// 
			this.comboIndexRPC.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboIndexRPC.Location = new System.Drawing.Point(62, 27);
			this.comboIndexRPC.Name = "comboIndexRPC";
			this.comboIndexRPC.Size = new System.Drawing.Size(62, 21);
			this.comboIndexRPC.TabIndex = 3;
			this.comboIndexRPC.SelectedIndexChanged += new System.EventHandler(this.comboIndexRPC_SelectedIndexChanged);
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(7, 9);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(55, 13);
			this.label12.TabIndex = 4;
			this.label12.Text = "Device id:";
			// 
			// labelDeviceId
			// 
			this.labelDeviceId.AutoSize = true;
			this.labelDeviceId.Location = new System.Drawing.Point(68, 9);
			this.labelDeviceId.Name = "labelDeviceId";
			this.labelDeviceId.Size = new System.Drawing.Size(38, 13);
			this.labelDeviceId.TabIndex = 5;
			this.labelDeviceId.Text = "6020A";
			// 
			// FlashSetupForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(698, 398);
			this.Controls.Add(this.labelDeviceId);
			this.Controls.Add(this.label12);
			this.Controls.Add(this.comboIndexRPC);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FlashSetupForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Flash Setup";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Starts from the strings currently on the device, not the labels, so keys other than
		/// snCal, sn and gain are kept. An empty box removes its key, and a filled one must parse
		/// as a number.
		/// </summary>
		private void buttonWriteADFlash_Click(object sender, System.EventArgs e)
		{
			if (currentIndexRPC < 0 || currentIndexAD < 0)
				return;

			string infoStr = getADInfoStr(currentIndexRPC, currentIndexAD);
			string typeStr = getADTypeStr(currentIndexRPC, currentIndexAD);
			// If either string cannot be read, nothing is written and no message is shown.
			if (infoStr == null || typeStr == null)
				return;
			try
			{
				if (editADCalSN.Text.Length > 0)
				{
					int SN = int.Parse(editADCalSN.Text);

					infoStr = DeviceUtil.setData(infoStr, "snCal", SN.ToString());
				}
				else
				{
					infoStr = DeviceUtil.removeData(infoStr, "snCal");
				}

				if (editADSN.Text.Length > 0)
				{
					int SN = int.Parse(editADSN.Text);

					infoStr = DeviceUtil.setData(infoStr, "sn", SN.ToString());
				}
				else
				{
					infoStr = DeviceUtil.removeData(infoStr, "sn");
				}

				if (editGain.Text.Length > 0)
				{
					// The parse only checks the format; the text exactly as typed is stored, so
					// "1.50" stays "1.50".
					double gain = double.Parse(editGain.Text);

					typeStr = DeviceUtil.setData(typeStr, "gain", editGain.Text);
				}
				else
				{
					typeStr = DeviceUtil.removeData(typeStr, "gain");
				}

				int indexCalorimeter = device.GetIndexCalorimeter(currentIndexRPC, 
													currentIndexAD);

				// Both writes come after all parsing, so a badly formatted box writes nothing.
				device.WriteCalorimeterInfo(indexCalorimeter, infoStr);
				device.WriteCalorimeterADType(indexCalorimeter, typeStr);

				// Re-reads from the device so the boxes show what was stored.
				updateADData();
			}
			catch (Exception ex)
			{
				// A number too large for int raises OverflowException, not FormatException, and is
				// handled by ActionFailed rather than the format message.
				if (ex is System.FormatException)
				{
					MessageBox.Show(this, "Numbers not properly formatted");
				}
				else
				{
					DeviceExceptionManager.ActionFailed(ex);
				}
			}
		}

		/// <summary>
		/// Unlike the AD write, an empty device id, serial or address box leaves the existing key
		/// as it is; only multiIndex is removed when its box is empty.
		/// </summary>
		private void buttonWriteFlash_Click(object sender, System.EventArgs e)
		{
			if (currentIndexRPC < 0)
				return;

			string infoStr = getInfoStr(currentIndexRPC);
			if (infoStr == null)
				return;

			try
			{
				if (editDeviceId.Text.Length > 0)
				{
					int deviceId = int.Parse(editDeviceId.Text);

					string deviceId2Str = editDeviceId2.Text;

					if (deviceId2Str.Length > 0)
					{
						int deviceId2 = int.Parse(deviceId2Str);

                        // A second id of zero or less stops the handler before anything is
                        // written.
                        if (deviceId2 <= 0)
                        {
                            MessageBox.Show("Device ID must be greater than zero", "Validation Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }

						// Two ids are stored as one devId value that embeds ",devId:", so ids 4003
						// and 4004 become the text devId:4003,devId:4004 in the info string.
						infoStr = DeviceUtil.setData(infoStr, "devId", deviceId + ",devId:"
							            + deviceId2);
					}
					else
					{
						infoStr = DeviceUtil.setData(infoStr, "devId", deviceId.ToString());
					}
				}
				
				if (editMultiIndex.Text.Length > 0)
				{
					int multiIndex = int.Parse(editMultiIndex.Text);

					infoStr = DeviceUtil.setData(infoStr, "multiIndex", multiIndex.ToString());
				}
				else
				{
					infoStr = DeviceUtil.removeData(infoStr, "multiIndex");
				}

                if (editSN.Text.Length > 0)
                {
                    int SN = int.Parse(editSN.Text);

                    // Like the second id, a serial of zero or less aborts before any write.
                    if (SN <= 0)
                    {
                        MessageBox.Show("Serial number must be greater than zero", "Validation Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }

                    infoStr = DeviceUtil.setData(infoStr, "sn", SN.ToString());
                }

				if (editAddress.Text.Length > 0)
				{
					int address = int.Parse(editAddress.Text);

					infoStr = DeviceUtil.setData(infoStr, "adr", address.ToString());
				}

				device.WriteUnitInfo(currentIndexRPC, infoStr);
				updateBoardData();
			}
			catch (Exception ex)
			{
				if (ex is System.FormatException)
				{
					MessageBox.Show(this, "Numbers not properly formatted");
				}
				else
				{
					DeviceExceptionManager.ActionFailed(ex);
				}
			}
		}

		/// <summary>
		/// The order matters: updateBoardData sets currentIndexRPC, which updateADData then uses.
		/// </summary>
		private void comboIndexRPC_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			updateBoardData();
			updateADData();
		}

		private void comboIndexAD_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			updateADData();
		}

        /// <summary>
        /// Cleared before each upload and set by Device_Uploaded_NotMain when the device reports
        /// that an upload finished.
        /// </summary>
        GaltaVan.Util.EventSemaphore m_eventUploaded = new GaltaVan.Util.EventSemaphore(false);

        /// <summary>
        /// Asks for confirmation, then starts the upload and blocks until the completion event or
        /// the await limit of 10000. The wait result is not checked; success or failure is reported
        /// through Device_Uploaded.
        /// </summary>
        private void buttonUpload_Click(object sender, System.EventArgs e)
        {
            try
            {
                int indexCalorimeter = getIndexCalorimeter();
                if (indexCalorimeter < 0)
                    return;

                if (MessageBox.Show(this, "Are you sure that you want to overwrite the current contents of the flash memory?",
                    "TAM Assistant", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    using (GaltaVan.UI.LengthyOperation.Begin(this))
                    {
                        // Clearing before the upload starts keeps a signal left from an earlier
                        // upload from ending this wait at once.
                        m_eventUploaded.clear();
                        device.UploadCalibrationDataToFlash(indexCalorimeter);
                        m_eventUploaded.await(10000);
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Starts a download without waiting or confirming; only a failure is reported, through
        /// Device_Downloaded.
        /// </summary>
        private void buttonDownload_Click(object sender, System.EventArgs e)
        {
            try
            {
                int indexCalorimeter = getIndexCalorimeter();
                if (indexCalorimeter < 0)
                    return;

                device.DownloadCalibrationDataFromFlash(indexCalorimeter);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

		private void NotifyUploadFailed(string message)
		{
			MessageBox.Show(this, "Upload failed.\n\"" + message + "\"");
		}

		private void NotifyDownloadFailed(string message)
		{
			MessageBox.Show(this, "Download failed.\n\"" + message + "\"");
		}

        private void Device_Uploaded_NotMain(object source, FlashLoadEventArgs e)
        {
            // Not filtered by calorimeter, so a completed upload for any calorimeter releases the
            // wait.
            m_eventUploaded.SetLasting();
        }

        private void Device_Uploaded(object source, FlashLoadEventArgs e)
        {
            try
            {
                // Events for a calorimeter other than the current selection are ignored; on
                // success the AD data is re-read so the new flash snippet shows.
                if (e.IndexCalorimeter != getIndexCalorimeter())
                    return;

                if (e.Succeeded)
                    updateADData();
                else
                    NotifyUploadFailed(e.Message);
            }
            catch (Exception ex)
            {
                // Access and communication errors are dropped silently; anything else goes to the
                // general unexpected-exception handler.
                if (ex is UnauthorizedAccessException || ExceptionManager.IsCommunicationException(ex))
                    return;
                else
                    ExceptionManager.UnexpectedException(ex, true);
            }
        }

		private void Device_Downloaded(object source, FlashLoadEventArgs e)
		{
            try
            {
                // Only failures for the selected calorimeter produce a message; a successful
                // download changes nothing on the form.
                if (e.IndexCalorimeter != getIndexCalorimeter())
                    return;

                if (!e.Succeeded)
                    NotifyDownloadFailed(e.Message);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException || ExceptionManager.IsCommunicationException(ex))
                    return;
                else
                    ExceptionManager.UnexpectedException(ex, true);
            }
		}
	}
}
