using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// A property that can be read and that tells when its value changes.
	/// </summary>
	public interface IReadProperty<T>
	{
		T Value { get; }
		event EventHandler<EventArgs<T>> ValueChanged;
	}

	/// <summary>
	/// A property that can only be written.
	/// </summary>
	public interface IWriteProperty<T>
	{
		T Value { set; }
	}

	/// <summary>
	/// A property that is read when asked for and tells nothing of its changes.
	/// </summary>
	public interface IPollProperty<T>
	{
		T Value { get; }
	}

	/// <summary>
	/// Gives the current value of a polled property.
	/// </summary>
	public delegate T PollerDelegate<T>();
}
