/*
 * Drives a group of WinForms controls that let the user pick a results document and then one or
 * more signals from it, while subclasses decide which signals a document yields, how each row is
 * described and which rows the filter keeps. Init must run exactly once, either from the full
 * constructor or after the default one, and it wires the combo, the optional filter checkbox, the
 * browse button and, in single-select mode, the list. Picking a document in the combo, browsing,
 * setting ResultsFile and calling SetSelectedSignal all end in SetResultsFileAndSignal, which
 * rebuilds signalCollection, refills the list and the combo, and raises ResultsFileChanged. Each
 * list item stores its index into signalCollection in Tag, which the selection getters read back.
 */
using System;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Results;
using GaltaVan.Documents;

using GaltaVan.LabAssistant.UI;


namespace GaltaVan.LabAssistant.Analysis
{
	public abstract class SignalSelector
	{
		private ComboBox resultsCombo;
		private Button browseButton;
		private CheckBox filterCheckbox;
		private ListView signalsList;
		/// <summary>
		/// When an extracted signal matches one of these by SameSignal, this instance is stored in
		/// signalCollection in place of the extracted one.
		/// </summary>
		private AnalysisSignal[] currentSignals;
		/// <summary>
		/// Signals matching these by SameSignal are left unchecked or unselected when a document's
		/// list is first filled.
		/// </summary>
		private AnalysisSignal[] excludeSignals;

		private bool initialized;
		/// <summary>
		/// Parallel to the combo items: combo index i shows the name of resultsDocuments[i].
		/// </summary>
		private ResultsDocument[] resultsDocuments;
		private ResultsDocument resultsFile;
		private bool multiSelect;

		AnalysisSignalCollection signalCollection = new AnalysisSignalCollection ();

		public AnalysisSignalCollection SignalCollection
		{
			get { return signalCollection; }
		}

		protected abstract string[] GetSignalInfoStrings (int signalIndex, AnalysisSignal signal);
		protected abstract bool FilterSignal (int signalIndex, AnalysisSignal signal);
		protected abstract AnalysisSignal[] ExtractSignals (ResultsDocument resDoc);

		/// <summary>
		/// Default constructor. Must call <see cref="Init"/> later.
		/// </summary>
		protected SignalSelector ()
		{
		}

		protected SignalSelector (
			ComboBox resultsCombo, Button browseButton, CheckBox filterCheckbox,
			ListView signalsList, bool multiSelect,
			AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals)
		{
			Init (
				resultsCombo, browseButton, filterCheckbox, signalsList, multiSelect,
				currentSignals, excludeSignals);
		}

		/// <summary>
		/// Initializes the selector.
		/// </summary>
		public void Init (
			ComboBox resultsCombo, Button browseButton, CheckBox filterCheckbox, ListView signalsList,
			bool multiSelect, AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals)
		{
			// A second Init would attach every event handler a second time.
			if (initialized)
			{
				throw new InvalidOperationException (
					"It's not allowed to initialize the signal selector more than once.");
			}

			this.resultsCombo = resultsCombo;
			this.browseButton = browseButton;
			this.filterCheckbox = filterCheckbox;
			this.signalsList = signalsList;
			this.multiSelect = multiSelect;

			// Multi-select uses checkboxes for the choice, while row selection stays single in
			// both modes.
			signalsList.CheckBoxes = multiSelect;
			signalsList.MultiSelect = false;

			this.currentSignals = currentSignals;
			this.excludeSignals = excludeSignals;

			if (!multiSelect)
			{
				signalsList.SelectedIndexChanged += new EventHandler (signalsList_SelectedIndexChanged);
			}

			// The combo is filled before its SelectedIndexChanged handler is attached, so setting
			// its index here does not load a document.
			UpdateResultsCombo ();

			resultsCombo.SelectedIndexChanged += new EventHandler (resultsCombo_SelectedIndexChanged);
			if (filterCheckbox != null)
			{
				filterCheckbox.CheckedChanged += new EventHandler (filterCheckbox_CheckedChanged);
			}
			browseButton.Click += new EventHandler (browseButton_Click);

			initialized = true;
		}

		private void UpdateResultsCombo ()
		{
			IDocument[] docs = DocumentManager.Documents;

			System.Collections.ArrayList addDocs = new System.Collections.ArrayList ();
			System.Collections.ArrayList addNames = new System.Collections.ArrayList ();
			// Stays -1 when resultsFile is null or no longer open, which leaves the combo with no
			// selection.
			int selIndex = -1;

			for (int docIndex = 0; docIndex < docs.Length; docIndex++)
			{
				if (!(docs[docIndex] is ResultsDocument))
					continue;

				if (docs[docIndex] == resultsFile)
				{
					// Taking the count before adding gives the document's combo index: for open
					// documents [text, results A, results B] with resultsFile B, selIndex becomes
					// 1.
					selIndex = addDocs.Count;
				}
				addNames.Add (docs[docIndex].Name);
				addDocs.Add (docs[docIndex]);
			}

			resultsCombo.Items.Clear ();

			resultsDocuments = (ResultsDocument[]) addDocs.ToArray (typeof (ResultsDocument));
			resultsCombo.Items.AddRange (addNames.ToArray ());

			resultsCombo.SelectedIndex = selIndex;
		}

