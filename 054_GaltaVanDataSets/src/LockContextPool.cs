/*
 * Lends LockContext objects from one static pool fed by LockContextCreator; returnLockContext
 * flushes a context before putting it back, so a caller must not keep using it afterwards.
 */
namespace GaltaVan.DataSets {
  
  using GaltaVan.Util;

  public class LockContextPool {
  
    static int idCounter;
  
    static LossyPool pool = new LossyPool(new LockContextCreator(), 30);

    public static LockContext getLockContext() {
      LockContext ctx = (LockContext) pool.getObjectSynchronized();
      return ctx;
    }

    public static void returnLockContext(LockContext lockContext) {
      lockContext.flush();
      pool.returnObjectSynchronized(lockContext);
    }
  }

  class LockContextCreator : IObjectCreator {
    public object newInstance() {
      return new LockContext();
    }
  }
}
