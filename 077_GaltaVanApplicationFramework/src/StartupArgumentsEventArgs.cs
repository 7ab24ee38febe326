using System;
using System.Collections.Generic;

namespace GaltaVan.ApplicationFramework
{
    public delegate void StartupArgumentsEventHandler(object source, StartupArgumentsEventArgs e);

    /// <summary>
    /// The arguments of a start of the application: NewInstance for the start of this process,
    /// otherwise a later start whose arguments were handed to the instance already running.
    /// </summary>
    [Serializable]
    public class StartupArgumentsEventArgs : EventArgs
    {
        private readonly List<string> arguments;
        private readonly bool newInstance;

        public StartupArgumentsEventArgs(string[] arguments, bool newInstance)
        {
            this.arguments = new List<string>(arguments);
            this.newInstance = newInstance;
        }

        public List<string> Arguments
        {
            get { return arguments; }
        }

        public bool NewInstance
        {
            get { return newInstance; }
        }
    }
}