		protected virtual void OnResultsCleared ()
		{
		}

		private ListViewItem CreateListViewItem (
			int signalIndex, AnalysisSignal signal)
		{
			string[] allStrings = GetSignalInfoStrings (signalIndex, signal);

			ListViewItem item = new ListViewItem (allStrings);
			// Tag holds the position in signalCollection, not in the list; with signals 0 to 3 and
			// signal 1 filtered out, the third row has Tag 2.
			item.Tag = signalIndex;

			return item;
		}

		/// <summary>
		/// Returns the first entry matching by SameSignal, or null when either argument is null or
		/// nothing matches.
		/// </summary>
		private AnalysisSignal GetSameSignal (AnalysisSignal[] signals, AnalysisSignal signal)
		{
			if (signals == null || signal == null)
				return null;

			for (int signalIndex = 0; signalIndex < signals.Length; signalIndex++)
			{
				if (signals[signalIndex].SameSignal (signal))
				{
					return signals[signalIndex];
				}
			}

			return null;
		}

		/// <summary>
		/// The signals to mark come from the requested signal, from nothing on a first fill, or
		/// otherwise from what the list currently shows as selected.
		/// </summary>
		private void UpdateSignalsList (bool initialSelect, AnalysisSignal selectedSignal)
		{
			AnalysisSignal[] selectedSignals;

			if (selectedSignal != null)
			{
				selectedSignals = new AnalysisSignal[] { selectedSignal };
				for (int i = 0; i < signalCollection.Count; i++)
				{
					// If the requested signal is hidden by the filter, the filter is switched off
					// so it can appear. The list is cleared first, so the rebuild triggered by the
					// checkbox event finds no selection; the rest of this call then rebuilds again
					// with the requested signal.
					if (signalCollection[i].Equals (selectedSignal))
					{
						if (filterCheckbox == null || FilterSignal (i, selectedSignal))
						{
							break;
						}
						else
						{
							signalsList.Items.Clear ();
							filterCheckbox.Checked = false;
							break;
						}
					}
				}
			}
			else if (initialSelect)
			{
				selectedSignals = new AnalysisSignal[] { };
			}
			else
			{
				// Read before the list is cleared so a filter toggle keeps the user's choice where
				// the signal is still shown.
				selectedSignals = GetSelectedSignals ();
			}

			// Suspends redrawing while all rows are replaced.
			signalsList.BeginUpdate ();
			signalsList.Items.Clear ();

			bool defaultSelected = false;
			ListViewItem defaultSelectedItem = null;

			for (int i = 0; i < signalCollection.Count; ++i)
			{
				AnalysisSignal collectedSignal = signalCollection[i];

				if (filterCheckbox != null &&
					 filterCheckbox.Checked &&
					 !FilterSignal (i, collectedSignal))
				{
					continue;
				}

				System.Windows.Forms.ListViewItem item = CreateListViewItem (i, collectedSignal);

				// On a first fill, multi-select checks every shown signal not excluded.
				// Single-select selects a default only when exactly one shown signal is not
				// excluded: the second such signal resets defaultSelectedItem to null, and because
				// defaultSelected stays true, a third cannot set it again.
				if (initialSelect && GetSameSignal (excludeSignals, collectedSignal) == null)
				{
					if (multiSelect)
					{
						item.Checked = true;
					}
					else
					{
						if (!defaultSelected)
						{
							defaultSelectedItem = item;
							defaultSelected = true;
						}
						else
						{
							defaultSelectedItem = null;
						}
					}
				}

				for (int selIndex = 0; selIndex < selectedSignals.Length; selIndex++)
				{
					if (selectedSignals[selIndex].Equals (collectedSignal))
					{
						if (multiSelect)
						{
							item.Checked = true;
							break;
						}
						else
						{
							item.Selected = true;
							break;
						}
					}
				}
				signalsList.Items.Add (item);
			}

			// Applied after the loop because only then is it known whether the candidate was the
			// only one.
			if (defaultSelectedItem != null)
				defaultSelectedItem.Selected = true;

			signalsList.EndUpdate ();
		}

