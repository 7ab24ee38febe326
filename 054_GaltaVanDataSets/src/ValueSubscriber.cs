/*
 * Declares subscriber callbacks for a value's initial state and its changes, with a separate
 * write-locked variant; write-blocked subscribers are also told when a write lock is initiated.
 */
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/*=
	interface {public ValueSubscriber extends .util.EventListener}
	{
	}
	=*/
	public interface ValueSubscriber : IEventListener
	{
		void initialValue(Value value);

		void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time);

		void valueChanged(Value value, ValueChange change, AbsTime time);
	}

	/*=
	interface {public WriteBlockedValueSubscriber extends .datasets.ValueSubscriber}
	{
	}
	=*/
	public interface WriteBlockedValueSubscriber : ValueSubscriber
	{
		void initiateWriteLock(Value source, LockContext lockContext);
	}
}
