using System;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.DataSets
{
    /// <summary>
    /// Class that deals with path string constructs in a dataset.
    /// </summary>
	public class ValuePathDiver
	{
		/// <summary>
		/// Returns the lowest index of any character of chs at or after start, or -1 if none
		/// occurs.
		/// </summary>
		private static int IndexOfOneOf(System.String str, System.String chs, int start)
		{
			int chsLen = chs.Length;
			
			int index = - 1;
			for (int i = 0; i < chsLen; i++)
			{
				int cIndex = str.IndexOf(chs[i], start);
				if (cIndex >= 0)
				{
					if (index < 0 || cIndex < index)
						index = cIndex;
				}
			}
			
			return index;
		}
		
		/// <summary> Calculates the length of the first token.</summary>
		public static int ExtractFirstKey(System.String path, int start)
		{
			if (path == null)
				return 0;
			
			int pathLen = path.Length;
			
			// An instance key is a special case [key]
			if (start < pathLen && path[start] == '[')
			{
				int indexOfBracket = path.IndexOf(']', start);
				if (indexOfBracket < 0)
					return pathLen - start;
				return indexOfBracket + 1 - start;
			}
			
			int seperatorIndex = IndexOfOneOf(path, ".[", start);
			if (seperatorIndex < 0)
				return (path.Length - start);
			
			// Foura qutoed string should be placed between quotes
			int firstQuoteIndex = path.IndexOf('\"', start);
			int fromIndex = firstQuoteIndex;
			
			// The loop only runs while a quote opens before the current separator. A quote without
			// a closing quote throws.
			while (firstQuoteIndex >= 0 && firstQuoteIndex < seperatorIndex)
			{
				// Ignore the separators between here and the quotes
				fromIndex = firstQuoteIndex + 1;
				int endQuoteIndex = path.IndexOf('\"', fromIndex);
				if (endQuoteIndex < 0)
					throw new System.ArgumentException("Quote not ended");
				
				fromIndex = endQuoteIndex + 1;
				
				// If the last token ends with an quoted string ...
				seperatorIndex = IndexOfOneOf(path, ".[", fromIndex);
				if (seperatorIndex < 0)
					return (path.Length - start);
				
				firstQuoteIndex = path.IndexOf('\"', fromIndex);
			}
			
			return seperatorIndex - start;
		}

		/// <summary> Calculates remainder, after first token is found, as substring from path.
		/// May return null if there is no remainder.</summary>
		public static String GetAllButFirstKey(String path, int start)
		{
			int firstKeyLength = ExtractFirstKey(path, start);
			int pathLen = path.Length;
			
			if (start + firstKeyLength >= pathLen)
				return null;
			
			int restIndex = start + firstKeyLength;
			// Only a '.' is skipped; a '[' stays and starts the next key.
			if (path[restIndex] == '.')
				++restIndex;
			
			return path.Substring(restIndex, pathLen - restIndex);
		}
		
        /// <summary>
        /// Walks keys from start and returns the length of the last one. Each step skips a '.'
        /// separator; a '[' stays and starts the next key.
        /// </summary>
        internal static int ExtractLastKey(string path, int start)
        {
            int lastKeyIndex = start;
            int pathLen = path.Length;
            while (true)
            {
                int lastKeyLen = ExtractFirstKey(path, lastKeyIndex);
                if (lastKeyIndex + lastKeyLen >= pathLen)
                {
                    // Last key
                    return pathLen - lastKeyIndex;
                }
                else
                {
                    // Advance by lastkeylen and remove trailing '.'
                    lastKeyIndex += lastKeyLen;
                    if (path[lastKeyIndex] == '.')
                        ++lastKeyIndex;
                }
            }
        }

        internal static String GetLastKey(String path, int start)
        {
            int len = ExtractLastKey(path, start);
            int pathLen = path.Length;
            return path.Substring(pathLen - len, len);
        }

        public static String GetLastKey(String path)
        {
            return GetLastKey(path, 0);
        }

        internal static String GetAllButLastKey(String path, int start)
        {
            int lastKeyLength = ExtractLastKey(path, start);
            int pathLen = path.Length;

            // Returns null when the whole path is one key. The prefix always begins at index 0,
            // not at start.
            if (lastKeyLength >= pathLen - start)
                return null;

            int prefixEnd = pathLen - lastKeyLength;
            if (path[prefixEnd - 1] == '.')
                --prefixEnd;
            return path.Substring(0, prefixEnd);
        }

        private static Value GetLocalValue(Value parent, string path, int keyStart, int keyLength, bool autolock)
        {
            if (parent is ValueParentValue)
            {
                ValueParentValue parentValue = (ValueParentValue)parent;
                Value resultValue = parentValue.InternalGetLocalValue(path, keyStart, keyLength, autolock);
                if (resultValue != null)
                    return resultValue;
            }

            string key;
            if (keyLength >= 0)
                key = path.Substring(keyStart, keyLength);
            else
                key = path.Substring(keyStart);
            // A ValueParentValue that found nothing only searches its children for keys beginning
            // with '$'. An empty key makes key[0] throw.
            if (key[0] != '$' && parent is ValueParentValue)
                return null;

            // NOTE: Do not forget that anonymous collections are allowed in a dataset
            foreach (NamedValue child in parent.Children)
            {
                if (child.Key.Equals(key))
                    return child.Value;
            }

            return null;
        }

        internal static Value GetLocalValue(Value parent, string path, int keyStart, int keyLength)
        {
            return GetLocalValue(parent, path, keyStart, keyLength, true);
        }

		/// <summary>
		/// Returns null when any part of the path is missing, where GetValue throws instead.
		/// </summary>
		internal static Value GetValueWeak(Value root, String path, int start, bool autolock)
		{
			// An empty path, or one already used up from start, names the root.
			if (path == null || path.Length - start == 0)
				return root;

            int firstKeyLength = ExtractFirstKey(path, start);

            Value value = GetLocalValue(root, path, start, firstKeyLength, autolock);
			
			int restIndex = start + firstKeyLength;
			
			if (restIndex >= path.Length)
				return value;
			
			if (value == null)
				return null;

            int valueStart = restIndex;
 			if (path[restIndex] == '.')
                valueStart++;
			
			return GetValueWeak(value, path, valueStart, autolock);
		}
		
		internal static Value GetValue(Value root, String path, int start)
		{
			if (path == null || path.Length - start == 0)
				return root;
			
            int firstKeyLength = ExtractFirstKey(path, start);

            Value value = GetLocalValue(root, path, start, firstKeyLength);
			
			int restIndex = start + firstKeyLength;
			
			// The message tells a missing last key ("Value not found") apart from a missing parent
			// key ("Path not found").
			if (restIndex >= path.Length)
            {
                if (value == null)
                    throw new DataSetException("Value not found: \"" + path + "\"");
                return value;
			}
			
			if (value == null)
				throw new DataSetException("Path not found: \"" + path + "\"");

            int valueStart = restIndex;
            if (path[restIndex] == '.')
                valueStart++;
			
			return GetValue(value, path, valueStart);
		}
		
		/// <summary> Returns the value from the specified path.</summary>
		/// <param name="root">The root Value object in the hierachy.
		/// </param>
		/// <param name="path">A string containing the path from root to the value in
		/// Dataset syntax.
		/// </param>
		public static Value GetValue(Value root, String path)
		{
			return GetValue(root, path, 0);
		}
		
		/// <summary> Helper function that appends to paths, possibly adding a separator '.', if the first
		/// path is not empty.
		/// </summary>
		public static System.String AppendPath(System.String path1, System.String path2)
		{
			if (path1.Length == 0)
				return path2;
			
			if (path2.Length == 0)
				return path1;
			
			return path1 + "." + path2;
		}
	}
}
