using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// A control bound to data set values, by a key looked up in its value provider or by values
	/// given to it, that shows them and writes its edits back (see ValueTransfer).
	/// </summary>
	public interface ISubscriberControl {
		bool Subscribe { get; set; }
		ValueTransfer ValueTransfer { get; set; }
		string DataSetKey { get; set; }
		bool ReadOnlyDefault { get; set; }
		IMultiValueProvider MultiValueProvider { get; set; }
		void FetchValues();
		Value GetDataSetValue(bool useKey);
		Value[] GetDataSetValues(bool useKey);
		void SetDataSetValue(Value value);
		void SetDataSetValues(Value[] values);
		void SetCheckout(AcceptEventHandler checkoutHandler);
		void TransferToDataSet();
	}
}
