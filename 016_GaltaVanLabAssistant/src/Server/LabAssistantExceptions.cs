/*
 * Defines the server's exception hierarchy: a base type that carries a message and an inner
 * exception, and two subclasses that add only their own type.
 */
using System;

namespace GaltaVan.LabAssistant.Server
{
    public class LabAssistantException : Exception
    {
        public LabAssistantException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ProgrammingException : LabAssistantException
    {
        public ProgrammingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// With no access modifier this class is internal, unlike the two public types above.
    /// </summary>
    class ExperimentAlreadyRunningException : LabAssistantException
    {
        public ExperimentAlreadyRunningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