		/// <summary>
		/// Every route that changes the document ends here, so the collection, list, combo and
		/// ResultsFileChanged always update together.
		/// </summary>
		private void SetResultsFileAndSignal (ResultsDocument resultsFile, AnalysisSignal selectedSignal)
		{
			this.resultsFile = resultsFile;
			signalCollection.Clear ();

			if (resultsFile != null)
			{
				AnalysisSignal[] extSignals = ExtractSignals (resultsFile);

				for (int i = 0; i < extSignals.Length; ++i)
				{
					// Reuses the caller's instance for a known signal, so selections return the
					// same objects the caller passed in currentSignals.
					AnalysisSignal sigInSet = GetSameSignal (currentSignals, extSignals[i]);

					if (sigInSet != null)
					{
						signalCollection.Add (sigInSet);
					}
					else
					{
						signalCollection.Add (extSignals[i]);
					}
				}
			}
			else
			{
				// Called only when the document is cleared; the collection is already empty, so
				// the list ends up empty too.
				OnResultsCleared ();
			}


			// A first fill with defaults happens only when no particular signal was asked for.
			UpdateSignalsList (selectedSignal == null, selectedSignal);
			// Refreshing the combo makes it show a document opened by browsing, which now appears
			// among DocumentManager.Documents; the index change this causes reaches the
			// ResultsFile setter with the same document and is ignored.
			UpdateResultsCombo ();

			if (ResultsFileChanged != null)
				ResultsFileChanged (this, EventArgs.Empty);
		}

		public ResultsDocument ResultsFile
		{
			get { return resultsFile; }
			set
			{
				// Re-assigning the current document does nothing, so the list keeps its selection.
				if (resultsFile != value)
				{
					SetResultsFileAndSignal (value, null);
				}
			}
		}

		public void SetSelectedSignal (AnalysisSignal signal)
		{
			// Acts only when the signal's root reference is a document root holding a
			// ResultsDocument; otherwise the call has no effect. It reloads that document even if
			// it is already shown.
			GaltaVan.DataSets.DocumentRootReference refer =
				signal.SignalReference.GetRootReference (false) as GaltaVan.DataSets.DocumentRootReference;
			if (refer != null && refer.Document is ResultsDocument)
			{
				SetResultsFileAndSignal ((ResultsDocument) refer.Document, signal);
			}
		}

		/// <summary>
		/// Multi-select returns the checked signals in list order; single-select returns one signal
		/// or an empty array.
		/// </summary>
		public AnalysisSignal[] GetSelectedSignals ()
		{
			if (multiSelect)
			{
				AnalysisSignal[] checkedSignals = new AnalysisSignal[signalsList.CheckedItems.Count];
				for (int k = 0; k < signalsList.CheckedItems.Count; ++k)
					checkedSignals[k] = signalCollection[(int) signalsList.CheckedItems[k].Tag];
				return checkedSignals;
			}
			else
			{
				if (signalsList.SelectedItems.Count == 1)
					return new AnalysisSignal[] { signalCollection[(int) signalsList.SelectedItems[0].Tag] };
				else
					return new AnalysisSignal[] { };
			}
		}

		public int[] GetSelectedIndices ()
		{
			if (multiSelect)
			{
				int[] checkedIndices = new int[signalsList.CheckedItems.Count];
				for (int k = 0; k < signalsList.CheckedItems.Count; ++k)
					checkedIndices[k] = (int)signalsList.CheckedItems[k].Tag;
				return checkedIndices;
			}
			else
			{
				if (signalsList.SelectedItems.Count == 1)
					return new int[] { (int) signalsList.SelectedItems[0].Tag };
				else
					return new int[] { };
			}

		}

		public event EventHandler ResultsFileChanged;
		public event EventHandler SelectedIndexChanged;

		private void signalsList_SelectedIndexChanged (object source, System.EventArgs e)
		{
			if (SelectedIndexChanged != null)
				SelectedIndexChanged (this, e);
		}
		private void resultsCombo_SelectedIndexChanged (object source, System.EventArgs e)
		{
			int idx = resultsCombo.SelectedIndex;
			ResultsDocument doc = null;
			// An index of -1 means no combo selection and clears the document.
			if (idx >= 0)
				doc = resultsDocuments[idx];

			this.ResultsFile = doc;
		}

		private void filterCheckbox_CheckedChanged (object source, System.EventArgs e)
		{
			UpdateSignalsList (false, null);
		}

		private void browseButton_Click (object sender, System.EventArgs e)
		{
			IWin32Window win = resultsCombo.TopLevelControl;

			// The browser offers only results documents; a null result, as when nothing is chosen,
			// keeps the current document.
			ResultsDocument doc = (ResultsDocument) BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument (
				win, new Type[] { typeof (ResultsDocument) }, "ResultsBrowser");
			if (doc != null)
			{
				this.ResultsFile = doc;
			}
		}
	}
}
