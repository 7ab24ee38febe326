/*
 * Keeps the drop-down lists of combo boxes in step with shared string histories. Two static tables
 * map each combo box to its history and each history to the array of boxes showing it. One shared
 * Listener is registered on a history only while at least one box tracks it. When a tracked box
 * loses focus, its text is added to its history. When a history reports an added string, the
 * Listener refills every box tracking it. While it does so, updatingHistory makes the box handlers
 * ignore that history. Disposing a box stops its tracking.
 */
using System;
using System.Collections;
using System.Windows.Forms;


using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Summary description for ComboBoxHistoryTracker.
	/// </summary>
	public class ComboBoxHistoryTracker
	{
		private ComboBoxHistoryTracker()
		{
		}

		/// <summary>
		/// This single instance supplies the instance handler methods for every box. Because all
		/// handlers target the same object, stopHistoryTracking can detach them by building equal
		/// delegates.
		/// </summary>
		static private ComboBoxHistoryTracker tracker = new ComboBoxHistoryTracker();
		static private Listener listener = new Listener();
		static private Hashtable histories = new Hashtable(7);
		static private Hashtable comboBoxes = new Hashtable(7);

		public static void trackHistory(ComboBox comboBox, IStringHistory history)
		{
            // A box that is already tracked is first detached from its old history. This keeps it
            // out of two arrays and stops its handlers being attached twice.
            object th = histories[comboBox];
			if (th != null)
			{
				stopHistoryTracking(comboBox);
			}

			string[] strings = history.getStrings();
			comboBox.Items.Clear();
			comboBox.Items.AddRange(strings);

			comboBox.Disposed += new System.EventHandler(tracker.comboBox_dispose);
			comboBox.Leave += new System.EventHandler(tracker.comboBox_update);

			histories[comboBox] = history;
			// The local array shadows the static table, which is why the table is named through
			// the class. The first box for a history gets a one-element array and registers the
			// listener once. Each later box grows the array by one; for example, a third box turns
			// a length-2 array into length 3.
			ComboBox[] comboBoxes = (ComboBox[]) ComboBoxHistoryTracker.comboBoxes[history];
			if (comboBoxes == null)
			{
				comboBoxes = new ComboBox[] {comboBox};
				history.addListener(listener);
			}
			else
			{
				ComboBoxHistoryTracker.comboBoxes.Remove(history);
				comboBoxes = MemUtilities.realloc
					(comboBoxes, comboBoxes.Length + 1);
				comboBoxes[comboBoxes.Length - 1] = comboBox;
			}

			ComboBoxHistoryTracker.comboBoxes[history] = comboBoxes;
		}

		public static void stopHistoryTracking(ComboBox comboBox)
		{
			comboBox.Disposed -= new System.EventHandler(tracker.comboBox_dispose);
			comboBox.Leave -= new System.EventHandler(tracker.comboBox_update);

			IStringHistory history = (IStringHistory) histories[comboBox];
			if (history != null)
			{
				histories.Remove(comboBox);
				ComboBox[] oldComboBoxes = (ComboBox[]) comboBoxes[history];
				comboBoxes.Remove(history);

				// A length of 1 means this box was the last one, so the entry stays removed and
				// the listener is detached. Otherwise the array is rebuilt without the box; for
				// example, removing b from [a, b, c] leaves [a, c].
				if (oldComboBoxes.Length == 1)
				{
					history.removeListener(listener);
				}
				else
				{
					ComboBox[] newComboBoxes = new ComboBox[oldComboBoxes.Length - 1];
					int index = 0;

					for (int i = 0; i < oldComboBoxes.Length; i++)
					{
                        ComboBox ocb = oldComboBoxes[i];
						if (ocb != comboBox)
						{
							newComboBoxes[index++] = oldComboBoxes[i];
						}
					}

					ComboBoxHistoryTracker.comboBoxes[history] = newComboBoxes;
				}
			}
		}

		/// <summary>
		/// Holds the history that the Listener is rewriting, and is null at other times. The
		/// handlers compare against it, so no string is added back while the boxes are being
		/// refilled.
		/// </summary>
		private static IStringHistory updatingHistory;

		private void comboBox_dispose(object source, EventArgs e)
		{
			stopHistoryTracking((ComboBox) source);
		}

		private void comboBox_indexChange(object source, EventArgs e)
		{
			ComboBox comboBox = (ComboBox) source;
			IStringHistory history = (IStringHistory) histories[comboBox];

			if (history == updatingHistory) return;

			string st = (string) comboBox.SelectedItem;
			history.addString(st);
		}

		private void comboBox_update(object source, EventArgs e)
		{
			ComboBox comboBox = (ComboBox) source;
			IStringHistory history = (IStringHistory) histories[comboBox];

			// Returns early for the history that is being refilled.
			if (history == updatingHistory) return;

			string st = comboBox.Text;
			history.addString(st);
		}

		sealed class Listener : IStringHistoryListener
		{
			#region IStringHistoryListener Members

			public void stringAdded(IStringHistory history)
			{
				// Set before any box is touched and cleared only after every box of this history
				// has been refilled.
				updatingHistory = history;
				ComboBox[] comboBoxes = (ComboBox[]) ComboBoxHistoryTracker.comboBoxes[history];
				for (int i = 0; i < comboBoxes.Length; i++)
				{
					ComboBox comboBox = comboBoxes[i];
					// The current text is saved before the items are cleared and put back through
					// SelectedText after the new list is loaded. This way the user's entry
					// survives the list being replaced.
					string text = comboBox.Text;
					comboBox.Text      = null;
					comboBox.Items.Clear();
					comboBox.Items.AddRange(history.getStrings());
					if (text != null)
					{
						comboBox.SelectedText = text;
					}
				}
				updatingHistory = null;
			}

			#endregion
		}
	}

}
