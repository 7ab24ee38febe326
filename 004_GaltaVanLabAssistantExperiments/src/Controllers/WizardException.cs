using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
/// <summary>
/// Represents an exception in the <see cref="BaseWizardController">BaseWizardController</see> or related classes.
/// </summary>
[Serializable]
public class WizardException : ApplicationException
{
    /// <summary>
    /// Initializes a new instance of the WizardException class.
    /// </summary>
    public WizardException() {}
    /// <summary>
    /// Initializes a new instance of the WizardException class with a supplied message.
    /// </summary>
    /// <param name="msg">The message.</param>
    public WizardException(string msg) : base(msg) {}
    /// <summary>
    /// Initializes a new instance of the WizardException class with a suppied message and inner exception.
    /// </summary>
    /// <param name="msg">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public WizardException(string msg, Exception innerException) : base(msg, innerException) {}
    /// <summary>
    /// Initializes a new instance of the WizardException class with serialized data.
    /// </summary>
    /// <param name="info">The serialization info.</param>
    /// <param name="context">The streaming context.</param>
    protected WizardException
        (SerializationInfo info,
        StreamingContext context) : base (info, context) {}
}
}
