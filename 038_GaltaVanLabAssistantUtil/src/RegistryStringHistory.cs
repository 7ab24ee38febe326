/*
 * Keeps a most-recent-first list of strings per name, stored as one '|'-joined value under a
 * current-user registry key. getHistoryOf hands out one cached instance per name while it is still
 * reachable, so those callers share the list and its listeners. Every change rewrites the whole
 * value and then notifies each listener.
 */
using System;
using Microsoft.Win32;
using System.Collections;
using System.Text;

namespace GaltaVan.LabAssistant.Util
{
	public class RegistryStringHistory : IStringHistory
	{
	    private static Hashtable histories = new Hashtable();

		private ArrayList strings;
		private string name;

		/// <summary>
		/// The cache holds weak references, so an instance that has been collected is rebuilt from
		/// the registry on the next request.
		/// </summary>
		public static RegistryStringHistory getHistoryOf(string name)
		{
			WeakReference historyRef = (WeakReference)histories[name];
			RegistryStringHistory history = null;
			if (historyRef != null)
			{
				history = (RegistryStringHistory)historyRef.Target;
			}
			if (history == null)
			{
				history = new RegistryStringHistory(name);
				histories[name] = new WeakReference(history);
			}
			return history;
		}

		private System.Collections.ArrayList listeners = new System.Collections.ArrayList();

		private RegistryStringHistory(string name)
		{
			this.name = name;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Histories"))
			{
			    if (key != null)
			    {
			        string hstrings = (string) key.GetValue(name);
			        if (hstrings != null)
			        {
			            strings = splitString(hstrings);
			        }
			    }
			}
		    if (strings == null)
		    {
		        strings = new System.Collections.ArrayList();
		    }
		}

		/// <summary>
		/// "a||b" gives "a", "" and "b"; a trailing '|' adds no empty item, and an empty string
		/// gives an empty list.
		/// </summary>
		private ArrayList splitString(string strs)
		{
			ArrayList items = new ArrayList();
			int ix = 0;
			int length = strs.Length;
			while (ix < length)
			{
				int nextIx = strs.IndexOf('|',ix);
				if (nextIx < 0)
				{
					nextIx = length;
				}
				items.Add(strs.Substring(ix,nextIx-ix));
				ix = nextIx + 1;
			}
			return items;
		}

		public string[] getStrings()
		{
			string[] returnStrings = new string[strings.Count];
			strings.CopyTo(returnStrings);
			return returnStrings;
		}

		private void historyChanged()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\GaltaVan\\LabAssistant\\Histories"))
			{
				if (key != null)
				{
					StringBuilder sb = new StringBuilder();
					int stringCount = strings.Count;
					for (int ix = 0; ix < stringCount; ix++)
					{
						sb.Append(strings[ix]);
						if (ix < stringCount-1)
						{
							sb.Append('|');
						}
					}
					key.SetValue(name,sb.ToString());
				}
			}
			// Listeners get stringAdded for merges too, not only for addString.
			for (int ix = 0; ix < listeners.Count; ix++)
			{
				((IStringHistoryListener)listeners[ix]).stringAdded(this);
			}

		}

		/// <summary>
		/// Null or empty input is ignored, and a string already at the front causes no write.
		/// Otherwise its earlier copy is removed and it moves to the front.
		/// </summary>
		public void addString(string str)
		{
			if (str == null || str.Length == 0)
			{
				return;
			}
			if (strings.Count > 0 && strings[0].Equals(str))
			{
				return;
			}
			strings.Remove(str);
			strings.Insert(0,str);
			historyChanged();
		}

		/// <summary>
		/// Unseen strings go to the end in order, and repeats within strs are skipped because
		/// Contains sees those already appended. It saves and notifies even when nothing was added.
		/// </summary>
		public void mergeStrings(string[] strs)
		{
			for (int ix = 0; ix < strs.Length; ix++)
			{
				if (!strings.Contains(strs[ix]))
				{
					strings.Add(strs[ix]);
				}
			}
			historyChanged();
		}

		public void addListener(IStringHistoryListener listener)
		{
			listeners.Add(listener);
		}

		public void removeListener(IStringHistoryListener listener)
		{
			listeners.Remove(listener);
		}
	}
}
