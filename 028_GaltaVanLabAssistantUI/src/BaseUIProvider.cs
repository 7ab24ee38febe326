/*
 * Keeps the application's main form and its document services in static fields filled in by Init,
 * so code with no reference to the form can still show dialogs and document forms. When no
 * document shower is supplied, a private DocumentShower opens forms as MDI children of the main
 * form. It queues them until the form becomes visible and raises DocumentFormShown whenever a
 * child is activated. With filled children, the MDI client is restyled once the form's handle
 * exists, and Layout, Resize and MdiChildWndProc keep children fixed to the area left free by
 * docked controls. Dialogs requested while suspended wait behind an invisible modal form until
 * suspension ends.
 */
namespace GaltaVan.LabAssistant.UI
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	using GaltaVan.UI;
	using GaltaVan.WinInterop;

	/// <summary>
	/// Base implementation of UIProvider methods.
	/// </summary>
	/// <remarks>
	/// This class contains a static Init method which is meant to be
	/// called by the application. The base implementation of the UIProvider
	/// interface methods can the be accessed statically. This allows calls to
	/// these methods from other object that do not have any knowledge or access
	/// to the main form of the application. This is normally a problem in .NET,
	/// since graphic components are marshalled to objects using the GUI thread.
	/// </remarks>
	public class BaseUIProvider
	{
		/// <summary>
		/// Inset in pixels from the top-left corner of the free area at which children are placed;
		/// UpdateMdiChild and MdiChildWndProc both use it, so they compute the same bounds.
		/// </summary>
		const int MdiMargin = 64;

		static Form mainForm;
		static IDocumentFormShower documentShower;
		static IDocumentBrowser documentBrowser;

		// --------------------------------------------------------
		// Mdi Client stuff
		// --------------------------------------------------------

		static MdiClient mdiClient;
		/// <summary>
		/// Set by Init. Only when it is true are the Layout, Resize, HandleCreated and Disposed
		/// handlers attached, and only then does ShowDocumentForm size a form before giving it its
		/// MDI parent.
		/// </summary>
		static bool useFilledChildren;
		static bool isSuspended;

		/// <summary>
		/// Must run before any other member is used, since the static fields stay null until it
		/// does. A null documentShower selects the built-in DocumentShower and hooks
		/// MdiChildActivate and VisibleChanged; a supplied shower gets neither hook.
		/// </summary>
		public static void Init(Form mainForm,IDocumentFormShower documentShower,IDocumentBrowser documentBrowser, bool useFilledChildren) 
		{
			if (mainForm == null)
				throw new ArgumentNullException("Cannot supply a null mainForm","mainForm");
			if (mainForm.IsDisposed)
				throw new ArgumentException("Cannot supply a disposed mainForm","mainForm");

			BaseUIProvider.mainForm = mainForm;
			BaseUIProvider.documentShower = documentShower;
			BaseUIProvider.documentBrowser = documentBrowser;
			BaseUIProvider.useFilledChildren = useFilledChildren;

			if( documentShower == null)
			{
				BaseUIProvider.documentShower = new DocumentShower();
				mainForm.MdiChildActivate += new EventHandler(mainForm_MDIChildActivate);
				mainForm.VisibleChanged += new EventHandler(mainForm_VisibleChanged);
			}
			if (useFilledChildren)
			{
				// The MDI client is looked up and restyled through its window handle, so when the
				// form has no handle yet that work waits for HandleCreated.
				if (mainForm.IsHandleCreated) 
				{
					InitMdiClient();
					UpdateMdiClient();
				}
				else
				{
					mainForm.HandleCreated += new EventHandler(mainForm_HandleCreated);
				}
				mainForm.Layout += new LayoutEventHandler(mainForm_Layout);
				mainForm.Resize += new EventHandler(mainForm_Resize);
				mainForm.Disposed += new EventHandler(mainForm_Disposed);
			}
		}

		/// <summary>
		/// Detaches every handler Init may have attached; removing one that was never added has no
		/// effect. Clearing mainForm makes later ShowDocumentForm calls throw
		/// ObjectDisposedException and makes the MDI update methods do nothing.
		/// </summary>
		static void mainForm_Disposed(object sender, EventArgs e)
		{
			mainForm.MdiChildActivate -= new EventHandler(mainForm_MDIChildActivate);
			mainForm.VisibleChanged -= new EventHandler(mainForm_VisibleChanged);
			mainForm.HandleCreated -= new EventHandler(mainForm_HandleCreated);
			mainForm.Layout -= new LayoutEventHandler(mainForm_Layout);
			mainForm.Resize -= new EventHandler(mainForm_Resize);
			mainForm.Disposed -= new EventHandler(mainForm_Disposed);
			mainForm = null;
		}

        /// <summary>
        /// Turning suspension off disposes every SuspendDialog still open. That ends each one's
        /// modal loop and lets the waiting ShowDialog call go on to show its real form. Setting the
        /// current value again does nothing.
        /// </summary>
        public static bool IsSuspended
        {
            get
            {
                return isSuspended;
            }
            set
            {
                if (isSuspended != value)
                {
                    isSuspended = value;
                    if (!isSuspended)
                    {
                        foreach (SuspendDialog sd in suspendDialogs)
                            sd.Dispose();
                        suspendDialogs.Clear();
                    }
                }
            }
        }

		/// <summary>
		/// Runs again on every HandleCreated, so it starts by clearing the cached client before
		/// searching the form's controls.
		/// </summary>
		static void InitMdiClient() 
		{
			mdiClient = null;
			if (mainForm != null) 
			{
				for (int i = 0;i < mainForm.Controls.Count;i++)
				{
					// Only the last MdiClient found is kept. A form normally has at most one; Mono's form
					// adds its own behind a designer's, which stays empty over the documents: it is hidden.
					if (mainForm.Controls[i] is MdiClient)
					{
						if (mdiClient != null)
							mdiClient.Visible = false;
						mdiClient = (MdiClient)mainForm.Controls[i];
					}
				}
			}
			if (mdiClient != null) 
			{
				// Undocked so docking no longer sizes the client to the form. The extended style
				// is read, its client-edge bit is removed and the style is written back;
				// SWP_FRAMECHANGED makes Windows apply the changed frame.
				mdiClient.Dock = DockStyle.None;
				int styles = (int)User.GetWindowLongPtr(mdiClient.Handle,User.GWL_EXSTYLE);
				styles &= ~User.WS_EX_CLIENTEDGE;
				User.SetWindowLongPtr(mdiClient.Handle,User.GWL_EXSTYLE,new IntPtr(styles));

				// This shouldn't be necessary,
				// but we place the MDI client out of the way,
				// so that it won't clip the document forms 
				User.SetWindowPos(mdiClient.Handle,IntPtr.Zero,-64,-64,10000,10000,User.SWP_NOACTIVATE|User.SWP_NOZORDER|User.SWP_FRAMECHANGED|User.SWP_NOOWNERZORDER);
			}
		}
		
		// Gets the area in which MDI children should be placed
		static Rectangle GetChildArea() 
		{
			// Starts from the whole client area and pulls each side in past the controls docked to
			// it; Fill and None controls are ignored. For an 800x600 client with a left panel
			// ending at x=150, a top menu ending at y=24 and a status bar starting at y=578, the
			// result is left 150, top 24, right 800, bottom 578.
			int minX = 0;
			int minY = 0;
			int maxX = mainForm.ClientSize.Width;
			int maxY = 0;
			int maxYBottom = mainForm.ClientSize.Height;

			foreach (Control ctl in mainForm.Controls)
			{
				switch (ctl.Dock) 
				{
					case DockStyle.Left:
						minX = Math.Max( minX , ctl.Right );
						break;
					case DockStyle.Top:
						maxY = Math.Max( maxY , ctl.Bottom );
						break;
					case DockStyle.Right:
						maxX = Math.Min( maxX , ctl.Left );
						break;
					case DockStyle.Bottom:
						maxYBottom = Math.Min( maxYBottom , ctl.Top );
						break;
				}
			}
			return Rectangle.FromLTRB( minX, maxY, maxX, maxYBottom );
		}

		/// <summary>
		/// When suspended, a zero-size modal SuspendDialog is shown first, and this call blocks
		/// inside it until IsSuspended turns false; only then is the requested form shown. The
		/// SuspendDialog is kept in suspendDialogs so that resuming can dispose it.
		/// </summary>
		public static DialogResult ShowDialog(Form form,IWin32Window owner)
		{
            if (isSuspended)
            {
                SuspendDialog sd = new SuspendDialog();
                suspendDialogs.Add(sd);
                sd.ShowDialog();
            }
			return form.ShowDialog(owner);
		}

		/// <summary>
		/// Same as the owner overload, but without an explicit owner window.
		/// </summary>
		public static DialogResult ShowDialog(Form form)
		{
            if (isSuspended)
            {
                SuspendDialog sd = new SuspendDialog();
                suspendDialogs.Add(sd);
                sd.ShowDialog();
            }
			return form.ShowDialog();
		}

		/// <summary>
		/// Document forms passed to ShowDocumentForm while the main form was hidden;
		/// mainForm_VisibleChanged replays and clears them.
		/// </summary>
		static ArrayList formsToShow = new ArrayList();

		static ArrayList suspendDialogs = new ArrayList();

        /// <summary>
        /// Borderless form kept out of the taskbar and at zero size, so its modal loop blocks the
        /// caller without showing anything; OnResize puts the size back to zero whenever something
        /// resizes it.
        /// </summary>
        class SuspendDialog : Form
        {
            internal SuspendDialog()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                MinimumSize = new Size(0, 0);
                Size = new Size(0, 0);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize (e);
                Size = new Size(0, 0);
            }
        }

		// Updates the bounds of the active MDI child
		static void UpdateMdiChild(Form mdiChild) 
		{
			// Gives the child a fixed frame without minimize or maximize buttons and sets its
			// bounds from GetChildArea. The border thickness is Border3DSize plus BorderSize: with
			// 2 and 1 that is 3, so a free area at x=150 with width 650 puts the child at
			// x=150+64-3=211 with width 650+6=656, one border added on each side.
			if (mainForm != null && mdiClient != null && mdiChild != null)
			{
				mdiChild.FormBorderStyle = FormBorderStyle.FixedSingle;
				mdiChild.MaximizeBox = false;
				mdiChild.MinimizeBox = false;

				Size borderSize = SystemInformation.Border3DSize;
				Size nonClientSize = SystemInformation.BorderSize;

				borderSize.Width += nonClientSize.Width;
				borderSize.Height += nonClientSize.Height;

				Rectangle rect = GetChildArea();
				rect.X += MdiMargin - borderSize.Width;
				rect.Y += MdiMargin - borderSize.Height;
				rect.Width += borderSize.Width*2;
				rect.Height += borderSize.Height*2;
				mdiChild.StartPosition = FormStartPosition.Manual;
				mdiChild.Bounds = rect;
			}
		}
		
		// Updates the bounds of all MDI children
		static void UpdateMdiChildren() 
		{
			if (mainForm != null)
			{
				foreach (Form form in mainForm.MdiChildren)
				{
					if (form.Visible)
						UpdateMdiChild(form);
				}
			}
		}

		// Updates the MDI client
		static void UpdateMdiClient() 
		{
			if (mdiClient != null) 
				UpdateMdiChildren();
		}
		
		/// <summary>
		/// Layout and Resize refit only the active child; other children keep their bounds until
		/// they are shown again or until HandleCreated refits all visible children.
		/// </summary>
		static void mainForm_Layout(object source, LayoutEventArgs e) 
		{
			if (mainForm.IsHandleCreated)
				UpdateMdiChild(mainForm.ActiveMdiChild);
		}

		static void mainForm_Resize(object source, EventArgs e) 
		{
			if (mainForm.IsHandleCreated)
				UpdateMdiChild(mainForm.ActiveMdiChild);
		}

		static void mainForm_HandleCreated(object source, EventArgs e) 
		{
			InitMdiClient();
			UpdateMdiClient();
		}

		public static Form MainForm 
		{
			get
			{
				return mainForm;
			}
		}

		public static IDocumentFormShower DocumentFormShower
		{
			get
			{
				return documentShower;
			}
		}

		public static IDocumentBrowser DocumentBrowser
		{
			get
			{
				return documentBrowser;
			}
		}

		// Enforces the size and placement of borderless MDI children
		internal static bool MdiChildWndProc(Form form,ref Message m) 
		{
			// Both messages are handled only when an MDI client is set, since mdiClient is
			// dereferenced below.
			if ((m.Msg == User.WM_MOVING || m.Msg == User.WM_SIZING) && mdiClient!=null) 
			{
				// lParam of WM_MOVING and WM_SIZING points to the proposed window rectangle in
				// screen coordinates. It is overwritten with the same bounds UpdateMdiChild uses,
				// converted to the screen through the MDI client, so dragging or sizing cannot
				// change them. A Result of 1 together with the true return marks the message as
				// handled.
				RECT r = (RECT)Marshal.PtrToStructure(m.LParam,typeof(RECT));
				Size borderSize = SystemInformation.Border3DSize;
				Size nonClientSize = SystemInformation.BorderSize;

				borderSize.Width += nonClientSize.Width;
				borderSize.Height += nonClientSize.Height;
				
				Rectangle rect = GetChildArea();
				Point maxLoc = new Point(rect.X + MdiMargin - borderSize.Width, rect.Y + MdiMargin - borderSize.Height);
				
				maxLoc = mdiClient.PointToScreen(maxLoc);

				r.left = maxLoc.X;
				r.top = maxLoc.Y;
				r.right = r.left + rect.Width + 2 * borderSize.Width;
				r.bottom = r.top + rect.Height + 2 * borderSize.Height;

				Marshal.StructureToPtr(r,m.LParam,false);
				m.Result = new IntPtr(1);
				return true;
			}
			return false;
		}

		// --------------------------------------------------------
		// Document shower code
		// --------------------------------------------------------

		private static void mainForm_MDIChildActivate(object source, EventArgs e) 
		{
			// Only the built-in shower raises the event; with a custom shower from Init this
			// handler is never attached.
			if (documentShower is DocumentShower)
				((DocumentShower)documentShower).OnDocumentFormShown(new DocumentFormShownEventArgs(mainForm.ActiveMdiChild));
		}
	
        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private BaseUIProvider() 
        {
		}

		private class DocumentShower : IDocumentFormShower 
		{
		
			public event DocumentFormShownEventHandler DocumentFormShown;

			/// <summary>
			/// Throws once mainForm_Disposed has cleared the main form. While the main form is
			/// hidden, the form is only queued, and mainForm_VisibleChanged later calls this method
			/// again for it.
			/// </summary>
			public void ShowDocumentForm(Form documentForm)
			{
                if (BaseUIProvider.mainForm == null)
                    throw new ObjectDisposedException("Cannot show a document after the mainform has been disposed.");
                
				if (BaseUIProvider.useFilledChildren) 
				{
					BaseUIProvider.UpdateMdiChild(documentForm);
				}
				if (BaseUIProvider.mainForm.Visible) 
				{
					documentForm.MdiParent = BaseUIProvider.mainForm;
					BaseUIProvider.UpdateMdiChild(documentForm);
					documentForm.Show();
					documentForm.BringToFront();
				}
				else
				{
					formsToShow.Add(documentForm);
				}
			}

			internal void OnDocumentFormShown( DocumentFormShownEventArgs e )
			{
				if ( DocumentFormShown != null ) DocumentFormShown( this, e );
			}

			/// <summary>
			/// Returns an empty array rather than null once the main form is gone.
			/// </summary>
			public Form[] GetShownDocumentForms()
			{
				if (BaseUIProvider.mainForm != null)
					return BaseUIProvider.mainForm.MdiChildren;
				else
					return new Form[0];
			}
		}

		/// <summary>
		/// Replays the queued forms through documentShower, which is the built-in DocumentShower
		/// here, since this handler is only attached when that shower is used. Hiding the form does
		/// nothing.
		/// </summary>
		private static void mainForm_VisibleChanged(object sender, EventArgs e)
		{
			if (mainForm.Visible)
			{
				foreach (Form form in formsToShow)
					documentShower.ShowDocumentForm(form);
				formsToShow.Clear();
			}
		}
    }
}
