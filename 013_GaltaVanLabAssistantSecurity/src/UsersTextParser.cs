using System;
using System.Collections;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Finds the users or groups that a text names, the names separated by ';' (or ','), through
	/// an entity searcher. A name must match one entity: an account or full name equal to it, or
	/// else the one entity whose name begins with it.
	/// </summary>
	public class UsersTextParser
	{
		private IEntitySearcher searcher;
		private string text;
		private SearchEntity searchEntities;
		private DomainEntityInfo[] parsedEntities;
		private string errorMessage;

		public UsersTextParser(IEntitySearcher searcher, string text, SearchEntity searchEntities)
		{
			this.searcher = searcher;
			this.text = text != null ? text : "";
			this.searchEntities = searchEntities;
		}

		/// <summary>
		/// Looks up every name; returns false, with ErrorMessage set (and shown in a message box
		/// when showErrors is set), when a name matches no entity or several.
		/// </summary>
		public bool Parse(IWin32Window owner, string caption, bool showErrors)
		{
			ArrayList found = new ArrayList();
			ArrayList errors = new ArrayList();
			foreach(string part in text.Split(';', ','))
			{
				string name = part.Trim();
				if(name.Length == 0)
					continue;

				DomainEntityInfo[] matches = searcher.SearchUsersAndGroups(name, searchEntities);
				DomainEntityInfo match = null;
				foreach(DomainEntityInfo info in matches)
				{
					if(string.Compare(info.AccountName, name, true) == 0 || string.Compare(info.Name, name, true) == 0)
					{
						match = info;
						break;
					}
				}
				if(match == null && matches.Length == 1)
					match = matches[0];

				if(match != null)
				{
					if(!found.Contains(match))
						found.Add(match);
				}
				else if(matches.Length == 0)
					errors.Add(string.Format("'{0}' was not found.", name));
				else
					errors.Add(string.Format("'{0}' matches more than one name.", name));
			}

			parsedEntities = (DomainEntityInfo[])found.ToArray(typeof(DomainEntityInfo));
			errorMessage = errors.Count > 0 ? string.Join(" ", (string[])errors.ToArray(typeof(string))) : null;
			if(errorMessage != null && showErrors)
				MessageBox.Show(owner, errorMessage, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return errorMessage == null;
		}

		/// <summary>
		/// The entities found (parsing the text first if Parse has not been called); names that
		/// match no single entity are left out.
		/// </summary>
		public DomainEntityInfo[] GetParsedEntities()
		{
			if(parsedEntities == null)
				Parse(null, null, false);
			return parsedEntities;
		}

		/// <summary>
		/// The entities found, written back as text in their own spelling.
		/// </summary>
		public string CheckedEntitiesText
		{
			get
			{
				DomainEntityInfo[] entities = GetParsedEntities();
				string[] names = new string[entities.Length];
				for(int i = 0; i < names.Length; i++)
					names[i] = entities[i].Name;
				return string.Join("; ", names);
			}
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
		}
	}
}
