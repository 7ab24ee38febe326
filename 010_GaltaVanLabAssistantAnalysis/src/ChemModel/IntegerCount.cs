namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
    /// <summary>
    /// Amount of molecules - specified by an integer.
    /// </summary>
    public class IntegerCount : Count
    {
        /// <summary>
        /// Create amount of molecule with the number of molecules specified by an integer.
        /// </summary>
        /// <param name="value">Amount of molecules.</param>
        public IntegerCount(int value)
        {
            this.value = value;
        }

        /// <returns>Amount of molecules rounded to int.</returns>
        public int intValue()
        {
            return value;
        }

        private int value;
    }
}
