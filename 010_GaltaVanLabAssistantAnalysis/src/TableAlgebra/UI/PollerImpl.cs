namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
    /// <summary>
    /// Implementation of polled properties, which simply calls the <see cref="PollerDelegate{T}"/>
    /// passed into the constructor for the implementation of the
    /// <see cref="IPollProperty{T}.Value"/> property.
    /// </summary>
    public class PollerImpl<T> : IPollProperty<T>
    {
        /// <summary>
        /// Every read of Value calls the poller; there is no caching and no change event. A null
        /// delegate fails with NullReferenceException on the first read.
        /// </summary>
        public PollerImpl(PollerDelegate<T> poller)
        {
            m_poller = poller;
        }

        private readonly PollerDelegate<T> m_poller;


        T IPollProperty<T>.Value
        {
            get
            {
                return m_poller();
            }
        }
    }
}
