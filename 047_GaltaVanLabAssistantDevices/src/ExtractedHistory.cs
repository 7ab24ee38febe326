/*
 * Names one extracted history by key and name, and holds either a direct Value or an ExternalValue
 * reference, depending on which constructor was used.
 */
using System;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public sealed class ExtractedHistory
	{
		private string key;
		private string name;
		private ExternalValue externalValue;
		private Value value;

		/// <summary>
		/// Each constructor sets only one of externalValue and value and leaves the other null; any
		/// null argument throws ArgumentNullException.
		/// </summary>
		public ExtractedHistory(string key, string name, ExternalValue externalValue)
        {
            if (key == null || name == null || externalValue == null)
            {
                throw new ArgumentNullException("Cannot supply null values for key, name or externalValue");
            }
            this.key = key;
            this.name = name;
            this.externalValue = externalValue;
        }

        public ExtractedHistory(string key, string name, Value value)
        {
            if (key == null || name == null || value == null)
            {
                throw new ArgumentNullException("Cannot supply null values for key, name or externalValue");
            }
            this.key = key;
            this.name = name;
            this.value = value;
        }

		public string Key
		{
			get{ return key; }
		}

		public string Name
		{
			get{ return name; }
		}

		/// <summary>
		/// A direct value wins. Otherwise the external reference is resolved through
		/// GetReferencedValue(false) on every read.
		/// </summary>
		public Value HistoryValue
		{
			get
			{
				if (value != null)
				{
					return value;
				}
				else if (externalValue != null)
				{
					return externalValue.GetReferencedValue(false);
				}
				return null;
			}
		}

		public ExternalValue ExternalHistoryValue
		{
			get{ return externalValue; }
		}
	}
}
