namespace GaltaVan.DataSets
{
	using GaltaVan.Util;
	
	/// <summary> This adapter implements ValueSubscriber with empty methods.</summary>
	public class ValueSubscriberAdapter : ValueSubscriber, GaltaVan.Util.IEventListener
	{
        /// <summary> This method is invoked when the first value is set.</summary>
        public virtual void  initialValue(Value value)
		{
		}
        /// <summary> This method is invoked after the initial value is set and a write lock is acquired on it.
        /// It is used for value changes that cannot be lumped together. For ordinary you should not call this
        /// method.
        /// </summary>
        public virtual void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
        {
        }
        /// <summary> This method is invoked after the initial value is set.</summary>
        public virtual void valueChanged(Value value, ValueChange change, AbsTime time)
        {
        }
	}
}
