using System;

namespace GaltaVan.LabAssistant.UI.Plots {
	/// <summary>
	/// What a TablePlotter lets the user do: its commands, scrollers and zoom directions. The bits
	/// are those that TablePlotter's option sets (DeviceViewerOptions, DataSetViewerOptions, ...)
	/// combine. The callers spell options several ways; each other spelling is an alias of the
	/// option (or set) it stands for, or of None where it names nothing the plotter offers.
	/// </summary>
	[Flags]
	public enum PlotterOptions {
		None = 0,
		AllowSelections = 1 << 0,
		AllowManualZoomX = 1 << 1,
		AllowManualZoomY = 1 << 2,
		AllowManualZoom = AllowManualZoomX | AllowManualZoomY,
		AllowScaleAll = 1 << 3,
		AllowResetZoom = 1 << 4,
		AllowMinMaxXAxisScale = 1 << 5,
		AllowRightEndXAxisScale = 1 << 6,
		AllowLockedXAxisRange = 1 << 7,
		AllowMultiOffset = 1 << 8,
		AllowMultiScale = 1 << 9,
		AllowChangeShowSections = 1 << 10,
		AllowChangeShowBaselines = 1 << 11,
		AllowChangeSubtractBaselines = 1 << 12,
		AllowRelativeTime = 1 << 13,
		AllowRangeChange = 1 << 14,
		AllowLogAxis = 3 << 15,
		IncludeCalculators = 1 << 17,
		AllOptions = (1 << 18) - 1,

		AllPlotterOptions = AllOptions,
		DisableNothing = AllOptions,
		Default = 158975,
		DefaultOptions = Default,
		DEFAULT_OPTIONS = Default,
		OptionsForDevice = 156393,
		Signals = AllowMultiOffset | AllowMultiScale | AllowChangeSubtractBaselines,
		SimpleZoom = AllowManualZoom,
		VerticalZoom = AllowManualZoomY,
		VerticalScroller = AllowManualZoomY,
		HasVerticalScroller = AllowManualZoomY,
		HasHorizontalScroller = AllowRangeChange,
		ScrollX = AllowRangeChange,
		GraphRange = AllowRangeChange,
		AutoScaleY = AllowScaleAll,
		AllowAutoYAxis = AllowScaleAll,
		GraphFit = AllowScaleAll,
		allAuto = AllowScaleAll,
		isScaleLeft = AllowMinMaxXAxisScale,
		isScaleRight = AllowRightEndXAxisScale,
		FollowCurve = AllowRightEndXAxisScale,
		AutoLock = AllowLockedXAxisRange,
		TimeAxis = AllowRelativeTime,
		NEGATIVE_TIME_AXIS = AllowRelativeTime,
		Cursor = AllowSelections,
		SELECT_SINGLE_ENTRY = AllowSelections,
		SELECT_SINGLE_VALUE = AllowSelections,
		Sectionized = AllowChangeShowSections,
		SectionAxesControl = AllowChangeShowSections,
		AddGainCommands = IncludeCalculators,
		ChartMenu = AllowResetZoom,
		ContextMenu = AllowResetZoom,
		ScalesMenu = AllowResetZoom,
		ShowZoomToolbar = AllowResetZoom,
		ShowPlotListContextMenu = None,
		ShowTablePlotEntryMenu = None,
		SnapshotMenuItem = None,
		ShowLegend = None,
		ClickableLegend = None,
		ShowAxesCheckbox = None,
		ShowEventsPanel = None,
		ShowHistoriesPanel = None,
		DeviceSelector = None,
		DisplayHidden = None,
		SortTables = None,
		TableControlEdit = None,
		HasSource = None,
		HasFunction = None,
		ListenForCommands = None,
		PlotPerformanceGraph = None,
		BoundingRectangle = None,
		AutoHighlightOnOver = None,
		Pause = None,
		FreezeAllowed = None,
		PreventOfflinePlottingEdit = None,
		PreventOfflinePlottingHide = None,
		PreventOfflinePlottingScroll = None,
		PreventOfflinePlottingZoom = None,
		NoDataSelection = None,
		ZoomingDisabled = None,
		Clear = None,
		E = None
	}

	/// <summary>The plotter's state that the user may switch (PlotterState.Flags).</summary>
	[Flags]
	public enum PlotterStateFlags {
		None = 0,
		ShowSections = 1 << 0,
		ShowBaselines = 1 << 1,
		SubtractBaselines = 1 << 2,
		MultiScale = 1 << 3,
		MultiOffset = 1 << 4,
		LogAxis = 1 << 5,
		AlwaysUseRelativeTimeScaling = 1 << 6,
		UseRelativeTimeScalingForTimeUnits = 1 << 7,
		GroupEntries = 1 << 8,
		HideEmptyCheckboxContainer = 1 << 9,
		MergeEntries = 1 << 10,
		UseRootName = 1 << 11,
		IncludeSelectDeselectAll = 1 << 12,
		DefaultTablePlot = 1 << 13,
		EnableIntegration = 1 << 14,
		ErrorAutoscale = 1 << 15,
		FullPresetSignalVisible = 1 << 16,
		ShowZeroLineX = 1 << 17
	}

	/// <summary>Which parts a TablePlotter made on a panel creates besides its plot.</summary>
	[Flags]
	public enum PlotterElement {
		None = 0,
		ToolBar = 1 << 0,
		CheckBoxes = 1 << 1,
		WidthEdit = 1 << 2,
		Upper = ToolBar,
		Lower = CheckBoxes,
		LEGEND = CheckBoxes,
		Y_AXIS_SELECTOR = CheckBoxes,
		YColumn = CheckBoxes,
		DefaultTablePlot = ToolBar | CheckBoxes,
		DefaultLogTable = ToolBar | CheckBoxes,
		TIME_AXIS = None,
		X_GRID = None,
		Y_GRID = None
	}

	/// <summary>Which plots of a table a TablePlotter takes: all, or the table's default ones.</summary>
	public enum PlotterPlots {
		All,
		Default
	}

	/// <summary>An exponential fit's shape: a decay towards, or a growth away from, its offset.</summary>
	public enum ExponentialFitType {
		Decay,
		Growth
	}
}
