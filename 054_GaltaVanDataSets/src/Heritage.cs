/*
 * Parses a colon-separated chain of type names and answers membership queries on it. A name with
 * no colon keeps no list and acts as a single element. Otherwise each segment becomes an entry,
 * empty ones included, so "a::b" gives "a", "", "b". Equality and hashing compare only the full
 * original string.
 */
using System;
using System.Collections;

namespace GaltaVan.DataSets {

	public class Heritage
	{
		private ArrayList heritage;
		private string fullName;
		
		public Heritage(string fullName)
		{
			this.fullName = fullName;
			int idIndex = fullName.IndexOf(':');
			if(idIndex >= 0) {
				this.heritage = new ArrayList();
				int start = 0;
				while (true) {
					int end = fullName.IndexOf (':', start);
					if (end < 0)
						break;
					string elem = fullName.Substring (start, end-start);
					heritage.Add (elem);
					start = end+1;
				}
				string last = fullName.Substring (start);
				heritage.Add (last);
			}
		}

		public string getSuperclassType (int index) {
			// Without a colon the index is ignored and the whole name is returned.
			if (heritage == null) return fullName;
			return (string) (heritage[index]);
		}

		/** Is this instance of the class given? */
		public bool isInstanceOf (string typeName) {
			if (heritage == null) return fullName.Equals(typeName);
			for (int i = 0; i < heritage.Count; i++) {
				string elem = (string) heritage[i];
				if (elem.Equals (typeName))
					return true;
			}
			return false;
		}
		public int getHeritageSize () {
			if (heritage == null) return 1;
			return heritage.Count;
		}

		public static Boolean IsInstanceOf (Heritage heritage, string typeName) {
			// A null heritage is an instance of nothing.
			if (heritage == null)
				return false;
			return heritage.isInstanceOf (typeName);
		}

		internal void WriteTo (DatasetOutputStream output) {
			if (heritage == null) {
				output.writeToken (fullName);
			}
			else {
				for (int i = 0; i < heritage.Count; i++) {
					string elem = (string)heritage[i];
					// Writing ":" tokens between segments reproduces the original chain in order.
					if (i > 0) output.writeToken (":");
					output.writeToken (elem);
				}
			}
		}

		#region Methods

		public override bool Equals (object obj) {
			if (!(obj is Heritage)) return false;
			Heritage val = (Heritage) obj;
			return fullName.Equals (val.fullName);
		}

		public override int GetHashCode () {
			return fullName.GetHashCode ();
		}
		#endregion
	}
}
