/*
 * Serves as the main MDI window. The constructor builds the controls and tracks window state. It
 * registers the bar manager for UI commands, hands the form to LabAssistantBase as main form and
 * builds the outlook bar with its device tab tracker. Close, logoff and session-end messages go to
 * LabAssistantBase exit requests, and suspend queries are refused. Menus added by other code are
 * merged with the original menu on each change and on the first paint. Keys and commands go to
 * UICommandManager and LabAssistantBase, except About, and the status bar follows the global login
 * session.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Runtime.CompilerServices;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.UI;
using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Docking;
using GaltaVan.LabAssistant.Security;

#endregion

namespace GaltaVan.LabAssistant.App
{
  public class MainMDIForm : System.Windows.Forms.Form, GaltaVan.UI.IUICommandListener
    {
        #region Constants
        
        // WM_QUERYENDSESSION needed to detect a user logging off
        const int WM_QUERYENDSESSION = 0x0011;

        // WM_ENDSESSION is sent if the user doesn't prevent logoff
        const int WM_ENDSESSION  = 0x0016;

        // Detect a window close with the message WM_SYSCOMMAND with wParam = SC_CLOSE
        // Needed since Windows.close calls Application.Exit when the main form
        // (in this case, the LabAssistant main MDI form) is closed.
        // Since Application.Exit quits the entire application (regardless whether
        // or not other forms like the CA-30 diagnostic form is still running),
        // it is better to prevent this, and call Application.Exit ourselves whenever
        // the LabAssistant form is closed and there are no forms running.
        const int WM_SYSCOMMAND = 0x0112; // 274
        const int SC_CLOSE      = 0xF060; // 61536

        // For suppressing hibernation
        const int WM_POWERBROADCAST = 0x0218; // 536

        // Constants from the std C++ header power_registry.h that should handle suppressing sleep.
        const int PBT_APMQUERYSUSPEND = 0; // Find out if QuerySuspend succeeds
        const int BROADCAST_QUERY_DENY = 0x424D5144; // tells other apps not to power off the system.
        #endregion

        #region Private attributes

        /// <summary>
        /// The currently active MDI child (or null)
        /// </summary>
        private Form activeMDIChild;

        /// <summary>
        /// The active MDI childs' main menu
        /// </summary>
        private MainMenu activeMDIChildMenu;

                /// <summary>
        /// The orgnial main menu
        /// </summary>
        private MainMenu orgMenu;

        /// <summary>
        /// Whether the original main menu has been captured
        /// </summary>
        private bool orgMenuCaptured;

        #endregion

        #region Controls

        private GaltaVan.UI.OutlookTabControl outlookTabControl;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
    /// <summary>
    /// Also published as UICommandManager.MainBarManager in the constructor; AddBar and RemoveBar
    /// change its bars.
    /// </summary>
    private DevComponents.DotNetBar.DotNetBarManager dotNetBarManager;
    private DevComponents.DotNetBar.DockSite barLeftDockSite;
    private DevComponents.DotNetBar.DockSite barRightDockSite;
    private DevComponents.DotNetBar.DockSite barTopDockSite;
    private DevComponents.DotNetBar.DockSite barBottomDockSite;
        #endregion

                /// <summary>
                /// Filled by InitOutlookBar through its out parameter and disposed together with
                /// the form.
                /// </summary>
                private GaltaVan.LabAssistant.AppBase.DeviceTabTracker deviceTabTracker;
    private System.ComponentModel.IContainer components;

        #region Constructors

         /// <summary>
         /// menus and firstPaint are set before InitializeComponent, so the menu list exists before
         /// any caller can add menus. The calls after InitializeComponent rely on the controls it
         /// creates.
         /// </summary>
         public MainMDIForm()
        {
            menus = new System.Collections.ArrayList();
            firstPaint = true;
            InitializeComponent();

      if (GaltaVan.LabAssistant.Core.LabAssistantSettings.IsVariantTAMAir)
      {
        this.Text = "TAM Air Assistant";
      }

            GemBox.ExcelLite.ExcelLite.SetLicense("YOUR-LICENSE-KEY");

            // we handle window state tracking ourselves
            // (through access to this form)
            DisplayStateTracker.UsingFilledMdiChildren = true;
            DisplayStateTracker.TrackForm(this);

            // Replaces the false that InitializeComponent sets.
            dotNetBarManager.ThemeAware = true;

            UICommandManager.MainBarManager = dotNetBarManager;

            // The form is registered as main form before the outlook bar is built from it.
            LabAssistantBase.SetMainForm(this, true);
            LabAssistantBase.InitOutlookBar(this.outlookTabControl,
                                            out this.deviceTabTracker);

            // Shows the current user once at construction; later changes arrive through the
            // GlobalSessionChanged handler subscribed next.
            UpdateLoginStatus();

            SessionTracker.GlobalSessionChanged += new EventHandler(SessionTracker_GlobalSessionChanged);
        }

        #endregion

        #region Private attributes
                        
        /// <summary>
        /// Menus passed to addToMainMenu, merged in list order after the original menu and the
        /// active child's menu.
        /// </summary>
        private System.Collections.ArrayList menus;
        /// <summary>
        /// True until the first OnPaint, which then runs updateMenus once.
        /// </summary>
        private bool firstPaint;
        
        #endregion

                private System.Windows.Forms.ToolBarButton newButton;
                private System.Windows.Forms.ToolBarButton openButton;
                private System.Windows.Forms.ToolBarButton toolBarButton1;
                private System.Windows.Forms.ToolBarButton cutButton;
                private System.Windows.Forms.ToolBarButton copyButton;
                private System.Windows.Forms.ToolBarButton pasteButton;
        private System.Windows.Forms.StatusBar statusBar1;
        private System.Windows.Forms.StatusBarPanel statusBarPanel1;
        private System.Windows.Forms.StatusBarPanel statusBarPanel2;
        
        #region Private/Protected methods

        /// <summary>
        /// Puts the global user's full name in the first status panel, or empties it when nobody is
        /// logged on.
        /// </summary>
        private void UpdateLoginStatus()
        {
            UserInfo user = SessionTracker.CurrentGlobalUserInfo;

            if (user != null)
            {
                statusBarPanel1.Text = string.Format("{0} is currently logged on.", user.FullName);
            }
            else
            {
                statusBarPanel1.Text = "";
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
        }
        protected override void WndProc(ref Message m)
        {
            // A close from the system menu or title bar is handed to RequestExit once the message
            // is handled (Mono hands the close box on from inside its message fetch, where a main
            // form closed leaves the message loop running); the base handler's close that comes
            // first is refused by the main form until RequestExit sets the exit action.
            if (m.Msg == WM_SYSCOMMAND && m.WParam == (IntPtr)SC_CLOSE)
            {
                // Close
                BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { LabAssistantBase.RequestExit(DomainExitAction.CloseForms); }));
            }
            else if (m.Msg == WM_QUERYENDSESSION)
            {
                // User logging off
                LabAssistantBase.RequestExit(DomainExitAction.CloseForms);
            }
            else if (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero)
            {
                // The session is ending
                LabAssistantBase.ForceExit(DomainExitAction.CloseForms);                
            }
            else if (m.Msg == WM_POWERBROADCAST && m.WParam == (IntPtr)PBT_APMQUERYSUSPEND)
            {
                // Returning the deny value and skipping the base handler keeps the base handler
                // from writing its own result over it.
                m.Result = (IntPtr)BROADCAST_QUERY_DENY;
                return;
            }
            // Every other message still reaches the base handler, including the close and session
            // messages handled above.
            base.WndProc(ref m);
        }
        
        /// <summary>
        /// Builds a fresh MainMenu from the original menu, the active child's menu when set and
        /// every added menu, in that order. With nothing to add it restores the original menu
        /// object. Example: after addToMainMenu(a) and addToMainMenu(b) with no child menu, Menu
        /// becomes original+a+b; removing both brings back the original.
        /// </summary>
        private void updateMenus()
        {
            // The first call, from addToMainMenu or the first paint, fixes which menu counts as
            // original; menus set here later are never recaptured.
            if(!orgMenuCaptured)
            {
                orgMenu = this.Menu;
                orgMenuCaptured = true;
            }
            if(menus.Count > 0 || activeMDIChildMenu != null)
            {
                // merge the menus:
                MainMenu newMenu = new MainMenu();
                if(orgMenu != null)
                    newMenu.MergeMenu(orgMenu);
                if(activeMDIChildMenu != null)
                     newMenu.MergeMenu(activeMDIChildMenu);
                for(int i = 0; i < menus.Count; i++)
                    newMenu.MergeMenu((MainMenu)menus[i]);
                this.Menu = newMenu;
            } 
            else
            {
                this.Menu = orgMenu;
            }
        }
        
        public void addToMainMenu(MainMenu menu)
        {
            menus.Add(menu);
            updateMenus();
        }
        
        public void removeFromMainMenu(MainMenu menu)
        {
            // Remove ignores a menu that is not in the list, and a menu added twice is removed one
            // copy per call.
            menus.Remove(menu);
            updateMenus();
        }

        private void aboutItem_click(object source, EventArgs e)
        {
        }

        protected override void Dispose( bool disposing )
        {
          if ( disposing )
          {
            deviceTabTracker.Dispose();

            if ( components != null ) {
              components.Dispose ();
            }
          }

          base.Dispose( disposing );
        }

        /// <summary>
        /// On a screen larger than 1024x768 in both directions, the window becomes 1024x768 minus
        /// what the working area loses to the taskbar. Example: a 1920x1080 screen with a 1920x1040
        /// working area gives 1024x728. A screen such as 1280x768 fails the height test and gets a
        /// maximized window.
        /// </summary>
        protected override void OnCreateControl ()
        {
            base.OnCreateControl ();

            int width = Screen.PrimaryScreen.Bounds.Width;
            int height = Screen.PrimaryScreen.Bounds.Height;

            if (width > 1024 && height > 768)
            {
                int workingWidth = Screen.PrimaryScreen.WorkingArea.Width;
                int workingHeight = Screen.PrimaryScreen.WorkingArea.Height;

                this.StartPosition = FormStartPosition.WindowsDefaultLocation;
                Size s = new Size(1024 - (width - workingWidth), 768 - (height - workingHeight));
                this.Size = s;
            }
            else
            {
                this.WindowState = FormWindowState.Maximized;
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint (pe);
            // The merge is deferred to the first paint so it runs once the form has its menu in
            // place.
            if(firstPaint)
            {
                firstPaint = false;
                updateMenus();
            }
        }
        
        private void newExperiment()
        {
        }
                
        private void openResultsFile()
        {
        }

        #endregion
        
        #region Event handling

        private void newExperimentItem_click(object source, EventArgs e)
        {
            this.newExperiment();
        }

        private void exitItem_click(object source, EventArgs e)
        {
            Close();
        }

        private void openResultsItem_click(object source, EventArgs _event)
        {
            openResultsFile();
        }

        private void mainToolbar_buttonClick(object source, ToolBarButtonClickEventArgs e)
        {
        }

        private void saveDeviceStateItem_click(object source, EventArgs e)
        {
        }
        
        private void fileMenuItem_popup(object source, EventArgs e)
        {
        }

        private void saveAsItem_click(object source, EventArgs e)
        {
        }

        private void saveItem_click(object source, EventArgs e)
        {
        }
        
        private void experimentManagerItem_click(object source, EventArgs e)
        {
        }
        
        private void analysisItem_popup(object source, EventArgs e)
        {
        }

        #endregion

        #region Overriden methods

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e); 
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
        
        #endregion
                private void TAM2app_dragEnter(object source, System.Windows.Forms.DragEventArgs e)
                {
                }

                private void TAM2app_giveFeedback(object source, System.Windows.Forms.GiveFeedbackEventArgs e)
                {
                }
        
        #region IUICommandListener Members

        private void settingsItem_click(object source, EventArgs e)
        {
        }
        #endregion

                private void newReport_click(object source, System.EventArgs e)
                {
                }

                private void editCopyItem_click(object source, System.EventArgs e)
                {
                }

                /// <summary>
                /// The previously active child, if it implements IMDIListener, is told it lost
                /// activation; the new active child is then stored for the next switch.
                /// </summary>
                protected override void OnMdiChildActivate(EventArgs e)
                {
                    base.OnMdiChildActivate(e);

                    if (this.activeMDIChild is IMDIListener)
                    {
                        ((IMDIListener)(this.activeMDIChild)).onMDIDeactivate();
                    }

                    this.activeMDIChild = this.ActiveMdiChild;
                }

                private void openReportFile()
                {
                }

                private void openReportItem_click(object source, EventArgs e)
                {
                }

                private void menuItem2_click(object source, System.EventArgs e)
                {
                }

                private void newCustomizedWizardItem_click(object source, EventArgs e)
                {
                }

                private void menuItem21_click(object source, System.EventArgs e)
                {
                }

                #region IUICommandListener Members

                private void MainMDIForm_click(object source, EventArgs e)
                {
                }

                #endregion

        /// <summary>
        /// UICommandManager gets first chance at shortcut keys; only keys it does not handle go to
        /// the default processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            if (UICommandManager.ProcessCmdKey(ref msg, key))
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, key);
        }

        /// <summary>
        /// About opens as a modal dialog owned by this form; every other command is passed to
        /// LabAssistantBase, whose result is returned.
        /// </summary>
        public bool processCommand(UICommand cmd,
                                   CommandState cmdState)
        {
            if (cmd == UICommand.ABOUT)
            {
                using(AboutForm dlg = new AboutForm())
                {
                    dlg.ShowDialog(this);
                }

                return true;
            }

            return LabAssistantBase.processCommand( cmd, cmdState );
        }

        public bool updateCommand(UICommand cmd,
                                  CommandUpdater cu)
        {
            // About is always enabled; the state of other commands comes from LabAssistantBase.
            if (cmd == UICommand.ABOUT)
            {
                cu.enable();

                return true;
            }

            return LabAssistantBase.updateCommand( cmd, cu );
        }

                private void MainMDIForm_MDIChildActivate(object source, System.EventArgs e)
                {
                }

        /// <summary>
        /// Creates the controls, docks the outlook bar on the left with thin spacer panels beside
        /// and above it, and wires the bar manager to four empty dock sites. The title set here is
        /// replaced in the constructor for the TAM Air variant.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container ();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainMDIForm));
            this.pasteButton = new System.Windows.Forms.ToolBarButton();
            this.statusBar1 = new System.Windows.Forms.StatusBar();
            this.statusBarPanel1 = new System.Windows.Forms.StatusBarPanel();
            this.statusBarPanel2 = new System.Windows.Forms.StatusBarPanel();
            this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
            this.copyButton = new System.Windows.Forms.ToolBarButton();
            this.newButton = new System.Windows.Forms.ToolBarButton();
            this.cutButton = new System.Windows.Forms.ToolBarButton();
            this.openButton = new System.Windows.Forms.ToolBarButton();
            this.outlookTabControl = new GaltaVan.UI.OutlookTabControl();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.dotNetBarManager = new DevComponents.DotNetBar.DotNetBarManager(this.components);
            this.barBottomDockSite = new DevComponents.DotNetBar.DockSite();
            this.barLeftDockSite = new DevComponents.DotNetBar.DockSite();
            this.barRightDockSite = new DevComponents.DotNetBar.DockSite();
            this.barTopDockSite = new DevComponents.DotNetBar.DockSite();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel2)).BeginInit();
            this.SuspendLayout();
            // 
            // pasteButton
            // 
            this.pasteButton.Enabled = false;
            this.pasteButton.ImageIndex = 4;
            this.pasteButton.Name = "pasteButton";
            // 
            // statusBar1
            // 
            this.statusBar1.Location = new System.Drawing.Point(0, 512);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.statusBarPanel1,
            this.statusBarPanel2});
            this.statusBar1.ShowPanels = true;
            this.statusBar1.Size = new System.Drawing.Size(667, 20);
            this.statusBar1.TabIndex = 1;
            this.statusBar1.Text = "statusBar";
            // 
            // statusBarPanel1
            // 
            this.statusBarPanel1.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.statusBarPanel1.Name = "statusBarPanel1";
            this.statusBarPanel1.Width = 550;
            // 
            // statusBarPanel2
            // 
            this.statusBarPanel2.Name = "statusBarPanel2";
            // 
            // toolBarButton1
            // 
            this.toolBarButton1.Name = "toolBarButton1";
            this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.toolBarButton1.Text = "toolBarButton3";
            // 
            // copyButton
            // 
            this.copyButton.Enabled = false;
            this.copyButton.ImageIndex = 3;
            this.copyButton.Name = "copyButton";
            // 
            // newButton
            // 
            this.newButton.ImageIndex = 0;
            this.newButton.Name = "newButton";
            this.newButton.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.newButton.ToolTipText = "New experiment";
            // 
            // cutButton
            // 
            this.cutButton.Enabled = false;
            this.cutButton.ImageIndex = 2;
            this.cutButton.Name = "cutButton";
            // 
            // openButton
            // 
            this.openButton.ImageIndex = 1;
            this.openButton.Name = "openButton";
            // 
            // outlookTabControl
            // 
            this.outlookTabControl.Dock = System.Windows.Forms.DockStyle.Left;
            this.outlookTabControl.Location = new System.Drawing.Point(0, 4);
            this.outlookTabControl.Name = "outlookTabControl";
            this.outlookTabControl.Size = new System.Drawing.Size(128, 508);
            this.outlookTabControl.TabIndex = 4;
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(667, 4);
            this.panel1.TabIndex = 5;
            // 
            // panel2
            // 
            this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel2.Location = new System.Drawing.Point(128, 4);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(4, 508);
            this.panel2.TabIndex = 7;
            // 
            // dotNetBarManager
            // 
            this.dotNetBarManager.BottomDockSite = this.barBottomDockSite;
            this.dotNetBarManager.DefinitionName = "";
            this.dotNetBarManager.LeftDockSite = this.barLeftDockSite;
            this.dotNetBarManager.LicenseKey = "YOUR-LICENSE-KEY";
            this.dotNetBarManager.ParentForm = this;
            this.dotNetBarManager.RightDockSite = this.barRightDockSite;
            this.dotNetBarManager.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2003;
            this.dotNetBarManager.ThemeAware = false;
            this.dotNetBarManager.TopDockSite = this.barTopDockSite;
            // 
            // barBottomDockSite
            // 
            this.barBottomDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
            this.barBottomDockSite.BackgroundImageAlpha = ((byte)(255));
            this.barBottomDockSite.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.barBottomDockSite.DocumentDockContainer = null;
            this.barBottomDockSite.Location = new System.Drawing.Point(0, 532);
            this.barBottomDockSite.Name = "barBottomDockSite";
            this.barBottomDockSite.NeedsLayout = false;
            this.barBottomDockSite.Size = new System.Drawing.Size(667, 0);
            this.barBottomDockSite.TabIndex = 12;
            this.barBottomDockSite.TabStop = false;
            // 
            // barLeftDockSite
            // 
            this.barLeftDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
            this.barLeftDockSite.BackgroundImageAlpha = ((byte)(255));
            this.barLeftDockSite.Dock = System.Windows.Forms.DockStyle.Left;
            this.barLeftDockSite.DocumentDockContainer = null;
            this.barLeftDockSite.Location = new System.Drawing.Point(0, 0);
            this.barLeftDockSite.Name = "barLeftDockSite";
            this.barLeftDockSite.NeedsLayout = false;
            this.barLeftDockSite.Size = new System.Drawing.Size(0, 532);
            this.barLeftDockSite.TabIndex = 9;
            this.barLeftDockSite.TabStop = false;
            // 
            // barRightDockSite
            // 
            this.barRightDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
            this.barRightDockSite.BackgroundImageAlpha = ((byte)(255));
            this.barRightDockSite.Dock = System.Windows.Forms.DockStyle.Right;
            this.barRightDockSite.DocumentDockContainer = null;
            this.barRightDockSite.Location = new System.Drawing.Point(667, 0);
            this.barRightDockSite.Name = "barRightDockSite";
            this.barRightDockSite.NeedsLayout = false;
            this.barRightDockSite.Size = new System.Drawing.Size(0, 532);
            this.barRightDockSite.TabIndex = 10;
            this.barRightDockSite.TabStop = false;
            // 
            // barTopDockSite
            // 
            this.barTopDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
            this.barTopDockSite.BackgroundImageAlpha = ((byte)(255));
            this.barTopDockSite.Dock = System.Windows.Forms.DockStyle.Top;
            this.barTopDockSite.DocumentDockContainer = null;
            this.barTopDockSite.Location = new System.Drawing.Point(0, 0);
            this.barTopDockSite.Name = "barTopDockSite";
            this.barTopDockSite.NeedsLayout = false;
            this.barTopDockSite.Size = new System.Drawing.Size(667, 0);
            this.barTopDockSite.TabIndex = 11;
            this.barTopDockSite.TabStop = false;
            // 
            // MainMDIForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(667, 532);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.outlookTabControl);
            this.Controls.Add(this.statusBar1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.barLeftDockSite);
            this.Controls.Add(this.barRightDockSite);
            this.Controls.Add(this.barTopDockSite);
            this.Controls.Add(this.barBottomDockSite);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.Name = "MainMDIForm";
            this.Text = "TAM Assistant";
            this.MdiChildActivate += new System.EventHandler(this.MainMDIForm_MDIChildActivate);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.TAM2app_dragEnter);
            this.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.TAM2app_giveFeedback);
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel2)).EndInit();
            this.ResumeLayout(false);

    }

    /// <summary>
    /// Bars added here are laid out by the bar manager through the dock sites set up in
    /// InitializeComponent; RemoveBar takes them out again.
    /// </summary>
    public void AddBar(DevComponents.DotNetBar.Bar bar)
    {
      dotNetBarManager.Bars.Add(bar);
    }

    public void RemoveBar(DevComponents.DotNetBar.Bar bar)
    {
      dotNetBarManager.Bars.Remove(bar);
    }

    /// <summary>
    /// Refreshes the status text whenever SessionTracker reports a change of the global session.
    /// </summary>
    private void SessionTracker_GlobalSessionChanged(object sender, EventArgs e)
    {
      UpdateLoginStatus();
    }

  }
}
