/*
 * Caps a VectorValue's length by removing its oldest elements. Every change event from that vector
 * starts a thread that removes elements from index 0 while Count exceeds the limit, 100 by
 * default. reducerRunner marks a run in progress, so events during a run start no second thread.
 * Dispose unsubscribes, which stops further trimming.
 */
using GaltaVan.Collections;

namespace GaltaVan.DataSets
{
	public class EventHistoryReducer
	{
        #region Fields
        private VectorValue vector;
        private int length;
        Subscriber subscriber;
        ReducerRunner reducerRunner;
        #endregion

        public EventHistoryReducer(VectorValue vector, int length) {
            this.vector = vector;
            this.length = length;

            subscriber = new Subscriber(this);

            vector.subscribe(subscriber);
        }

        public EventHistoryReducer(VectorValue vector) : this(vector, 100)  {
        }

        public void Dispose() {
            vector.unSubscribe(subscriber);
        }

        private void trigCleanup() {
            // Only one trimming thread at a time; the runner clears this field when done.
            if(reducerRunner != null)
                return; // Already cleaning up

            reducerRunner = new ReducerRunner(this);
            
            GaltaVan.Util.ThreadEx thread = new GaltaVan.Util.ThreadEx(reducerRunner.run);
            thread.Start();
        }

        class Subscriber : ValueSubscriberAdapter {
            EventHistoryReducer owner;

            internal Subscriber(EventHistoryReducer owner) {
                this.owner = owner;
            }

            public override void valueChanged(Value value, ValueChange valueChange, GaltaVan.Util.AbsTime time) {
                if(value != owner.vector)
                    return;

                owner.trigCleanup();
            }
        }

        class ReducerRunner {
            EventHistoryReducer owner;

            internal ReducerRunner(EventHistoryReducer owner) {
                this.owner = owner;
            }

            public void run() {
                // The vector stays locked for the whole trim, so no other locking code sees a
                // half-trimmed vector.
                AcquiredLock aLock = owner.vector.lockNonRecursive(3);
                while(owner.vector.Count > owner.length) {
                    owner.vector.RemoveAt(0);
                }

                // Cleared before the lock is released, so a change made right after unlocking can
                // start a new run.
                owner.reducerRunner = null;
                aLock.Unlock();
            }
        }
	}
}
