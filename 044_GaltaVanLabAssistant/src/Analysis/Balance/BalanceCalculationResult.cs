namespace GaltaVan.LabAssistant.Analysis.Balance
{
	/// <summary>
	/// The outcome of a balance calculation: the sample amount that balances the calorimeter, with
	/// its uncertainty.
	/// </summary>
	public class BalanceCalculationResult
	{
		private readonly UncertainValue m_amount;

		public BalanceCalculationResult(UncertainValue amount)
		{
			m_amount = amount;
		}

		public UncertainValue Amount
		{
			get { return m_amount; }
		}
	}
}
