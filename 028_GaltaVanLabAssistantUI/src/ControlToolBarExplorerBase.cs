using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Keeps one toolbar button per entry and one document form per entry, opening the form when
	/// its button is clicked. Entries are matched by reference, never by Equals.
	/// </summary>
	public abstract class ControlToolBarExplorerBase<T> : IDisposable where T : class {
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ControlToolBarExplorerBase<T>));

		protected ControlToolBarExplorerBase(
				ControlToolBar toolBar, 
				IDocumentFormShower documentShower) {
			this.toolBar = toolBar;
			this.documentShower = documentShower;

			toolBar.Disposed += new EventHandler(toolBar_Disposed);
			toolBar.ButtonClick += new ControlToolBarButtonClickEventHandler(toolBar_ButtonClick);
			documentShower.DocumentFormShown += new DocumentFormShownEventHandler(documentShower_DocumentFormShown);
		}

		protected abstract bool HasMiniViewer(T entry);
		protected abstract Control CreateMiniViewer(T entry);
		protected virtual Image GetOverlayImage(T entry) { return null; }
		protected abstract Form CreateDocumentForm(T entry);
		protected abstract string GetEntryText(T entry);
		protected abstract Image GetSmallImage(T entry);
		protected virtual bool GetEnabled(T entry) { return true; }

		/// <summary>
		/// Called when a context menu belonging to a specific entry is requested.
		/// </summary>
		/// <param name="entry">The entry for which to get the context menu.</param>
		/// <param name="listener">An optional listener for when items on the context menu are being invoked.</param>
		/// <returns>A context menu, or null.</returns>
		protected virtual CommandSet GetContextMenu(T entry, out IUICommandListener listener) {
			listener = null;
			return null;
		}

		protected virtual void OnEntryAdded(T entry) {}

		protected virtual void OnEntryRemoved(T entry) {}

		/// <summary>
		/// Rebuilds the buttons to match entries in order. Buttons for entries still present are
		/// reused and moved; new ones are created; the rest are disposed. Child index i must equal
		/// the entry's index in currentEntries, since FindButton and button clicks rely on that.
		/// </summary>
		protected void UpdateToolBar(T[] entries) {
			toolBar.SuspendLayout();
				
			ControlToolBarButton[] oldButtons = toolBar.Buttons;
			// The pushed state survives only if the previously selected entry is still in the new
			// array.
			T oldSelectedEntry = selectedEntry;
			selectedEntry = null;

			int currentButtonIndex = 0;
			for (int i = 0; i < entries.Length; ++i) {
				T entry = entries[i];

				// Check if button already exists
				ControlToolBarButton existingButton = null;
				if (currentEntries != null) {
					for (int j = 0; j < currentEntries.Length; ++j) {
						if (currentEntries[j] == entry) {
							// Nulling the matched slot in both arrays marks it as kept; whatever
							// stays non-null afterwards is removed below.
							existingButton = oldButtons[j];
							oldButtons[j] = null;
							currentEntries[j] = null;
						}
					}
				}

				if (existingButton != null) {
					// Move button to the correct index, since some entries may have been removed
					toolBar.Controls.SetChildIndex(existingButton, currentButtonIndex);

					// Button with this entry do already exists
					existingButton.Text = GetEntryText(entry);
					existingButton.setSmallOverlayImage(GetOverlayImage(entry));

					// A minimized button whose entry now has a mini viewer gets one; an expanded
					// button whose entry lost it is minimized.
					if (existingButton.Minimized) {
						if (HasMiniViewer(entry)) {
							existingButton.ContentsControl = CreateMiniViewer(entry);
						}
					} else {
						if (!HasMiniViewer(entry)) {
							existingButton.Minimized = true;
						}
					}
					existingButton.Enabled = GetEnabled(entry);
				} else {
					// Button did not exist for this entry
					OnEntryAdded(entry);

					Control miniViewer = null;
					if (HasMiniViewer(entry)) {
						miniViewer = CreateMiniViewer(entry);
					}

					ControlToolBarButton toolBarButton = new ControlToolBarButton();
					toolBarButton.Tag = entry;
					toolBarButton.Text = GetEntryText(entry);
					toolBarButton.Enabled = GetEnabled(entry);
					toolBarButton.setMinimizedImage(this.GetSmallImage(entry));
					if (miniViewer != null) {
						toolBarButton.ContentsControl = miniViewer;
					} else {
						toolBarButton.Minimized = true;
					}
					toolBarButton.setSmallOverlayImage(this.GetOverlayImage(entry));

					IUICommandListener contextMenuListener;
					CommandSet contextMenu = GetContextMenu(entry, out contextMenuListener);
					// A per-entry context menu takes precedence over the common one; with neither,
					// no menu is assigned.
					if (contextMenu == null) {
						contextMenu = commonButtonContextMenu;
					}
					if (contextMenu != null) {
						UICommandManager.AssignContextMenu(toolBarButton, contextMenu, contextMenuListener);
					}

					toolBar.Controls.Add(toolBarButton);
					toolBar.Controls.SetChildIndex(toolBarButton, currentButtonIndex);
					existingButton = toolBarButton;
				}

				// A button has now been defined for this entry
				if (entry == oldSelectedEntry) {
					existingButton.Pushed = true;
					selectedEntry = oldSelectedEntry;
				} else {
					existingButton.Pushed = false;
				}

				++currentButtonIndex;

			}
			// Remove buttons that were not found among the new entries
			List<Exception> exceptionsFromOnRemoved = null;
			for (int i = 0; i < oldButtons.Length; ++i) {
				if (oldButtons[i] != null) {
					try {
						OnEntryRemoved(currentEntries[i]);
					} catch (Exception ex) {
						dbgLogger.Error("OnEntryRemoved threw exception", ex);
						if (exceptionsFromOnRemoved == null) {
							exceptionsFromOnRemoved = new List<Exception>();
						}
						exceptionsFromOnRemoved.Add(ex);
					}
				}
			}

			// Buttons are disposed only after every OnEntryRemoved call, so handlers still see
			// their buttons.
			for (int i = 0; i < oldButtons.Length; ++i) {
				if (oldButtons[i] != null) {
					oldButtons[i].Dispose();
				}
			}

			currentEntries = (T[])entries.Clone();

			toolBar.ResumeLayout();

			// Update forms
			ArrayList closedEntries = new ArrayList();
			// Forms are collected first and disposed afterwards because disposing raises
			// documentForm_Disposed, which removes from documentForms during the loop otherwise.
			foreach (T entry in documentForms.Keys) {
				if (!ArrayUtilities.Contains(this.currentEntries, entry, true)) {
					closedEntries.Add(documentForms[entry]);
				}
			}
			foreach (Form form in closedEntries) {
				// The form will set the current form stored for the entry that we want to remove to null before it is disposed
				form.Dispose();
			}

			if (exceptionsFromOnRemoved != null && exceptionsFromOnRemoved.Count > 0) {
				throw new Exception("Caught exception when updating toolbar", exceptionsFromOnRemoved[0]);
			}
		}

		protected void UpdateText(T entry) {
			ControlToolBarButton button = FindButton(entry);
			if (button != null) {
				button.Text = this.GetEntryText(entry);
			}
		}

		protected void UpdateOverlay(T entry) {
			ControlToolBarButton button = FindButton(entry);
			if (button != null) {
				button.setSmallOverlayImage(this.GetOverlayImage(entry));
			}
		}

		protected void UpdateMiniViewer(T entry) {
			ControlToolBarButton button = FindButton(entry);
			if (button != null) {
				Control newMiniViewer = CreateMiniViewer(entry);
				if (newMiniViewer != null) {
					button.ContentsControl = newMiniViewer;
					button.Minimized = false;
				} else {
					button.Minimized = true;
				}
			}
		}

		public bool IsShowingEntry(T objectEntry) {
			return documentForms.Contains(objectEntry);
		}

		/// <summary>
		/// Creates the form on first show and caches it; a failing CreateDocumentForm is reported
		/// and nothing is shown.
		/// </summary>
		protected void ShowEntry(T entry) {
			Form docForm = (Form)documentForms[entry];
			if (docForm == null) {
				try {
					docForm = this.CreateDocumentForm(entry);
				} catch(Exception ex) {
					Unexpected.exception(ex);
				}
				if (docForm != null) {
					docForm.Disposed += new EventHandler(documentForm_Disposed);
					documentForms[entry] = docForm;
				}
			}
			using (LengthyOperation.Begin(BaseUIProvider.MainForm)) {
				if (docForm != null) {
					documentShower.ShowDocumentForm(docForm);
				}
			}
		}

		private ControlToolBarButton FindButton(T entry) {
			if (currentEntries != null) {
				for (int i = 0; i < currentEntries.Length; ++i) {
					if (currentEntries[i] == entry) {
						// Relies on button order matching currentEntries, as UpdateToolBar keeps
						// it.
						return (ControlToolBarButton)toolBar.Controls[i];
					}
				}
			}
			return null;
		}

		private void toolBar_ButtonClick(object source, ControlToolBarButtonClickEventArgs e) {
			ControlToolBarButton button = e.button;
			// The clicked button's position gives the entry index, under the same ordering rule.
			int index = toolBar.Controls.GetChildIndex(button);
			T entry = currentEntries[index];
			selectedEntry = entry;
			ShowEntry(entry);
		}

		public T SelectedEntry {
			get { return selectedEntry; }
		}

		/// <summary>
		/// Gets/sets a context menu that applies to all buttons, with a generated entry argument that identifies
		/// the entry for which the context menu is shown.
		/// </summary>
		public CommandSet CommonButtonContextMenu {
			get { return commonButtonContextMenu; }
			set {
				if (commonButtonContextMenu != value) {
					// Only buttons still using the old common menu are switched; buttons with
					// their own menu keep it.
					foreach (ControlToolBarButton button in toolBar.Controls) {
						CommandSet assignedContextMenu = UICommandManager.GetAssignedContextMenu(button);
						if (assignedContextMenu == commonButtonContextMenu) {
							// This button's context menu is determined by the CommonButtonContextMenu, so update it
							UICommandManager.AssignContextMenu(button, value);
						}
					}

					commonButtonContextMenu = value;
				}
			}
		}

		private T GetKnownEntryFromForm(Form form) {

			foreach(T entry in documentForms.Keys) {
				if (documentForms[entry] == form) {
					return entry;
				}
			}
			return null;
		}

		/// <summary>
		/// Associate an entry with a specific form, so that the form is displayed when the corresponding entry is displayed or 
		/// activated.
		/// </summary>
		/// <param name="entry">The entry to associate.</param>
		/// <param name="form">The form with which to associate the specified entry.</param>
		protected void AssociateEntryWithForm(T entry, Form form) {
			if (!documentForms.Contains(entry)) {
				documentForms[entry] = form;
				form.Disposed += new EventHandler(documentForm_Disposed);
			}
		}


		/// <summary>
		/// Drops the cache entry so a later ShowEntry builds a new form.
		/// </summary>
		private void documentForm_Disposed(object source, EventArgs e) {
			T entry = GetKnownEntryFromForm((Form)source);
			if (entry != null) {
				documentForms.Remove(entry);
			}
		}

		/// <summary>
		/// Presses only the button whose entry owns the shown form; a form not known here clears
		/// the selection and unpresses all buttons.
		/// </summary>
		protected virtual void OnDocumentFormShown(DocumentFormShownEventArgs e) {
			T entry = GetKnownEntryFromForm(e.DocumentForm);

			selectedEntry = null;
			if (currentEntries != null) {
				for (int i = 0; i < currentEntries.Length; ++i) {
					bool pressed = (currentEntries[i] == entry);
					((ControlToolBarButton)toolBar.Controls[i]).Pushed = pressed;
					if (pressed) {
						selectedEntry = entry;
					}
				}
			}
		}

		private void documentShower_DocumentFormShown(object source, DocumentFormShownEventArgs e) {
			OnDocumentFormShown(e);
		}

		private void toolBar_Disposed(object source, EventArgs e) {
			Dispose();
		}

		/// <summary>
		/// Unhooks every handler first so disposing the forms does not call back into
		/// documentForm_Disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if(disposing) {
				toolBar.Disposed -= new EventHandler(toolBar_Disposed);
				toolBar.ButtonClick -= new ControlToolBarButtonClickEventHandler(toolBar_ButtonClick);
				documentShower.DocumentFormShown -= new DocumentFormShownEventHandler(documentShower_DocumentFormShown);
				foreach (Form form in documentForms.Values) {
					form.Disposed -= new EventHandler(documentForm_Disposed);
					if (disposeDocumentForms) {
						// We might not want to dispose the document forms if the
						// windows are shown as floating windows.
						form.Dispose();
					}
				}
				documentForms.Clear();
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~ControlToolBarExplorerBase() {
			Dispose(false);
		}

		ControlToolBar toolBar;
		IDocumentFormShower documentShower;
		T[] currentEntries;
		T selectedEntry;
		ListDictionary /*T, Form*/ documentForms = new ListDictionary(new ReferenceComparer());
		CommandSet commonButtonContextMenu;
		bool disposeDocumentForms = true;
	}
}
