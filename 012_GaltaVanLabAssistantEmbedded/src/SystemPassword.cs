using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// The embedded system's password, which guards its system settings: kept machine-wide as a
	/// SHA-256 hash (value "SystemPassword" of the LabAssistant key). Until one is set the password
	/// is empty.
	/// </summary>
	internal static class SystemPassword {
		private const string ValueName = "SystemPassword";

		private static string Hash(string password) {
			using (SHA256 sha = SHA256.Create()) {
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
			}
		}

		internal static bool Check(string password) {
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LabAssistantSettings.BaseKeyName)) {
				string stored = key != null ? key.GetValue(ValueName) as string : null;
				return (stored ?? Hash("")) == Hash(password);
			}
		}

		internal static void Set(string password) {
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LabAssistantSettings.BaseKeyName)) {
				key.SetValue(ValueName, Hash(password));
			}
		}

		/// <summary>Adds a label and a password box at the given row of a dialog.</summary>
		internal static TextBox AddPasswordRow(Form form, string text, int top) {
			Label label = new Label();
			label.Text = text;
			label.SetBounds(8, top + 3, 120, 16);
			TextBox box = new TextBox();
			box.SetBounds(132, top, 160, 20);
			box.UseSystemPasswordChar = true;
			form.Controls.Add(label);
			form.Controls.Add(box);
			return box;
		}

		/// <summary>Makes a fixed dialog with OK and Cancel buttons at the given height.</summary>
		internal static Button InitDialog(Form form, string title, int height) {
			form.Text = title;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			form.ShowInTaskbar = false;
			form.StartPosition = FormStartPosition.CenterParent;
			form.ClientSize = new Size(300, height);
			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.SetBounds(136, height - 32, 75, 24);
			Button cancelButton = new Button();
			cancelButton.Text = "Cancel";
			cancelButton.SetBounds(217, height - 32, 75, 24);
			cancelButton.DialogResult = DialogResult.Cancel;
			form.Controls.Add(okButton);
			form.Controls.Add(cancelButton);
			form.AcceptButton = okButton;
			form.CancelButton = cancelButton;
			return okButton;
		}
	}

	/// <summary>Asks for the system password (with an optional message); OK only when it is right.</summary>
	public class CheckSystemPasswordForm : Form {
		private readonly Label messageLabel = new Label();
		private readonly TextBox passwordBox;

		public CheckSystemPasswordForm() {
			Button okButton = SystemPassword.InitDialog(this, "System password", 112);
			messageLabel.SetBounds(8, 8, 284, 40);
			Controls.Add(messageLabel);
			passwordBox = SystemPassword.AddPasswordRow(this, "System password:", 52);
			okButton.Click += delegate {
				if (SystemPassword.Check(passwordBox.Text)) {
					DialogResult = DialogResult.OK;
				} else {
					MessageBox.Show(this, "The system password is wrong.", Text);
					passwordBox.SelectAll();
				}
			};
		}

		public string Message {
			get { return messageLabel.Text; }
			set { messageLabel.Text = value; }
		}
	}

	/// <summary>Changes the system password: the current one, and the new one typed twice.</summary>
	public class SystemPasswordForm : Form {
		public SystemPasswordForm() {
			Button okButton = SystemPassword.InitDialog(this, "Change system password", 124);
			TextBox oldBox = SystemPassword.AddPasswordRow(this, "Current password:", 8);
			TextBox newBox = SystemPassword.AddPasswordRow(this, "New password:", 36);
			TextBox confirmBox = SystemPassword.AddPasswordRow(this, "Confirm password:", 64);
			okButton.Click += delegate {
				if (!SystemPassword.Check(oldBox.Text)) {
					MessageBox.Show(this, "The current system password is wrong.", Text);
				} else if (newBox.Text != confirmBox.Text) {
					MessageBox.Show(this, "The new password and its confirmation differ.", Text);
				} else {
					SystemPassword.Set(newBox.Text);
					DialogResult = DialogResult.OK;
				}
			};
		}
	}

	/// <summary>Asks the user for a new password (the old one has expired), typed twice.</summary>
	public class NewPasswordForm : Form {
		private readonly TextBox newBox;

		public NewPasswordForm() {
			Button okButton = SystemPassword.InitDialog(this, "Password expired", 96);
			newBox = SystemPassword.AddPasswordRow(this, "New password:", 8);
			TextBox confirmBox = SystemPassword.AddPasswordRow(this, "Confirm password:", 36);
			okButton.Click += delegate {
				if (newBox.Text != confirmBox.Text) {
					MessageBox.Show(this, "The new password and its confirmation differ.", Text);
				} else {
					DialogResult = DialogResult.OK;
				}
			};
		}

		public string Password {
			get { return newBox.Text; }
		}
	}
}
