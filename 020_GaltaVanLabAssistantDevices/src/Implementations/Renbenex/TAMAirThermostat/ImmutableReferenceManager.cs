using GaltaVan;

namespace  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
	/// <summary>
	/// Determines reference constraints at runtime.
	/// </summary>
	public class ImmutableReferenceManager {
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ImmutableReferenceManager() {
		}
	} // Class ImmutableReferenceManager

	/// <summary>
	/// Used by ImmutableReferenceManager to determine if shallow copying is safe.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class Reference<T> where T : RefOwner {
		/// <summary>
		/// Null is allowed here; the owner is notified only when a non-null value is held.
		/// </summary>
		private T m_value;

		/// <summary>
		/// Creates a reference to an immutable object
		/// </summary>
		/// <param name="value"></param>
		public Reference(T value) {
			m_value = value;
			if (m_value != null) {
				// The owner learns of each new reference at construction time, so one owner can be
				// told several times.
				m_value.WasAssigned();
			}
		}
	} // Class Reference

	/// <summary>
	/// Base class for objects that are referenced through <see cref="Reference{T}"/>.
	/// </summary>
	public class RefOwner {
		/// <summary>
		/// Called when a reference to the object is created
		/// </summary>
		internal void WasAssigned() {
		}
	} // Class RefOwner

	/// <summary>
	/// Used by Immutability Test
	/// </summary>
	class Beh : RefOwner {
		/// <summary>
		/// Both fields refer to the same type as their owner, so a Beh can hold references to other
		/// Beh instances or to itself.
		/// </summary>
		private Reference<Beh> m_meh;
		private Reference<Beh> m_feh;

		/// <summary>
		/// Default constructor is internal.
		/// </summary>
		internal Beh() {
		}
	} // Class Beh
} // Namespace TAMAirThermostat
