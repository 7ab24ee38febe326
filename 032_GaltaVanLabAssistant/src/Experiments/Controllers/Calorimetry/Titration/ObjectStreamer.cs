/*
 * Compresses an object sequence into a table of distinct objects plus one index per position, and
 * can expand it again. ObjectStreamer collects entries between Begin and End, storing each
 * distinct non-null object once in order of first appearance and recording -1 for null.
 * ObjectStream holds the two resulting arrays and answers lookups by original or compressed
 * position. Stream runs the whole Begin, Add, End cycle over an array.
 */
using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
	internal class ObjectStreamer
	{
		private IntVector indexObjects = new IntVector();

		private ArrayList objects = new ArrayList();

		/// <summary>
		/// Hashtable compares keys with Equals and GetHashCode, so equal but distinct objects share
		/// one entry.
		/// </summary>
		private Hashtable objectHash = new Hashtable();

		public ObjectStreamer()
		{
		}

		/// <summary>
		/// This must run before each new sequence, because all three collections otherwise keep
		/// entries from the previous one.
		/// </summary>
		public void Begin()
		{
			indexObjects.Clear();
			objects.Clear();
			objectHash.Clear();
		}

		public void Add(Object obj)
		{
			if (obj==null)
			{
				indexObjects.Add(-1);
				return;
			}
			// Example: adding a, b, a, null yields the indices 0, 1, 0, -1 and the objects a, b.
			CInteger indexObj = (CInteger) objectHash[obj];
			if (indexObj==null)
			{
				indexObj = new CInteger(objects.Count);
				objects.Add(obj);
				objectHash.Add(obj,indexObj);
			}
			indexObjects.Add(indexObj.intValue());
		}

		public ObjectStream End()
		{
			int[] indexObjectsArray = indexObjects.ToArray();
			Object[] objectsArray = (Object[]) objects.ToArray(typeof(Object));
			return new ObjectStream(indexObjectsArray,objectsArray);
		}

		public ObjectStream Stream(Object[] array)
		{
			Begin();
			for (int i=0; i<array.Length; i++)
			{
				Add(array[i]);
			}
			return End();
		}


		public static ObjectStream StaticStream(Object[] array)
		{
			ObjectStreamer os = new ObjectStreamer();
			return os.Stream(array);
		}
	}


	[Serializable]
	public struct ObjectStream
	{
		private int[] indexObjects;
		private Object[] objects;

		public ObjectStream(int[] indexObjects,Object[] objects)
		{
			this.indexObjects = indexObjects;
			this.objects = objects;
		}


		public int UncompressedCount
		{
			get 
			{ 
				return indexObjects.Length;
			}
		}

		public int GetIndex(int indexUncompressed)
		{
			return indexObjects[indexUncompressed];
		}

		public Object GetObjectUncompressed(int indexUncompressed)
		{
			int indexCompressed = indexObjects[indexUncompressed];
			if (indexCompressed<0)
				return null;
			return objects[indexCompressed];
		}


		public int CompressedCount
		{
			get 
			{ 
				return objects.Length;
			}
		}

		public Object GetObjectCompressed(int indexCompressed)
		{
			return objects[indexCompressed];
		}


		/// <summary>
		/// type must be a reference type so that the created array can be cast to Object[];
		/// positions with index -1 stay null.
		/// </summary>
		public Object[] Uncompress(Type type)
		{
			Object[] array = (Object[]) System.Array.CreateInstance(type,indexObjects.Length);
			for (int i=0; i<indexObjects.Length; i++)
			{
				int indexCompressed = indexObjects[i];
				if (indexCompressed<0)
					array[i] = null;
				else
					array[i] = objects[indexCompressed];
			}
			return array;
		}
		

	}
	

}
