using System;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// When a subscriber control writes its value back to its data set value: never by itself
	/// (the owner calls TransferToDataSet), on each change, or when the control is left or Return
	/// is pressed. The designer files spell these several ways; each spelling is an alias of one of
	/// the three (the report graph dialog's axis page, NONE, line width picker, SUBSCRIBE, and
	/// function page, Subscribe and Copy, have no other way to write their values, and the axis
	/// page reads its choices back at once; a run sequence step's settings, TransferToNone, have
	/// none either and are written on leaving or Return, so that a typed duration is parsed whole). Bit
	/// flags: a label's designer code stores all flags (-1), which labels ignore.
	/// The numbers are the designer code's: the non-isothermal wizard stores 0 for its check boxes,
	/// whose settings it reads right after they change, and 1 for its edits that want Return. So
	/// None is not 0: a control that starts at None says so.
	/// </summary>
	[Flags]
	public enum ValueTransfer {
		None = 2,
		Undefined = None,
		Read = None,
		ReadOnce = None,
		GetFromDataSet = None,
		TransferToControls = None,
		ConvertToCtrlAlways = None,
		ToGui = None,
		NotifySubscribe = None,
		NotifyPublish = None,
		Publish = None,
		Offer = None,
		CreateServer = None,
		DisplayName = None,
		Value = None,
		Indefinite = None,
		CopyText = None,
		CopyValue = None,
		PasteText = None,
		PasteValue = None,
		Drop = None,

		OnChange = 0,
		Immediate = OnChange,
		NONE = OnChange,
		SUBSCRIBE = OnChange,
		Subscribe = OnChange,
		Copy = OnChange,
		OnStateChange = OnChange,
		OnValueChange = OnChange,
		DIRECT = OnChange,
		Automatic = OnChange,
		Set = OnChange,
		SET = OnChange,
		SetToDataSet = OnChange,
		Write = OnChange,
		FromGui = OnChange,
		GuiToData = OnChange,
		GuiToDataSet = OnChange,
		Data = OnChange,
		Default = OnChange,
		IntBoolean = OnChange,
		IntColor = OnChange,
		Inverse = OnChange,
		Up = OnChange,

		OnLeaveOrReturn = 1,
		OnValidate = OnLeaveOrReturn,
		Both = OnLeaveOrReturn,
		All = OnLeaveOrReturn,
		Bidirectional = OnLeaveOrReturn,
		ReadWrite = OnLeaveOrReturn,
		GuiAndData = OnLeaveOrReturn,
		ToFromForm = OnLeaveOrReturn,
		EditAll = OnLeaveOrReturn,
		Transfer = OnLeaveOrReturn,
		RetrieveAndTransfer = OnLeaveOrReturn,
		WeakToStrong = OnLeaveOrReturn,
		WhenVisible = OnLeaveOrReturn,
		CommitPublish = OnLeaveOrReturn,
		DataSetToControl = OnLeaveOrReturn,
		TransferToNone = OnLeaveOrReturn
	}
}
