using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	public class EventArgs<T> : EventArgs
	{
		public readonly T NewValue;

		public EventArgs(T newValue)
		{
			NewValue = newValue;
		}
	}

    /// <summary>
    /// Value is implemented once and exposed through the poll and write interfaces explicitly.
    /// </summary>
    public abstract class ReadWriteProperty<T>: IReadProperty<T>, IPollProperty<T>, IWriteProperty<T>
    {
        public abstract event EventHandler<EventArgs<T>> ValueChanged;
        public abstract T Value { get; set; }
        T IPollProperty<T>.Value { get { return Value; } }
        T IWriteProperty<T>.Value { set { Value = value; } }
    }

	/// <summary>
	/// Encapsulates a basic read-write property of a type.  All setters are raw
	/// (i.e. do not protect against excessive property changing notifications).
	/// The use of ValueChanged always triggers events, so callers should *never*
	/// directly call Invoke, and instead use the <see cref="PropertySetter"/> methods.
	/// </summary>
	public class Property<T> : ReadWriteProperty<T>
	{
		/// <summary>
		/// The reader and writer views give read-only or write-only access to the same stored
		/// value.
		/// </summary>
		private readonly ReadProperty m_reader;
		private readonly WriteProperty m_writer;
        private T m_value;
		private event EventHandler<EventArgs<T>> m_valueChangedHandler;

		public Property()
		{
			m_reader = new ReadProperty(this);
			m_writer = new WriteProperty(this);
		}

		public Property(T defaultValue): this()
		{
			m_value = defaultValue;
		}

		public IReadProperty<T> Reader
		{
			get { return m_reader; }
		}

		public IWriteProperty<T> Writer
		{
			get { return m_writer; }
		}

		public override event EventHandler<EventArgs<T>> ValueChanged
		{
			add { m_valueChangedHandler += value; }
			remove { m_valueChangedHandler -= value; }
		}

		/// <summary>
		/// Every write raises ValueChanged, even when the value is unchanged. Use PropertySetter to
		/// skip no-op writes.
		/// </summary>
		public override T Value
		{
			get { return m_reader.Value; }
			set { m_writer.Value = value; }
		}

		/// <summary>
		/// Each CreatePair overload returns one view and puts the other in the out parameter, so
		/// the Property object itself never reaches the caller.
		/// </summary>
		public static IReadProperty<T> CreatePair(T defaultValue, out IWriteProperty<T> writer)
		{
			Property<T> property = new Property<T>(defaultValue);
			writer = property.Writer;
			return property.Reader;
		}

		public static IReadProperty<T> CreatePair(out IWriteProperty<T> writer)
		{
			Property<T> property = new Property<T>();
			writer = property.Writer;
			return property.Reader;
		}

		public static IWriteProperty<T> CreatePair(T defaultValue, out IReadProperty<T> reader)
		{
			Property<T> property = new Property<T>(defaultValue);
			reader = property.Reader;
			return property.Writer;
		}

		public static IWriteProperty<T> CreatePair(out IReadProperty<T> reader)
		{
			Property<T> property = new Property<T>();
			reader = property.Reader;
			return property.Writer;
		}

		private class ReadProperty: IReadProperty<T>, IPollProperty<T>
		{
			private readonly Property<T> m_owner;
	
			internal ReadProperty(Property<T> owner)
			{
				m_owner = owner;
			}

			public T Value
			{
				get { return m_owner.m_value; }
			}

			/// <summary>
			/// Subscriptions go to the owner's handler, so reader and owner share one event.
			/// </summary>
			public event EventHandler<EventArgs<T>> ValueChanged
			{
				add { m_owner.ValueChanged += value; }
				remove { m_owner.ValueChanged -= value; }
			}
		}

		private class WriteProperty: IWriteProperty<T>
		{
			private readonly Property<T> m_owner;

			internal WriteProperty(Property<T> owner)
			{
				m_owner = owner;
			}

			public T Value
			{
				set 
				{ 
					// The value is stored before handlers run, so a handler reading Value sees the
					// new value. The sender is the reader view, not the owner.
					m_owner.m_value = value;
					EventHandler<EventArgs<T>> handler = m_owner.m_valueChangedHandler;
					if (handler != null) handler(m_owner.m_reader, new EventArgs<T>(value));
				}
			}
		}
	}

    /// <summary>
    /// Utility methods for setting read-write properties.
    /// </summary>
    public static class PropertySetter
    {
        /// <summary>
        /// No-op if the <paramref name="value"/> would not change the value of the
        /// <paramref name="property"/>.  Throws an exception if the property is read-only.
        /// </summary>
        public static void Set(this ReadWriteProperty<bool> property, bool value)
        {
            if (value == property.Value) return;
            property.Value = value;
        }

        /// <summary>
        /// No-op if the <paramref name="value"/> would not change the value of the
        /// <paramref name="property"/>.  Throws an exception if the property is read-only.
        /// </summary>
        public static void Set(this ReadWriteProperty<int> property, int value)
        {
            if (value == property.Value) return;
            property.Value = value;
        }

        /// <summary>
        /// No-op if the <paramref name="value"/> would not change the value of the
        /// <paramref name="property"/>.  Throws an exception if the property is read-only.
        /// </summary>
        public static void Set(this ReadWriteProperty<string> property, string value)
        {
            // string == compares contents, unlike the generic overload, which compares identity.
            if (value == property.Value) return;
            property.Value = value;
        }

        /// <summary>
        /// No-op if the <paramref name="value"/> would not change the value of the
        /// <paramref name="property"/> (note that this doesn't call <see cref="object.Equals(object)"/>,
        /// but instead checks for object identity).
        /// Throws an exception if the property is read-only.
        /// </summary>
        public static void Set<T>(this ReadWriteProperty<T> property, T value) where T : class
        {
            if (value == property.Value) return;
            property.Value = value;
        }
    }
}
