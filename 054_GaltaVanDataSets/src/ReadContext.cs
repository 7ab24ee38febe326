/*
 * Base for contexts that produce a CreationContext per key. Subclasses implement createSubContext,
 * and the static getSubContext returns null for a null context instead of calling it.
 */
namespace GaltaVan.DataSets {
	public abstract class ReadContext
	{
        internal string basePath;

		#region Methods
		protected ReadContext()
		{
		}

		protected abstract CreationContext createSubContext(string key);

		internal string BasePath {
			get {
				return basePath;
			}
		}
	
		internal CreationContext getSubContext (string key) {
			return this.createSubContext(key);
		}

		public static CreationContext getSubContext(ReadContext readContext, string key) {
			if (readContext == null) return null;
			return readContext.getSubContext (key);
		}
		#endregion
	}
}
