using System;

namespace GaltaVan.DataSets
{
    /// <summary>
    /// The <see cref="RootReferenceInvalidException"/> is thrown when a root value
    /// in a DataSet is replaced with a new root value, and thus invalidates references 
    /// that use the previous root.
    /// </summary>
    public class RootReferenceInvalidException : System.Exception
    {
        /// <summary>
        /// Creates an exception with a specific exception message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public RootReferenceInvalidException(string message) :
            base(message)
        { }

        /// <summary>
        /// Creates an exception.
        /// </summary>
        public RootReferenceInvalidException()
        { }

        /// <summary>
        /// Creates an exception with a specific exception message and
        /// a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public RootReferenceInvalidException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
