/*
 * Hosts a CommandInterface built around an RPC client or commander, and wires it to two
 * text-output logs and a command edit box inside a borderless child form that fills its container.
 * Showing and hiding arrive through IDisplayStateListener: OnShow starts the current interface and
 * OnHide stops it. isStarted records that state, so a client or commander swapped in later is
 * started at once only while the form is shown. Static helpers wrap a new form in a TabPage and
 * can add that page to a TabControl.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for CommandInterfaceForm.
	/// </summary>
	public class CommandInterfaceForm : Form, IDisplayStateListener
	{
		/// <summary>
		/// The single live interface. It is replaced by setClient and SetCommander, started and
		/// stopped by the display callbacks, and disposed in Dispose.
		/// </summary>
		CommandInterface commandInterface = null;
		private GaltaVan.UI.TextOutControl snoopLog;
		/// <summary>
		/// True from OnShow until OnHide, so a replacement interface knows whether it must start
		/// immediately.
		/// </summary>
		private bool isStarted = false;
		private System.ComponentModel.Container components = null;
		private GaltaVan.UI.TextOutControl commandLog;
		private System.Windows.Forms.Panel panel1;
		private GaltaVan.UI.CommandEdit commandEdit;
		private System.Windows.Forms.Splitter splitter1;

		public CommandInterfaceForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// With TopLevel false the form can sit in another control's Controls collection, which
			// the tab-page helpers rely on.
			TopLevel = false;
			this.Dock = DockStyle.Fill;
		}

		public CommandInterfaceForm(RPCClient rpcClient) : this()
		{
			this.setClient(rpcClient);
		}

		public CommandInterfaceForm(RPCCommander rpcCommander) : this()
		{
			this.SetCommander(rpcCommander);
		}

		public void setClient(RPCClient rpcClient)
		{
			if(isStarted && commandInterface != null)
			{
				commandInterface.stop();
			}

			// The previous interface is disposed before it is replaced, so only the last one is
			// left to be disposed in Dispose.
			if(commandInterface != null)
			{
				commandInterface.Dispose();
			}
			// Each replacement receives the same two logs and edit box, so the visible controls
			// stay the same across client changes.
			commandInterface = new CommandInterface(rpcClient, commandLog, snoopLog, commandEdit);

			// While hidden, the new interface is left stopped until the next OnShow.
			if(isStarted)
			{
				commandInterface.start();
			}
		}

		public void SetCommander(RPCCommander rpcCommander)
		{
			if (isStarted && commandInterface != null)
			{
				commandInterface.stop();
			}
			if (commandInterface != null)
				commandInterface.Dispose();
			commandInterface = new CommandInterface(rpcCommander, commandLog, snoopLog, commandEdit);
			if (isStarted)
				commandInterface.start();
		}


		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow()
		{
			if (this.commandInterface != null)
				this.commandInterface.start();
			// The flag is set even when no interface exists yet, so a later setClient or
			// SetCommander starts its interface straight away.
			this.isStarted = true;
		}

		void IDisplayStateListener.OnHide()
		{
			if (this.commandInterface != null)
				this.commandInterface.stop();
			// Cleared even without an interface, so a later replacement stays stopped.
			this.isStarted = false;
		}

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (commandInterface != null)
					commandInterface.Dispose(); // Unsubscribe from events!
				
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Form Designer code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.commandLog = new GaltaVan.UI.TextOutControl();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.panel1 = new System.Windows.Forms.Panel();
			this.commandEdit = new GaltaVan.UI.CommandEdit();
			this.snoopLog = new GaltaVan.UI.TextOutControl();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// commandLog
			// 
			this.commandLog.BackColor = System.Drawing.SystemColors.Window;
			this.commandLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.commandLog.Location = new System.Drawing.Point(0, 0);
			this.commandLog.Name = "commandLog";
			this.commandLog.Size = new System.Drawing.Size(202, 403);
			this.commandLog.TabIndex = 0;
			this.commandLog.Text = "textOutControl1";
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(202, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(3, 423);
			this.splitter1.TabIndex = 2;
			this.splitter1.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.commandLog);
			this.panel1.Controls.Add(this.commandEdit);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(202, 423);
			this.panel1.TabIndex = 1;
			this.panel1.Text = "panel1";
			// 
			// commandEdit
			// 
			this.commandEdit.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.commandEdit.Location = new System.Drawing.Point(0, 403);
			this.commandEdit.Name = "commandEdit";
			this.commandEdit.Size = new System.Drawing.Size(202, 20);
			this.commandEdit.TabIndex = 1;
			// 
			// snoopLog
			// 
			this.snoopLog.BackColor = System.Drawing.SystemColors.Window;
			this.snoopLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.snoopLog.Location = new System.Drawing.Point(205, 0);
			this.snoopLog.Name = "snoopLog";
			this.snoopLog.Size = new System.Drawing.Size(393, 423);
			this.snoopLog.TabIndex = 0;
			this.snoopLog.Text = "textOutControl1";
			// 
			// CommandInterfaceForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(598, 423);
			this.Controls.Add(this.snoopLog);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "CommandInterfaceForm";
			this.ShowInTaskbar = false;
			this.Text = "CommandInterfaceForm";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		public static bool doesUserHaveAccess()
		{
			// The >= comparison grants access to LabAssistantService and every level ordered above
			// it.
			return LabAssistantSettings.UserLevel >= UserLevel.LabAssistantService;
		}

		public static TabPage createTabPage(RPCClient rpcClient, string pageName)
		{
			TabPage newPage = new TabPage(pageName);
			CommandInterfaceForm temp= new CommandInterfaceForm(rpcClient);

			newPage.Controls.Add(temp);

			return newPage;
		}

		public static TabPage createTabPage(RPCClient rpcClient)
		{
			return createTabPage(rpcClient,LabAssistantResources.GetDefaultString("commandInterface"));
		}

		public static IDisplayStateListener addTabPage(TabControl tabControl, RPCClient rpcClient, string pageName)
		{
			TabPage newPage = createTabPage(rpcClient, pageName);

			tabControl.Controls.Add(newPage);

			// The new form is the page's only control, so index 0 is that form.
			CommandInterfaceForm temp = (CommandInterfaceForm)newPage.Controls[0];
			// A non-top-level form stays hidden until it is made visible explicitly.
			temp.Visible = true;

			// The form is returned as a listener, and its interface does not run until the caller
			// invokes OnShow.
			return temp;
		}

		public static IDisplayStateListener addTabPage(TabControl tabControl, RPCClient rpcClient)
		{
			return addTabPage(tabControl,rpcClient,LabAssistantResources.GetDefaultString("commandInterface"));
		}

		public static TabPage CreateTabPage(RPCCommander rpcCommander, string pageName)
		{
			TabPage newPage = new TabPage(pageName);
			CommandInterfaceForm temp = new CommandInterfaceForm(rpcCommander);
			newPage.Controls.Add(temp);
			return newPage;
		}

		public static TabPage AddTabPage(TabControl tabControl, RPCCommander rpcCommander, string pageName)
		{
			TabPage newPage = CommandInterfaceForm.CreateTabPage(rpcCommander, pageName);
			tabControl.Controls.Add(newPage);
			CommandInterfaceForm temp = (CommandInterfaceForm)newPage.Controls[0];
			temp.Visible = true;
			// Unlike addTabPage, this returns the page, so a caller that needs show and hide must
			// get the form from the page's Controls.
			return newPage;
		}
	}
}
