/*
 * Holds a fixed list of CommandData entries for a command set. Its constructors and add overloads
 * append to one private list, and commands and ids are turned into data through UICommandManager.
 * GetEntries hands out a new array each time, so callers cannot change the list. SetDefault marks
 * one entry as default by replacing the entries it changes with clones.
 */
using System.Collections.Generic;

namespace GaltaVan.UI
{
    /// <summary>A command set whose entries are added once, by command, by id or with their data.</summary>
    public class StaticCommandSet : CommandSet
    {
        /// <summary>
        /// Entries keep the order in which they were added, and duplicates are kept.
        /// </summary>
        private readonly List<CommandData> entries = new List<CommandData>();

        public StaticCommandSet()
            : base(null)
        {
        }

        public StaticCommandSet(string id)
            : base(id)
        {
        }

        public StaticCommandSet(string id, int position)
            : base(id, position)
        {
        }

        public StaticCommandSet(string id, params CommandData[] entries)
            : base(id)
        {
            add(entries);
        }

        public StaticCommandSet(params CommandData[] entries)
            : base(null)
        {
            add(entries);
        }

        public StaticCommandSet(params UICommand[] commands)
            : base(null)
        {
            add(commands);
        }

        public void add(CommandData data)
        {
            entries.Add(data);
        }

        public void add(params CommandData[] data)
        {
            entries.AddRange(data);
        }

        public void add(UICommand command)
        {
            // A command is stored as the data the manager gives for it.
            entries.Add(UICommandManager.getCommandData(command));
        }

        public void add(params UICommand[] commands)
        {
            foreach (UICommand command in commands)
                add(command);
        }

        /// <summary>Adds the command (or set) of that id with its default data.</summary>
        public void add(string id)
        {
            entries.Add(UICommandManager.getCommandData(id));
        }

        public void add(params string[] ids)
        {
            foreach (string id in ids)
                add(id);
        }

        protected override CommandData[] GetEntries()
        {
            // Callers get a copy; changes to the returned array never reach the list.
            return entries.ToArray();
        }

        /// <summary>Makes the entry of that command the default one of the set and no other.</summary>
        protected void SetDefault(UICommand command)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                // Commands are compared by reference. If the same command is entered twice, both
                // entries become default.
                bool isDefault = entries[i].getCommand() == command;
                if (entries[i].IsDefaultCommand != isDefault)
                {
                    // Only entries whose flag must change are cloned, and the clone replaces the
                    // entry so the object that was added is left as it was.
                    entries[i] = entries[i].Clone();
                    entries[i].setDefaultCommand(isDefault);
                }
            }
        }
    }
}
