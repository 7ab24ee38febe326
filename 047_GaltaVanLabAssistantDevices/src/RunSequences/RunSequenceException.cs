using System;
using GaltaVan.LabAssistant.Resources;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    /// <summary>
    /// Exception thrown when a run sequence contains errors
    /// </summary>
    [Serializable()]
    public class RunSequenceException : Exception
    {
        /// <summary>
        /// The errors that was found in the run sequence
        /// </summary>
        private SerializedValidationErrors m_errors;

        /// <summary>
        /// Creates a new RunSequenceException with the specified 
        /// validation errors.
        /// </summary>
        /// <param name="errors">The validation errors.</param>
        public RunSequenceException(SerializedValidationErrors errors)
        {
            // Errors is never null after these constructors, so callers can enumerate it without a
            // check.
            m_errors = (errors != null ? errors : new SerializedValidationErrors());
        }

        /// <summary>
        /// Creates a new RunSequenceException with the specified message
        /// and validation errors.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="errors">The errors.</param>
        public RunSequenceException(string message, SerializedValidationErrors errors)
            : base(message)
        {
            m_errors = (errors != null ? errors : new SerializedValidationErrors());
        }

        /// <summary>
        /// Creates a new RunSequenceException with the specified message
        /// and no validation errors.
        /// </summary>
        /// <param name="message">The message.</param>        
        public RunSequenceException(string message) : this(message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RunSequenceException"/> class.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <param name="context">The context.</param>
        protected RunSequenceException(
            SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must match the one written in GetObjectData, or deserialization fails.
            m_errors = (SerializedValidationErrors)info.GetValue(
                "validationErrors",
                typeof(SerializedValidationErrors));
        }

        /// <summary>
        /// Gets the object data.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        public override void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            // The base data must be written as well, or the message and stack trace are lost when
            // crossing a serialization boundary.
            base.GetObjectData(info, context);
            info.AddValue("validationErrors", m_errors);
        }

        /// <summary>
        /// Gets the validation errors.
        /// </summary>
        /// <value>The errors.</value>
        public SerializedValidationErrors Errors
        {
            get { return m_errors; }
        }
    }
}
