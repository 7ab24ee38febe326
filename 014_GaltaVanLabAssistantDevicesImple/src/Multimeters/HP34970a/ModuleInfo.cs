/*
 * A fixed catalog of three plug-in module kinds, each with an id, a display name and a channel
 * count. Lookups scan the static array and return the first match, or null when nothing matches.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public sealed class ModuleInfo
	{
		public const int NONE = -1;
		public const int HP34901A = 0;
		public const int HP34902A = 1;
		public const int HP34903A = 2;

		/// <summary>
		/// The comparison is case-sensitive. A null name returns null because Equals(null) is
		/// false.
		/// </summary>
		public ModuleInfo getModule(String name)
		{
			for (int i = 0; i < modules.Length; i++)
			{
				if (modules[i].getName().Equals(name))
					return modules[i];
			}
			return null;
		}

		/// <summary>
		/// NONE (-1) matches no entry, so looking it up returns null.
		/// </summary>
		public ModuleInfo getModule(int id)
		{
			for (int i = 0; i < modules.Length; i++)
			{
				if (modules[i].getModuleId() == id)
					return modules[i];
			}
			return null;
		}

		private static ModuleInfo[] modules = new ModuleInfo[] { new ModuleInfo(HP34901A, "HP 34901A", 22), new ModuleInfo(HP34902A, "HP 34902A", 16), new ModuleInfo(HP34903A, "HP 34908A", 40) };

		public ModuleInfo[] getModules()
		{
			// Returns the shared static array itself, so any change a caller makes alters the
			// catalog for everyone.
			return modules;
		}

		private int moduleId;
		private String name;
		private int nChannels;

		private ModuleInfo(int moduleId, String name, int nChannels)
		{
			this.moduleId = moduleId;
			this.name = name;
			this.nChannels = nChannels;
		}

		public int getModuleId()
		{
			return moduleId;
		}

		public String getName()
		{
			return name;
		}

		public int getNumChannels()
		{
			return nChannels;
		}
	}
}
