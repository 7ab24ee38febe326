namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
    using System;
    
    /// <summary>
    /// EventArgs passed to StateChanged events by TemperatureProfileIterator
    /// instances.
    /// </summary>
    [Serializable]
    public class IteratorStateEventArgs : EventArgs
    {
        /// <summary>
        /// The snapshot is serializable, so the event arguments can cross a remoting boundary
        /// without a reference back to the iterator.
        /// </summary>
        private TemperatureProfileIterator.State state;
        

        /// <summary>
        /// Constructs a new IteratorStateEventArgs object.
        /// </summary>
        /// <param name="state">
        /// The updated TemperatureProfileIterator.State associated with the event.
        /// </param>
        public IteratorStateEventArgs(TemperatureProfileIterator.State state)
        {
            this.state = state;
        }
        
        /// <summary>
        /// Retrieves the TemperatureProfileIterator.State instance associated with the event.
        /// </summary>
        public TemperatureProfileIterator.State State
        {
            get	{ return state; }
        }
    }

}
