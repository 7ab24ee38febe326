// Stands in for the user32 calls that the parts make through GaltaVan.WinInterop: each does its
// work through Windows Forms on the control or form that the window handle belongs to (hooks
// through message filters, the clipboard through Clipboard, keyboard layouts through
// InputLanguage). A thread's message queue has no handle here: PostThreadMessage posts nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace GaltaVan.WinInterop {
	public enum ShowWindowCommand {
		SW_HIDE = 0,
		SW_SHOWNOACTIVATE = 4,
		SW_RESTORE = 9,
		SW_FORCEMINIMIZE = 11,
	}

	[Flags]
	public enum ScrollWindowEx_Flags {
		SW_INVALIDATE = 0x0002,
	}

	public static class User {
		public const int SW_HIDE = (int) ShowWindowCommand.SW_HIDE;
		public const int SW_SHOWNOACTIVATE = (int) ShowWindowCommand.SW_SHOWNOACTIVATE;
		public const uint SWP_NOSIZE = 0x0001;
		public const uint SWP_NOMOVE = 0x0002;
		public const uint SWP_NOZORDER = 0x0004;
		public const uint SWP_NOACTIVATE = 0x0010;
		public const uint SWP_FRAMECHANGED = 0x0020;
		public const uint SWP_NOOWNERZORDER = 0x0200;
		public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
		public const int GWL_EXSTYLE = -20;
		public const int WS_EX_CLIENTEDGE = 0x0200;
		public const int WM_SIZING = 0x0214;
		public const int WM_MOVING = 0x0216;

		private const int WH_KEYBOARD = 2, WH_MOUSE = 7;
		private static readonly Dictionary<IntPtr, HookFilter> hooks = new Dictionary<IntPtr, HookFilter>();
		private static readonly Dictionary<IntPtr, IntPtr> exStyles = new Dictionary<IntPtr, IntPtr>();
		private static long nextHook = 1;

		/// <summary>Calls a hook procedure with each mouse or keyboard message that the thread's
		/// message loop takes, before it is dispatched.</summary>
		private class HookFilter : IMessageFilter {
			internal int idHook;
			internal Delegate proc;

			public bool PreFilterMessage(ref Message m) {
				bool mouse = m.Msg >= 0x0200 && m.Msg <= 0x020E, keyboard = m.Msg >= 0x0100 && m.Msg <= 0x0109;
				if (idHook == WH_MOUSE ? mouse : idHook == WH_KEYBOARD && keyboard)
					proc.DynamicInvoke(0, m.WParam, m.LParam);
				return false;
			}
		}

		public static bool ShowWindow(IntPtr hwnd, int command) {
			Control control = Control.FromHandle(hwnd);
			if (control == null)
				return false;
			bool wasVisible = control.Visible;
			Form form = control as Form;
			switch ((ShowWindowCommand) command) {
				case ShowWindowCommand.SW_HIDE:
					control.Visible = false;
					break;
				case ShowWindowCommand.SW_FORCEMINIMIZE:
					if (form != null)
						form.WindowState = FormWindowState.Minimized;
					break;
				case ShowWindowCommand.SW_RESTORE:
					if (form != null)
						form.WindowState = FormWindowState.Normal;
					control.Visible = true;
					break;
				default:
					control.Visible = true;
					break;
			}
			return wasVisible;
		}

		public static bool ShowWindow(IntPtr hwnd, ShowWindowCommand command) {
			return ShowWindow(hwnd, (int) command);
		}

		public static bool IsWindowVisible(IntPtr hwnd) {
			Control control = Control.FromHandle(hwnd);
			return control != null && control.Visible;
		}

		public static bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, uint flags) {
			Control control = Control.FromHandle(hwnd);
			if (control == null)
				return false;
			if ((flags & SWP_NOZORDER) == 0 && hwndInsertAfter == HWND_TOPMOST && control is Form)
				((Form) control).TopMost = true;
			if ((flags & SWP_NOMOVE) == 0)
				control.Location = new Point(x, y);
			if ((flags & SWP_NOSIZE) == 0)
				control.Size = new Size(cx, cy);
			// The window keeps its place among its siblings' windows: Mono's need not stack as the
			// controls' order says (the MDI client moved under the whole form covered its side bar).
			if ((flags & SWP_NOZORDER) != 0 && control.Parent != null) {
				Control[] siblings = new Control[control.Parent.Controls.Count];
				control.Parent.Controls.CopyTo(siblings, 0);
				for (int i = siblings.Length - 1; i >= 0; i--)
					siblings[i].BringToFront();
			}
			return true;
		}

		public static bool GetWindowRect(IntPtr hwnd, out V_RECT rect) {
			rect = new V_RECT();
			Control control = Control.FromHandle(hwnd);
			if (control == null)
				return false;
			Rectangle bounds = control.Parent == null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);
			rect.left = bounds.Left;
			rect.top = bounds.Top;
			rect.right = bounds.Right;
			rect.bottom = bounds.Bottom;
			return true;
		}

		/// <summary>The extended styles are kept here as set; Windows Forms makes its windows'
		/// frames itself.</summary>
		public static IntPtr GetWindowLongPtr(IntPtr hwnd, int index) {
			IntPtr value;
			lock (exStyles)
				return index == GWL_EXSTYLE && exStyles.TryGetValue(hwnd, out value) ? value : IntPtr.Zero;
		}

		public static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newValue) {
			IntPtr old = GetWindowLongPtr(hwnd, index);
			if (index == GWL_EXSTYLE)
				lock (exStyles)
					exStyles[hwnd] = newValue;
			return old;
		}

		/// <summary>Calls the procedure with the handle of each open form, until it returns
		/// false.</summary>
		internal static bool EnumThreadWindows(uint threadId, EnumThreadWndProc proc, IntPtr lParam) {
			foreach (Form form in new List<Form>(GetOpenForms()))
				if (!proc(form.Handle, lParam))
					return false;
			return true;
		}

		private static IEnumerable<Form> GetOpenForms() {
			foreach (Form form in Application.OpenForms)
				yield return form;
		}

		internal static IntPtr SetWindowsHookEx(int idHook, MouseProc proc, IntPtr module, uint threadId) {
			HookFilter filter = new HookFilter { idHook = idHook, proc = proc };
			IntPtr handle;
			lock (hooks) {
				handle = new IntPtr(nextHook++);
				hooks[handle] = filter;
			}
			Application.AddMessageFilter(filter);
			return handle;
		}

		public static bool UnhookWindowsHookEx(IntPtr hook) {
			HookFilter filter;
			lock (hooks) {
				if (!hooks.TryGetValue(hook, out filter))
					return false;
				hooks.Remove(hook);
			}
			Application.RemoveMessageFilter(filter);
			return true;
		}

		/// <summary>The filters are not chained: each one sees every message itself.</summary>
		public static IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam) {
			return IntPtr.Zero;
		}

		public static bool PostThreadMessage(int threadId, int msg, IntPtr wParam, IntPtr lParam) {
			return false;
		}

		/// <summary>Invalidates the scrolled area, so the window repaints it from its moved
		/// contents.</summary>
		public static int ScrollWindowEx(IntPtr hwnd, int dx, int dy, RECT scroll, RECT clip, IntPtr updateRegion,
			RECT update, ScrollWindowEx_Flags flags) {
			Control control = Control.FromHandle(hwnd);
			if (control == null)
				return 0;
			if ((flags & ScrollWindowEx_Flags.SW_INVALIDATE) != 0) {
				if (scroll == null)
					control.Invalidate();
				else
					control.Invalidate(Rectangle.FromLTRB(scroll.left, scroll.top, scroll.right, scroll.bottom));
			}
			return 2; // SIMPLEREGION
		}

		public static bool GetKeyboardLayoutName(StringBuilder name) {
			name.Length = 0;
			name.Append(InputLanguage.CurrentInputLanguage.Culture.KeyboardLayoutId.ToString("X8"));
			return true;
		}

		public static IntPtr LoadKeyboardLayout(string name, uint flags) {
			int id = int.Parse(name, NumberStyles.HexNumber);
			foreach (InputLanguage language in InputLanguage.InstalledInputLanguages)
				if (language.Culture.KeyboardLayoutId == id) {
					InputLanguage.CurrentInputLanguage = language;
					return language.Handle;
				}
			return IntPtr.Zero;
		}

		public static bool OpenClipboard(IntPtr hwndOwner) {
			return true;
		}

		public static bool EmptyClipboard() {
			Clipboard.Clear();
			return true;
		}

		/// <summary>Puts the data on the clipboard in its format. An enhanced metafile's handle stays a
		/// handle: under libgdiplus it is the Metafile it came from, which its maker has disposed by
		/// then (a Metafile made from it failed), and which holds no drawing.</summary>
		public static IntPtr SetClipboardData(int format, IntPtr data) {
			Clipboard.SetData(DataFormats.GetFormat(format).Name, data);
			return data;
		}

		public static bool CloseClipboard() {
			return true;
		}
	}
}
