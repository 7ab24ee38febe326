namespace GaltaVan.LabAssistant.Report {

	using System;
	using System.Collections;

	/// <summary>
	///		Context for name administration and administration of handled names.
	/// </summary>
	public class NamingContext: Context
	{
		private NamingContext link=null;
		private Hashtable hashtable=new Hashtable();
		private Privacy privacy=new Privacy();

		/// <summary>
		///		Constructor.
		/// </summary>
		public NamingContext() {
		}

		/// <summary>
		///		Constructor.
		/// </summary>
		public NamingContext(NamingContext link) {
			this.link=link;
		}

		/// <summary>
		///		Gets the linked context
		/// </summary>
		public NamingContext Link {
			get {
				return this.link;
			}
		}

		/// <summary>
		///		Determins if a name has been allocated in this or a linked context.
		/// </summary>
		public bool exists(string name) {
			// Only the key is checked here, so a name counts as taken here or in any ancestor
			// context.
			if (hashtable[name]!=null)
				return true;

			return link!=null 
				&& link.exists(name);
		}

		/// <summary>
		///		Gets the handled name for the given name.
		/// </summary>
		public HandledName getHandledName(string name) {
			if (name==null) {
				return null;
            }

			HandledName handledName=(HandledName) hashtable[name];

			if (handledName!=null)
				return handledName;

			if (link!=null) {
				HandledName linkedName=link.getHandledName(name);
				if (linkedName!=null)
					handledName=new HandledName(linkedName,privacy);
			}
			if (handledName==null)
				handledName=new HandledName(name,privacy);

			hashtable[name]=handledName;

			return handledName;
		}

		/// <summary>
		///		Gets a unique name based on a basename
		/// </summary>
		private string getUniqueName(string baseName) {
			// Numbering starts at 1 with no separator, so base "Plot" gives "Plot1", "Plot2" and
			// so on. The loop has no upper bound.
			for(int i=1; ; i++) {
				string name=baseName + i;
				if (!exists(name))
					return name;
			}
		}

		/// <summary>
		///		Creates a handled unique name.
		/// </summary>
		public HandledName createUniqueName(string baseName) {
			string uniqueName=getUniqueName(baseName);
			return getHandledName(uniqueName);
		}

		/// <summary>
		///		Reassigns a unique name.
		/// </summary>
		public void ReassignUniqueName(HandledName handledName, string basename) {
            // The link is broken first so renaming does not affect the name object in the outer
            // context.
            handledName.breakLink();
            string uniqueName=getUniqueName(basename);
            handledName.setName(uniqueName);
			// The old key is left in the table; Flush skips entries whose key no longer matches
			// the name.
			hashtable[uniqueName]=handledName;
		}

		/// <summary>
		///		Flushes all new named objects into the linked context
		/// </summary>
		public void Flush() {
			if (link==null)
				return;
			foreach(string name in hashtable.Keys) {
				HandledName handledName=(HandledName) hashtable[name];
				// Stale entries left by a rename are skipped so only current names are pushed to
				// the link.
				if (!name.Equals(handledName.Name))
					continue;
				// Linked names are frozen rather than copied, since the outer context already
				// holds the original.
				if (handledName.IsLinked)
					handledName.FreezeLink();
				else
					link.hashtable[handledName.Name]=handledName;
			}
		}


        /// <summary>
        ///		Privacy level class
        /// </summary>
        internal class Privacy {
            internal Privacy() {
            }
        }
    }

}
