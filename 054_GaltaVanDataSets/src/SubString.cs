using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary> An optimized class describing a substring of a string.
	/// </summary>
	public class SubString:IHashCodedObject
	{
		private string str;
		private int start;
		private int length;
		
		private int calculatedHashcode;
		private string trimmedString;
		
		public SubString()
		{
			setString("");
		}
		public SubString(string str)
		{
			setString(str);
		}
		public void  setSubString(string str, int start, int end)
		{
			this.str = str;
			this.start = start;
			// Length is end minus start, so end is exclusive: (s, 2, 5) covers 3 characters.
			this.length = end - start;
			
			// The cached substring belongs to the old range and is rebuilt on demand.
			trimmedString = null;
			
			calculateHashcode();
		}
		
		/// <summary> Sets the string of this instance.
		/// </summary>
		public void  setString(string str)
		{
			setSubString(str, 0, str.Length);
		}
		
		/// <summary> Returns the string that this instance of SubString describes. This wstring may
		/// only be a subset of the actual string.
		/// </summary>
		public string getTrimmedString()
		{
			if (trimmedString == null)
			{
				trimmedString = str.Substring(start, length);
			}
			return trimmedString;
		}
		
		private void  calculateHashcode()
		{
			calculatedHashcode = 0;
			for (int i = 0; i < length; i++)
			{
				// The sum of character codes: "ab" gives 97 + 98 = 195. Anagrams share a hash, but
				// Equals still compares characters.
				calculatedHashcode += str[start + i];
			}
		}
		
		public override int GetHashCode()
		{
			return calculatedHashcode;
		}

		public override bool Equals(object _object)
		{
			if (!(_object is SubString))
				return false;
			SubString another = (SubString) _object;
			if (length != another.length)
				return false;
			return StringUtilities.regionMatches(str, start, another.str, another.start, length);
		}
		
		public int GetObjectHashCode()
		{
			// Identity hash, as opposed to GetHashCode, which follows content.
			return base.GetHashCode();
		}
	}
}
