/*
 * Gives an editor the current validation errors, whether validation is full or partial, and the
 * ErrorProvider that displays them.
 */
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	public enum ValidationType
	{
		Full,
		Partial
	}

	public interface IValidationStateProvider
	{
		ValidationErrorsContainer CurrentErrors { get; }

		ValidationType ValidationType { get; }

		ErrorProvider ErrorProvider { get; }
	}
}
