/*
 * Keeps an ordered list of name-to-id pairs, looks up an id by name, and writes the list to a
 * buffer and reads it back. streamTo writes a count followed by each name and id in turn, and
 * readFrom clears the list and rebuilds it through addFunction by reading that same layout, so the
 * two methods must change together.
 */
using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class FunctionIdDatabase
	{
		private class FunctionInfo
		{
			internal string name;
			internal int id;
		}

		/** Array of function infos. */
		private ArrayList functionInfos = new ArrayList();

		internal FunctionIdDatabase()
		{
		}

		internal void addFunction(string name, int id)
		{
			FunctionInfo tmpFunction = new FunctionInfo();
			tmpFunction.name = name;
			tmpFunction.id = id;

			functionInfos.Add(tmpFunction);
		}

		private FunctionInfo getFunctionAt(int index)
		{
			return (FunctionInfo) functionInfos[index];
		}

		internal int getIdFunction(string name)
		{
			for (int i = 0; i < functionInfos.Count; i++)
			{
				FunctionInfo tmpFunction = getFunctionAt(i);

				// Linear scan where the first match wins when a name was added twice; name must
				// not be null, and a missing name returns 0, the same as a registered id of 0.
				if (name.Equals(tmpFunction.name))
				{
					return tmpFunction.id;
				}
			}

			return 0;
		}


		public void streamTo(GaltaVan.Com.BuildBuffer buildBuffer)
		{
			buildBuffer.appendInt32(functionInfos.Count);

			for (int i = 0; i < functionInfos.Count; i++)
			{
				FunctionInfo tmpFunction = getFunctionAt(i);

				buildBuffer.appendString(tmpFunction.name);
				buildBuffer.appendInt32(tmpFunction.id);
			}
		}

		public void readFrom(GaltaVan.Com.ExtractBuffer extractBuffer)
		{
			functionInfos.Clear();

			int count = extractBuffer.readInt32();

			for (int i = 0; i < count; i++)
			{
				string name = extractBuffer.readString();
				int id = extractBuffer.readInt32();

				addFunction(name, id);
			}
		}
	}
}
