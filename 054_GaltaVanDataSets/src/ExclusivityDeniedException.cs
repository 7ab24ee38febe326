/*
 * An exception with no data beyond Exception's; the protected SerializationInfo constructor lets
 * it be deserialized, as its [Serializable] mark expects.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;
using System.Runtime.Serialization;

namespace GaltaVan.DataSets
{
	[Serializable]
	public class ExclusivityDeniedException : Exception
	{
        public ExclusivityDeniedException() : base() { }

        public ExclusivityDeniedException(string message)
            : base(message)
        {
        }

        protected ExclusivityDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
