using System;
using GaltaVan.Util;

namespace GaltaVan.Com {
	/**-------------------------------------------------------------------------
	 * BuildBufferPool
	 * The BuildBufferPool class serves as a pool of BuildBuffer objects. It
	 * inherits from an objectpool class because automatically building a
	 * BuildBuffer object is not as simple as having an empty constructor due to
	 * the need to pass a referens to the BuildBuffer creating the buffer.
	 -------------------------------------------------------------------------*/
	public class BuildBufferPool {
		private LossyPool pool;

		// */ Constructors
		public BuildBufferPool() {
			// Keeps up to 200 spare buffers, each tied to this pool so it can return itself.
			pool = new LossyPool(new Instanciator(this), 200);
		}

		/**----------------------------------------------------------------------------------
		* getBuildBuffer
		* This function retrieves a BuildBuffer from the ObjectPool and updates the status
		 variable. This function is obviously NOT threadsafe
		---------------------------------------------------------------------------------*/
		public BuildBuffer getBuildBuffer() {
			AutoReturnedBuildBuffer buffer = (AutoReturnedBuildBuffer)pool.getObject();
			// Marks that the buffer is in use.
			buffer.isInPool = false;
			return buffer;
		}

		/**----------------------------------------------------------------------------------
		* getBuildBufferSynchronized
		* This function retrieves a BuildBuffer from the ObjectPool and updates the status
		 variable. This function is threadsafe.
		---------------------------------------------------------------------------------*/
		public BuildBuffer getBuildBufferSynchronized() {
			BuildBuffer buffer;
			lock(this) {
				buffer = getBuildBuffer();
			}
			return buffer;
		}

		/**----------------------------------------------------------------------------------
		* returnObject
		* This function flushes and returns a BuildBuffer object to the object pool. This
		 function is obviously NOT threadsafe.
		---------------------------------------------------------------------------------*/
		public void returnObject(BuildBuffer obj) {
			AutoReturnedBuildBuffer buildBuffer = (AutoReturnedBuildBuffer)obj;
			if (buildBuffer.isInPool) return;
			// Flushed on return, so the next user always gets an empty buffer.
			buildBuffer.flush();
			buildBuffer.isInPool = true;
			pool.returnObject(obj);
		}

		/**----------------------------------------------------------------------------------
		* returnObjectSynchronized
		* This function flushes and returns a BuildBuffer object to the object pool. This
		 function is threadsafe.
		---------------------------------------------------------------------------------*/
		public void returnObjectSynchronized(BuildBuffer obj) {
			lock(this) {
				returnObject(obj);
			}
		}

		private class AutoReturnedBuildBuffer : BuildBuffer {
			private BuildBufferPool owner;
			internal bool isInPool;

			internal AutoReturnedBuildBuffer(BuildBufferPool owner) {
				this.owner = owner;
				isInPool = true;
			}

			public override void Dispose() {
				// Disposing returns the buffer to its owning pool instead of releasing it, so it
				// must not be used after Dispose.
				owner.returnObjectSynchronized(this);
			}

			internal BuildBufferPool Pool {
				get { return owner; }
			}
		}

		// */ Object Instanciator for ObjectPool ------------------------------
		private class Instanciator : IObjectCreator {
			private BuildBufferPool owner;

			internal Instanciator(BuildBufferPool owner) {
				this.owner = owner;
			}

			public Object newInstance() {
				return new AutoReturnedBuildBuffer(owner);
			}
		}
	}
}
