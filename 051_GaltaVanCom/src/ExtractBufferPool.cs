/*
 * Hands out reusable ExtractBuffers from a LossyPool and tags each one with this pool, so its
 * Dispose finds its way back. Returning a buffer flushes it first. The synchronized variants lock
 * the pool instance, and the static methods use one shared default pool.
 */
using GaltaVan.Util;

namespace GaltaVan.Com {
	public class ExtractBufferPool {
		private static ExtractBufferPool defaultPool = new ExtractBufferPool();
		LossyPool pool;

		public ExtractBufferPool() {
			pool = new LossyPool(new CreateObjectHandler(CreateExtractBuffer), 200);
		}

		object CreateExtractBuffer() {
			ExtractBuffer m = new ExtractBuffer();
			m.Pool = this;
			// Buffers are marked as in the pool when created, and GetExtractBuffer clears the
			// mark.
			m.isInPool = true;

			return m;
		}


		public ExtractBuffer GetExtractBuffer() {
			ExtractBuffer m = (ExtractBuffer) pool.getObject();
			m.isInPool = false;
			return m;
		}

		public void ReturnExtractBuffer(ExtractBuffer extractBuffer) {
			// Flushing releases the data array and any acquired packet before the buffer can be
			// handed out again.
			extractBuffer.Flush();
			extractBuffer.isInPool = true;
			pool.returnObject(extractBuffer);
		}

		public ExtractBuffer GetExtractBufferSynchronized() {
			// Locking this instance keeps the LossyPool from being used by two threads at once.
			lock (this) {
				return GetExtractBuffer();
			}
		}
		public ExtractBuffer getExtractBufferSynchronized() {
			return GetExtractBufferSynchronized(); 
		}
		public void ReturnExtractBufferSynchronized(ExtractBuffer extractBuffer) {
			lock (this) {
				ReturnExtractBuffer(extractBuffer);
			}
		}
		public void returnObjectSynchronized(ExtractBuffer extractBuffer) {
			ReturnExtractBufferSynchronized(extractBuffer);
		}

		public static ExtractBuffer StaticGetExtractBuffer() {
			return defaultPool.GetExtractBufferSynchronized();
		}

		public static void StaticReturnExtractBuffer(ExtractBuffer extractBuffer) {
			defaultPool.ReturnExtractBufferSynchronized(extractBuffer);
		}
	}
}
