using GaltaVan.Util;

namespace GaltaVan.DataSets.Lock {
   /**
	 * In order to maintain speed and low memory overhead, it is the responsibility
	 * of the user to take care of locking the MultiSetLocker. If set.size() > 1
	 */
	public class MultiSetContext  {
		internal bool needsSynchronization;
		/// <summary>
		/// Pool of links with room for 200.
		/// </summary>
		internal LossyPool linkPool = new LossyPool(new MultiSet.LinkCreator(), 200);
		
			
		public MultiSetContext (bool needsSynchronization) : base()
		{
			this.needsSynchronization = needsSynchronization;
		}
	}
}
