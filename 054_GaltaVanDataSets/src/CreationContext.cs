/*
 * A ReadContext that also carries the value client, server and creation listener and builds a path
 * for each sub-context, so that each created value can be reported to the listener with its full
 * path.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.DataSets
{
    public class CreationContext : ReadContext
    {
        internal string FullPath
        {
            get { return BasePath; }
        }

        internal ValueClient valueClient;
        internal ValueID id;
        internal ValueServer valueServer;
        internal IValueCreationListener creationListener;

        /// <summary>
        /// Example: base "a" with key "b" gives "a.b", key "[2]" gives "a[2]", and an empty base
        /// gives the key alone. The id field is not copied.
        /// </summary>
        protected override CreationContext createSubContext(String key)
        {
            CreationContext sub = new CreationContext();
            if (basePath != null)
            {
                if (basePath.Length > 0)
                {
                    if (key.Length > 1 && key[0] == '[')
                    {
                        sub.basePath = basePath + key;
                    }
                    else
                    {
                        sub.basePath = basePath + '.' + key;
                    }
                }
                else
                    sub.basePath = key;
            }

            sub.valueClient = valueClient;
            sub.valueServer = valueServer;
            sub.creationListener = creationListener;
            return sub;
        }

        /// <summary>
        /// Does nothing when no listener is set.
        /// </summary>
        public void Created(Value val, IntEx assignedId)
        {
            if (creationListener != null)
            {
                creationListener.Created(val, FullPath, assignedId);
            }
        }
    }
}
