namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    // Just a simple holder of a double value to make it "threadsafe".
    internal class ThreadSafeDouble
    {
        /// <summary>
        /// Every access goes through the lock below.
        /// </summary>
        private double m_value;

        public double Value
        {
            get
            {
                lock (m_syncRoot)
                {
                    return m_value;
                }
            }
            set
            {
                lock (m_syncRoot)
                {
                    m_value = value;
                }
            }
        }

        private readonly object m_syncRoot = new object();
    }
}
