// Stand-in for DevExpress.XtraEditors.Repository.PersistentRepository and RepositoryItemCollection: a
// component that holds repository items shared by several controls.
using System.Collections;
using System.ComponentModel;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemCollection : CollectionBase
    {
        public RepositoryItem this[int index] { get { return (RepositoryItem)List[index]; } }

        public int Add(RepositoryItem item) { return List.Add(item); }

        public void AddRange(RepositoryItem[] items)
        {
            foreach (RepositoryItem item in items) List.Add(item);
        }
    }

    public class PersistentRepository : Component
    {
        private readonly RepositoryItemCollection items = new RepositoryItemCollection();

        public PersistentRepository() { }

        public PersistentRepository(IContainer container) { container.Add(this); }

        public RepositoryItemCollection Items { get { return items; } }
    }
}
