/*
 * Two helpers for reading datasets. FilteredDataSetType reads an ordinary DataSet but hands it a
 * KeyFilter. ThreadReadContext keeps a per-thread depth of nested reads and a list of handlers
 * that run once the outermost read completes. HeadedValue's file and stream readers call ReadBegun
 * before a read and exactly one of ReadComplete or ReadFailed after it, so the depth stays
 * balanced.
 */
using System;
using System.Collections.Generic;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
    public class FilteredDataSetType : DataType
    {
        private KeyFilter keyFilter;

        /// <summary>
        /// Built only inside this assembly; HeadedValue creates one whenever a key filter is given.
        /// </summary>
        internal FilteredDataSetType(KeyFilter keyFilter) : base("dataset", 2) {
            this.keyFilter = keyFilter;
        }

        protected internal override Value readValue(DatasetInputStream input, CreationContext context) {
            // The DataSet is built under the ordinary DataSetType, so only the key filter differs
            // from an unfiltered read.
            return new DataSet(DataSetType.getType(), input, context, keyFilter);
        }
    }


	public class ThreadReadContext
	{
        /// <summary>
        /// ThreadStatic gives each thread its own list and depth, starting as null and 0.
        /// </summary>
        [ThreadStatic]
        private static List<EventHandler> s_listeners;

        [ThreadStatic]
        private static int s_readDepth;

        public static void ReadBegun()
        {
            ++s_readDepth;
        }

        public static void ReadComplete()
        {
            --s_readDepth;
            if (s_readDepth == 0)
            {
                // The list is cleared before the handlers run, so a handler that subscribes again
                // starts a new list, and the loop keeps going until a round adds none.
                while (s_listeners != null)
                {
                    EventHandler[] handlers = s_listeners.ToArray();
                    s_listeners = null;
                    for (int i = 0; i < handlers.Length; ++i)
                    {
                        handlers[i](null, EventArgs.Empty);
                    }
                }
            }
        }

        public static void ReadFailed()
        {
            --s_readDepth;
            // Drops every pending handler, including those added by outer reads that are still
            // running, and none of them is called.
            s_listeners = null;
        }

        public static bool IsBeingRead
        {
            get { return s_readDepth > 0; }
        }

        public static event System.EventHandler OnReadComplete
        {
            add
            {
                // The list is created on the first subscription and dropped again after each
                // dispatch or failed read.
                if (s_listeners == null)
                    s_listeners = new List<EventHandler>();

                s_listeners.Add(value);
            }
            remove
            {
                if (s_listeners != null)
                    s_listeners.Remove(value);
            }
        }
	}
}
