using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// An subidentifier based on a string.
	/// </summary>
	public class StringIdDeviceInterface : ISubIdDeviceInterface
	{
        /// <summary>
        /// The key is fixed at construction, so the hash code stays stable while an instance sits
        /// in a hash-based collection.
        /// </summary>
        private string m_subKey;

        /// <summary>
        /// Creates a new string identifier based sub identifier.
        /// </summary>
        /// <param name="subKey">The sub key.</param>
        public StringIdDeviceInterface(string subKey)
        {
            m_subKey = subKey;
        }

        /// <summary>
        /// Gets the sub key.
        /// </summary>
        /// <value>The sub key.</value>
        public string SubKey
        {
            get { return m_subKey; }            
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"></see> to compare with the current <see cref="T:System.Object"></see>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Comparing exact runtime types keeps equality symmetric: a subclass instance never
            // equals a base instance even when the keys match.
            if (obj.GetType() != this.GetType())
                return false;
            
            StringIdDeviceInterface castObj = (StringIdDeviceInterface)obj;
            // String equality is ordinal and case-sensitive; two null keys also compare equal.
            return castObj.m_subKey == m_subKey;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"></see>.
        /// </returns>
        public override int GetHashCode()
        {
            // A null key makes this throw, even though Equals tolerates null keys, so null-keyed
            // instances cannot be used as dictionary keys.
            return m_subKey.GetHashCode();
        }
	}


    /// <summary>
    /// A generic read-only collection of <see cref="ISubIdDeviceInterface">device subidentifier</see> objects.
    /// </summary>
    /// <seealso cref="ISubIdDeviceInterface"/>
    public class SubIdDeviceInterfaceCollection : ReadOnlyCollection<ISubIdDeviceInterface>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubIdDeviceInterfaceCollection"/> class 
        /// that is a read-only wrapper around the specified list.
        /// </summary>
        /// <param name="subIdDeviceInterfaces">The subidentifier device interfaces to wrap.</param>
        public SubIdDeviceInterfaceCollection(IList<ISubIdDeviceInterface> subIdDeviceInterfaces) : base(subIdDeviceInterfaces)
        {
        }

        /// <summary>
        /// An empty collection of <see cref="ISubIdDeviceInterface">device subidentifiers.</see>
        /// </summary>
        public static readonly SubIdDeviceInterfaceCollection Empty = new SubIdDeviceInterfaceCollection(new ISubIdDeviceInterface[0]);
    }

 
}
