/*
 * Shows a wait cursor while any operation begun through Begin is still running and, after a short
 * delay, a topmost wait message on its own UI thread. All operations share static state. The first
 * one registered sets the cursor, installs a filter that swallows keyboard and mouse input, and
 * starts the message thread. Removing the last one sets interrupted, wakes that thread and
 * restores the cursor. The message thread shows the text of the earliest operation still listed
 * and polls a timer so it can close itself once operations have ended or the form is suspended.
 * Each Begin must be paired with End or a dispose.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.WinInterop;

namespace GaltaVan.UI {
	public class LengthyOperation : IDisposable {
		public static readonly TimeSpan DefaultDelayBeforeMessage = TimeSpan.FromMilliseconds(100);
		/// <summary>
		/// Operations in the order they began; index 0 supplies the displayed message and position.
		/// It is changed only under syncRoot.
		/// </summary>
		static ArrayList runningOperations = new ArrayList();
		static object syncRoot = new Object();
		static Cursor initialCursor;
		static MessageFormThread thread;
		static bool interrupted = false;
		static MessageFilter messageFilter;			
		static int suspendCount;

		IWin32Window topLevelWindow;
		string message;
		MethodInvoker cancelMethod;
		Rectangle parentRect;


		/// <summary>
		/// A null topLevelWindow centres the message on the primary screen's working area;
		/// otherwise the window's screen rectangle is captured once here, so later moves of that
		/// window are not followed.
		/// </summary>
		private LengthyOperation(IWin32Window topLevelWindow, string message, MethodInvoker cancelMethod) {
			this.topLevelWindow = topLevelWindow;
			this.message = message;
			this.cancelMethod = cancelMethod;

			if (topLevelWindow!=null) {
				V_RECT rect;
				User.GetWindowRect(topLevelWindow.Handle, out rect);
				parentRect =  Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
			}
			else {
				parentRect = Screen.PrimaryScreen.WorkingArea;
			}

			AddLengthyOperation(this);
		}
		
		static void StartOperation(LengthyOperation operation) {											
			initialCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			messageFilter = new MessageFilter();
			interrupted = false;
			Application.AddMessageFilter(messageFilter);

			SafeApplication.Idle += new EventHandler(Application_Idle);

			thread = new MessageFormThread();
		}
	
		static void AddLengthyOperation(LengthyOperation operation) {
			lock(syncRoot) {
				runningOperations.Add(operation);
				// Only the step from zero to one operation sets the cursor, filter and thread;
				// nested operations reuse them.
				if (runningOperations.Count==1) {
					StartOperation(operation);
				}					
			}		
		}

		static void RemoveLengthyOperation(LengthyOperation operation) {
			lock(syncRoot) {
				runningOperations.Remove(operation);
				if (runningOperations.Count==0) {
					// interrupted is set under the same lock that ThreadRun holds while it checks
					// the flag and waits, so the thread either skips its wait or is woken by
					// Interrupt and cannot sleep through the end.
					interrupted = true;
					if (thread!=null) {
						thread.Interrupt();
						thread = null;
					}	
					Cursor.Current = initialCursor;
				}					
			}
		}

		public static void SuspendMessageForm()  {
			// A nonzero count stops the message form from being created and makes the timer close
			// an open one; each call must be balanced by ResumeMessageForm.
			suspendCount++;
		}

		public static void ResumeMessageForm() {
			suspendCount--;
		}

		public static LengthyOperation Begin(IWin32Window topLevelWindow, string message, 
																MethodInvoker cancelMethod) {
			return new LengthyOperation(topLevelWindow, message, cancelMethod);
		}

		public static LengthyOperation Begin(IWin32Window topLevelWindow, string message) {
			return new LengthyOperation(topLevelWindow, message, null);
		}

		public static LengthyOperation Begin(IWin32Window topLevelWindow) {
			return new LengthyOperation(topLevelWindow, null, null);
		}

		public void End() { 
			RemoveLengthyOperation(this); 
		}

		#region IDisposable Members

		void IDisposable.Dispose() {
			End();
		}

		#endregion

		/// <summary>
		/// Runs on the next idle of the UI thread and then detaches itself; the filter is taken off
		/// only if interrupted is already set by then.
		/// </summary>
		private static void Application_Idle(object sender, EventArgs e) {
			if (interrupted && messageFilter!=null) {
				Application.RemoveMessageFilter(messageFilter);
			}
			messageFilter = null;
			SafeApplication.Idle -= new EventHandler(Application_Idle);
		}

		private class MessageFormThread {
			Thread thread;
			System.Windows.Forms.Timer timer;

			LengthyOperationForm messageForm;

			internal MessageFormThread() {
				thread = (new GaltaVan.Util.ThreadEx(new ThreadStart(ThreadRun))).Thread;
				thread.Name = "LengthyOperator";
				thread.Start();
			}

			#region Message form thread 

			private void UpdateMessageForm() {
				if (messageForm!=null) {
					if (runningOperations.Count>0) {
						LengthyOperation currentOperation = (LengthyOperation)runningOperations[0];
					
						string message = currentOperation.message;
						if (message==null) {
							message = "Please wait...";
						}

						messageForm.Message = message;					
					}
				}
			}
	
			private void ShowMessageForm() {
				UpdateMessageForm();
	
				// Calculate position;
				Rectangle rect;

				if (runningOperations.Count>0) {
					LengthyOperation currentOperation = (LengthyOperation)runningOperations[0];			
					rect = currentOperation.parentRect;
				}
				else {
					rect = Screen.PrimaryScreen.WorkingArea;
				}
	
				// Centres the form on the stored rectangle; e.g. Left 100, Width 800 and a form
				// 300 wide give x = 100 + 250 = 350.
				messageForm.Location = new System.Drawing.Point(rect.Left + (rect.Width - messageForm.Width) / 2, 
									rect.Top + (rect.Height - messageForm.Height) / 2);

				// Show me as topmost, but don't steal activation;
				User.SetWindowPos(messageForm.Handle, User.HWND_TOPMOST,
								0, 0, 0, 0, User.SWP_NOMOVE | User.SWP_NOSIZE | User.SWP_NOACTIVATE);				
				// Together with the preceding SetWindowPos, this shows the form topmost without
				// taking activation from the busy window; Update paints it at once, before this
				// thread's message loop starts.
				User.ShowWindow(messageForm.Handle, User.SW_SHOWNOACTIVATE);

				messageForm.Update();
			}

			private void ThreadRun() {			
				// Wait for a while to let a short-lived operation to finish without showing;
				lock(syncRoot) {
					if (!interrupted) {				
						// Waits up to DefaultDelayBeforeMessage; the PulseAll in Interrupt ends
						// the wait early, so an operation shorter than 100 ms never creates a
						// form.
						Monitor.Wait(syncRoot, DefaultDelayBeforeMessage);
					}
				}

				LengthyOperationForm form = null;
				
				lock(syncRoot) {
					if (!interrupted && suspendCount==0) {
						messageForm = new LengthyOperationForm();

						// Reading Handle creates the window now, so it belongs to this thread and
						// to the message loop run below.
						IntPtr hWnd = messageForm.Handle;

						ShowMessageForm();
			 			
						timer = new System.Windows.Forms.Timer();
						timer.Tick += new EventHandler(timer_Tick);
						timer.Interval = 50;
						timer.Start();

						form = messageForm;
					}	
				}
				
				if (form!=null) {
					ApplicationContext context = new ApplicationContext();
					context.MainForm = form;

					// Pumps messages on this thread until timer_Tick disposes the form, which ends
					// the context.
					Application.Run(context);
				}
			}

			internal void Interrupt() {				
				lock(syncRoot) {		
					Monitor.PulseAll(syncRoot);					
				}
			}

			private  void timer_Tick(object sender, EventArgs e) {
				// Checked every 50 ms; disposing the form ends Application.Run in ThreadRun.
				if (interrupted || suspendCount>0) {
					timer.Dispose();
					messageForm.Dispose();
				}
			}
			#endregion
		}

		private class MessageFilter : IMessageFilter {
			internal MessageFilter() {}
			
			public bool PreFilterMessage(ref Message m) {
				const int 
					WM_SETCURSOR		= 0x0020,
					WM_KEYFIRST			= 0x0100,
					WM_KEYLAST			= 0x010F, 
					WM_MOUSEFIRST		= 0x0200,
					WM_MOUSELAST		= 0x020D; 					
				
				// While operations run, returning true discards key, mouse and WM_SETCURSOR
				// messages for the thread that added the filter, which blocks input and keeps the
				// wait cursor from being reset.
				if (!interrupted) {
					if (m.Msg>=WM_KEYFIRST && m.Msg <= WM_KEYLAST ||
						m.Msg>=WM_MOUSEFIRST && m.Msg <=WM_MOUSELAST ||
						m.Msg==WM_SETCURSOR) {		
						return true;
					}
				} 

				return false;
			}
		}
	}	
}
