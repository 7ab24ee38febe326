namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Why a subscriber control shows no value: none, no data set to take it from, or a key that
	/// names no value. The callers spell these several ways.
	/// </summary>
	public enum SubscribeError {
		NoError = ControlSubscriber.SE_NONE,
		None = NoError,
		OK = NoError,
		NoDataSet = ControlSubscriber.SE_NO_DATASET,
		NoCoop = NoDataSet,
		IllegalKey = ControlSubscriber.SE_ILLEGAL_KEY,
		Illegal = IllegalKey
	}
}
