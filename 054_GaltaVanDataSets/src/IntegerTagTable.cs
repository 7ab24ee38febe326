using System;
using System.Collections;

using GaltaVan.Util;

namespace GaltaVan.DataSets
{
  /// <summary> Mechanism that keeps track of id's for objects that we need to have references
  /// to but that we can not have references to.
  /// </summary>
	class IntegerTagTable
	{
		/// <summary>
		/// Ids run from 1 to 0x3FFFFFFF, so 0 is free to mean "no id" in getTag.
		/// </summary>
		private IdBag        idBag             = new IdBag (1, 0x3FFFFFFF);
		private IntHashtable tagToObjectHashtable  = new IntHashtable ();
		private Hashtable    objectToTagHashtable = new Hashtable ();

    /// <summary> Empties the table. </summary>
		public void flush ()
		{
			idBag                 = new IdBag (1, 0x3FFFFFFF);
			tagToObjectHashtable  = new IntHashtable ();
			objectToTagHashtable  = new Hashtable ();
		}

    /// <summary> Allocates an id for the given object. </summary>
    /// <returns> The newly allocated id. </returns>
		public int allocateTag (object _object)
		{
			// Both maps are updated together so lookups in either direction agree. Allocating
			// again for an object that already has an id replaces its entry in
			// objectToTagHashtable, but the old id still maps to the object in
			// tagToObjectHashtable.
			int tag = idBag.getId ();
			objectToTagHashtable[_object] = new CInteger (tag);
			tagToObjectHashtable[tag]     = _object;
			return (tag);
		}

    /// <summary> Assigns an already allocated id to the given object. </summary>
    /// <param name="tag"> Id for the object. </param>
    public void assignTag (object _object, int tag)
    {
		  objectToTagHashtable[_object] = new CInteger (tag);
		  tagToObjectHashtable[tag]     = _object;
    }

    /// <summary> Get the id of the object. 0 is returned if the object has no id. </summary>
    /// <param name="_object"> Object to find </param>
    /// <returns> Id of the
    /// object <code>_object</code> </returns>
		public int getTag (object _object)
		{
		  CInteger tag = (CInteger) objectToTagHashtable[_object];
			if (tag != null)
				return (tag.intValue ());
		  return 0;
		}

		public object getObject (int tag)
		{
			object _object = tagToObjectHashtable[tag];
			return (_object);
		}
	}
}
