/*
 * Converts font, pen and color settings between DataSet records and drawing descriptors, and
 * builds plot parts from plot DataSets. Lengths in the records are integers in twentieths of a
 * point: parsing divides by 20 and writing multiplies by 20. parsePlotData picks a parser from
 * "plotType". Each parser looks up named axes in the axes dictionary, requires ScalarAxis
 * instances, resolves the "source" reference and returns null when any requirement fails. Area
 * plots hand each of their two curves to ParseAreaCurveAndSet.
 */
namespace GaltaVan.LabAssistant.Report.Graph
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.LabAssistant.UI.Plots;
	using GaltaVan.UI.Plots;
	using GaltaVan.DataSets;
	using GaltaVan.Drawing;
	using GaltaVan.UI;
	using GaltaVan.Util;
	using GaltaVan.Util.StdMath.Function;


	internal class GraphDataSetUtil
	{
		#region Font utilities
		/// <summary>
		/// Bit flags packed into the "style" integer, which may combine them; for example 3 means
		/// italic plus underline, and 0 means no flags.
		/// </summary>
		private const int fsNormal = 0x0000;
		private const int fsItalic = 0x0001;
		private const int fsUnderline = 0x0002;
		private const int fsStrikeOut = 0x0004;

		/// <summary>
		/// Weights on a 100-style scale. Parsing treats 700 or more as bold, while writing emits
		/// only 400 or 700, so a weight such as 600 comes back as 400.
		/// </summary>
		private const int fontWeightNormal = 400;
		private const int fontWeightBold = 700;


		/// <summary>
		/// "size" is in twentieths of a point, so 240 gives a 12.0f point font. Any weight below
		/// 700 gives a non-bold style.
		/// </summary>
		internal static FontDescr parseFont(DataSet fontData)
		{
			String faceName = fontData.getString("name");
			int height = fontData.getInteger("size").intValue();
			int weight = fontData.getInteger("weight").intValue();
			int fontStyle = fontData.getInteger("style").intValue();
			byte pitchAndFamily = (byte)fontData.getInteger("pitchAndFamily").intValue();
			byte charSet = (byte)fontData.getInteger("charSet").intValue();

			FontStyle style = FontStyle.Regular;
			if ((fontStyle & fsItalic) != 0)
				style |= FontStyle.Italic;
			if ((fontStyle & fsUnderline) != 0)
				style |= FontStyle.Underline;
			if ((fontStyle & fsStrikeOut) != 0)
				style |= FontStyle.Strikeout;

			if (weight >= fontWeightBold) // More than bold => bold
				style |= FontStyle.Bold;

			FontDescr fd = new FontDescr(faceName, height/ 20.0f, style, GraphicsUnit.Point, charSet, pitchAndFamily);
			return fd;
		}


		internal static void setFontData(DataSet fontData, FontDescr fontDescr)
		{
			// A scale of 1/20 point converts the descriptor's size from its own unit into
			// twentieths of a point, so 12 pt gives 240. The int cast truncates any fraction.
			GraphicsScale gs = GraphicsScale.FromPhysical(1.0f / 20.0f, GraphicsUnit.Point);
			FontStyle style = fontDescr.Style;

			fontData.setString("name", fontDescr.Name);
			fontData.setInteger("size", (int)gs.Convert(fontDescr.Size, fontDescr.Unit));
			// Only the bold bit survives, so the weight is written as 700 or 400.
			fontData.setInteger("weight", (style & FontStyle.Bold) != 0 ? fontWeightBold : fontWeightNormal);

			int val = 0;

			if ((style & FontStyle.Italic) != 0)
				val |= fsItalic;

			if ((style & FontStyle.Underline) != 0)
				val |= fsUnderline;
			if ((style & FontStyle.Strikeout) != 0)
				val |= fsStrikeOut;
			fontData.setInteger("style", val);

			fontData.setInteger("pitchAndFamily", fontDescr.getPitchAndFamily());
			fontData.setInteger("charSet", fontDescr.getCharSet());
		}


		/// <summary>
		/// The overloads below add "orientation" and/or "color" on top of the base fields; the
		/// color is stored as its ARGB integer.
		/// </summary>
		internal static void setFontData(DataSet fontData, FontDescr fontDescr, double orientation)
		{
			setFontData(fontData, fontDescr);
			fontData.setFloat("orientation", orientation);
		}


		internal static void setFontData(DataSet fontData, FontDescr fontDescr, double orientation, Color color)
		{
			setFontData(fontData, fontDescr);
			fontData.setFloat("orientation", orientation);
			fontData.setInteger("color", color.ToArgb());
		}


		internal static void setFontData(DataSet fontData, FontDescr fontDescr, Color color)
		{
			setFontData(fontData, fontDescr);
			fontData.setInteger("color", color.ToArgb());
		}



		/// <summary>
		/// Each createFontData overload fills a new DataSet through the matching setFontData
		/// overload.
		/// </summary>
		internal static DataSet createFontData(FontDescr fontDescr)
		{
			DataSet fontData = new DataSet();
			setFontData(fontData, fontDescr);
			return fontData;
		}


		internal static DataSet createFontData(FontDescr fontDescr, double orientation)
		{
			DataSet fontData = new DataSet();
			setFontData(fontData, fontDescr, orientation);
			return fontData;
		}



		internal static DataSet createFontData(FontDescr fontDescr, double orientation, Color color)
		{
			DataSet fontData = new DataSet();
			setFontData(fontData, fontDescr, orientation, color);
			return fontData;
		}


		internal static DataSet createFontData(FontDescr fontDescr, Color color)
		{
			DataSet fontData = new DataSet();
			setFontData(fontData, fontDescr, color);
			return fontData;
		}



		#endregion Font utilities


		#region Color utilities

		internal static Color parseColor(Value colorValue, bool allowTransparent)
		{
			return GaltaVan.LabAssistant.Report.ReportDataSetUtil.parseColor(colorValue, allowTransparent);
		}

		/// <summary>
		/// Leaves plotData alone when the key already exists. Otherwise it takes the template's
		/// color list through ColorInfo, indexed by the template's "useCount" (0 when absent), or
		/// uses defaultColor when the template lacks the key.
		/// </summary>
		internal static void extractColor(DataSet plotData,
			DataSet templatePlotData,
			String key, Color defaultColor)
		{
			if (plotData.exists(key))
				return;

			Color c = defaultColor;
			if (templatePlotData != null && templatePlotData.exists(key))
			{
				ColorInfo ci = new ColorInfo(templatePlotData.getValue(key));
				int index = 0;
				if (templatePlotData.exists("useCount"))
				{
					index = templatePlotData.getRawInteger("useCount");
				}
				c = ci.getColor(index, defaultColor);
			}
			// A transparent result is written as a null integer rather than as its ARGB value.
			plotData.setInteger(key, c != Color.Transparent ? new CInteger(c.ToArgb()) : null);
		}

		#endregion Color utilities


		#region PenDescr utilities
		//-----------------------------------------

		public static PenDescr parsePenDescr(DataSet penDescrData)
		{
			// The width may be a float or an integer value; any other type leaves 0. Either way it
			// is in twentieths of a point, so 30 becomes 1.5 pt.
			float width = 0.0f;
			Value widthValue = penDescrData.getValue("width");
			if (widthValue is GaltaVan.DataSets.ReadOnlyFloatValue)
			{
				width = (float)((ReadOnlyFloatValue)widthValue).Get().Value;
			}
			if (widthValue is IntegerValue)
			{
				width = ((IntegerValue)widthValue).Get().intValue();
			}

			Color c = GraphDataSetUtil.parseColor(penDescrData.getValue("color"), false);
			
			PenDescr p = new PenDescr(c, width / 20.0f, GraphicsUnit.Point);

			// Optional dashStyle
			if (penDescrData.exists("dashStyle"))
			{
				// The raw integer is cast straight to the DashStyle enum; for example 1 is Dash.
				p.DashStyle = (DashStyle) penDescrData.getRawInteger("dashStyle");
			}

			return p;
		}

		public static DataSet createPenDescrData(PenDescr penDescr)
		{
			DataSet penDescrData = new DataSet("PenDescr");
			// The width is stored in twentieths of a point and truncated, so 1.5 pt gives 30 and
			// 0.04 pt gives 0.
			penDescrData.setInteger("width", (int)(penDescr.Width * 20f));
			penDescrData.addValue(GaltaVan.LabAssistant.Report.ReportDataSetUtil.createColorData(penDescr.Color), "color");

			// Solid pens get no "dashStyle" key, which matches parsePenDescr treating that key as
			// optional.
			if (penDescr.DashStyle != DashStyle.Solid)
			{
				penDescrData.setInteger("dashStyle",(int) penDescr.DashStyle);
			}

			return penDescrData;
		}


		#endregion PenDescr utilities

	
		
		
		#region Generate plot structure from dataset


		/// <summary>
		/// Returns null when either axis name is missing, when either named axis is not a
		/// ScalarAxis, or when the source is not a table. It chooses a sectionized data array only
		/// when "appearance.useSectionColors" is set and the table actually has sections.
		/// </summary>
		private static XYCurve parseLineScatterData(DataSet plotData, IDictionary axesDictionary)
		{
			string xAxisName = plotData.getString("xAxis");
			string yAxisName = plotData.getString("yAxis");

			if (xAxisName == null || yAxisName == null)
				return null;

			ScalarAxis sax, say;
			Axis axis = (Axis) axesDictionary[xAxisName];

			if (axis is ScalarAxis)
				sax = (ScalarAxis)axis;
			else
				return null;

			axis = (Axis)axesDictionary[yAxisName];

			if (axis is ScalarAxis)
				say = (ScalarAxis)axis;
			else
				return null;

			// "source" must hold an ExternalValue; the cast throws otherwise.
			ExternalValue sourceReference = (ExternalValue) plotData.getValue("source");
			Value source = sourceReference.GetReferencedValue(false); // Don't resolve MainFile references (may be in another file)
			sourceReference = (ExternalValue)sourceReference.Clone(); // Make copy of source reference for PlotDataArray
			String xColumn = plotData.getString("xColumn");
			String yColumn = plotData.getString("yColumn");
			bool sectionizedArray = plotData.getRawBoolean("appearance.useSectionColors");
			bool sectionColorsUsed = false;
			bool xSubtractOrigin = false;
			PlotDataArray dataArray;
		
			if (source is TableValue) 
			{
				TableValue tableValue = (TableValue) source;
				if (sectionizedArray && TableSectionsValue.getSectionsFromTable(tableValue, false) != null)
				{
					SectionizedTablePlotDataArray sectionizedTableValue = new SectionizedTablePlotDataArray(RootedValue.FromExternalValue(sourceReference), 
						xColumn, yColumn);
					dataArray = sectionizedTableValue;

					// Read colors
					sectionizedTableValue.MainColor = GraphDataSetUtil.parseColor(plotData.getValue("appearance.mainColor"), false);
					sectionizedTableValue.IgnoredMainColor = GraphDataSetUtil.parseColor(plotData.getValue("appearance.ignoredMainColor"), false);
					sectionizedTableValue.BaselineColor = GraphDataSetUtil.parseColor(plotData.getValue("appearance.baselineColor"), false);
					sectionizedTableValue.IgnoredBaselineColor = GraphDataSetUtil.parseColor(plotData.getValue("appearance.ignoredBaselineColor"), false);

					sectionColorsUsed = true;
				}
				else
				{
					dataArray = new TablePlotDataArray(RootedValue.FromExternalValue(sourceReference), 
						xColumn, yColumn);
				}



				// Time coordinate compensation
				DataType columnType = tableValue.getColumnType(xColumn);
				// A TIME column drawn on a non-time axis has its time origin subtracted, so the
				// values plot relative to the start.
				if (columnType.Type == DataType.TIME && sax.UnitType != AxisUnitType.Time)
				{
					((TablePlotDataArray)dataArray).setSubtractTimeOriginX(true);
					// The flag is remembered so that the baseline functions built below use the
					// same time origin; it is passed for both the x and y columns.
					xSubtractOrigin = true;
				}

				columnType = tableValue.getColumnType(yColumn);
				if (columnType.Type == DataType.TIME && say.UnitType != AxisUnitType.Time)
				{
					((TablePlotDataArray)dataArray).setSubtractTimeOriginY(true);
				}
			}
			else
			{
				return null;
			}

			XYCurve curve = new XYCurve(sax, say, dataArray);
			curve.setName(plotData.getString("name"));

			// With section colors, the line pen uses "appearance.otherColor" instead of
			// "appearance.color".
			if (sectionColorsUsed)
			{
				curve.setCurveLinePenColor(parseColor(plotData.getValue("appearance.otherColor"), false));
			}
			else
			{
				curve.setCurveLinePenColor(parseColor(plotData.getValue("appearance.color"), false));
			}

			curve.setCurveLinePenWidth(plotData.getRawInteger("appearance.thickness") / 20.0f, GraphicsUnit.Point);

			// A dataConnect of 0 is used when the line is hidden; otherwise the stored line type
			// applies.
			if (plotData.getRawBoolean("appearance.showLine"))
				curve.curveAppearance.dataConnect = plotData.getRawInteger("appearance.lineType");
			else
				curve.curveAppearance.dataConnect = 0;

			// Symbol

			DataSymbol symbol = new DataSymbol();

			// Symbol type 0 is used when symbols are hidden. Symbol sizes and border width are in
			// twentieths of a point, like the line thickness.
			if (plotData.getRawBoolean("symbol.show"))
				symbol.Type = plotData.getRawInteger("symbol.type");
			else
				symbol.Type = 0;

			symbol.Size = new SizeF(plotData.getRawInteger("symbol.width") / 20.0f, plotData.getRawInteger("symbol.height") / 20.0f);
			symbol.setPen(new PenDescr(parseColor(plotData.getValue("symbol.borderColor"), false),
				plotData.getRawInteger("symbol.borderWidth") / 20.0f, GraphicsUnit.Point));
			symbol.Unit = GraphicsUnit.Point;
			// Only the fill may be transparent; the border color is parsed with transparency
			// disallowed.
			symbol.FillColor = parseColor(plotData.getValue("symbol.fillColor"), true);
			
			curve.curveAppearance.symbol = symbol;

			// Baseline subtraction applies only when "baseline.subtract" exists and is true.
			bool subtractBaseline = plotData.exists("baseline.subtract") && plotData.getRawBoolean("baseline.subtract");
			if (subtractBaseline && source is TableValue)
			{
				TableValue tableValue = (TableValue)source;

				GaltaVan.LabAssistant.UI.Plots.CombinedBaselineFunctions baselineFunctionsX = null, baselineFunctionsY = null;

				// X (time) axis compensation
				if (sax.UnitType != AxisUnitType.Time)
				{
					SimpleFunction baselineFunction = CombinedBaselineFunctions.CreateBaselineFunctionIfExists(tableValue,
						xColumn, xSubtractOrigin);

					// If the factory returns something other than CombinedBaselineFunctions, or
					// one with no baseline functions, that axis is left with null.
					if ((baselineFunctionsX = baselineFunction as CombinedBaselineFunctions) != null)
					{
						if (!baselineFunctionsX.hasBaselineFunctions())
							baselineFunctionsX = null;
					}
				}


				// Y (Plot) axis compensation
				if (say.UnitType != AxisUnitType.Time)
				{
					SimpleFunction baselineFunction = CombinedBaselineFunctions.CreateBaselineFunctionIfExists(tableValue,
						yColumn, xSubtractOrigin);

					if ((baselineFunctionsY = baselineFunction as CombinedBaselineFunctions) != null)
					{
						if (!baselineFunctionsY.hasBaselineFunctions())
							baselineFunctionsY = null;
					}
				}

				// The subtraction functions are assigned only when at least one axis got a
				// function, and only to a TablePlotDataArray.
				bool adjustBaseline = baselineFunctionsX != null || baselineFunctionsY != null;
		
				if (adjustBaseline)
				{
					TablePlotDataArray ta = dataArray as TablePlotDataArray;
					if (subtractBaseline &&  ta != null)
					{
						ta.SubtractFunctionX = baselineFunctionsX;
						ta.SubtractFunctionY = baselineFunctionsY;
					}
				}
			}

			return curve;
		}

		/// <summary>
		/// Returns null for an undefined path instead of calling getString on it.
		/// </summary>
		private static string GetStringWeak(DataSet dataset, string path)
		{
			if (!dataset.isDefined(path))
				return null;
			return dataset.getString(path);
		}

		/// <summary>
		/// Requires exactly one of "x" and "y". For example, x = "time" with y undefined gives an X
		/// event on the axis named by "xAxis". Having both or neither gives null, as do a missing
		/// axis name, a non-scalar axis and a source that is not a vector.
		/// </summary>
		private static EventPlotPart ParseEventData(DataSet plotData, IDictionary axesDictionary)
		{
			// Either x or y must be defined
			string x = GetStringWeak(plotData, "x");
			string y = GetStringWeak(plotData, "y");
			if (x == null && y == null)
				return null;
			if (x != null && y != null)
				return null;

			bool xEvent = x != null;

			// Either xAxis or yAxis must be defined
			string axisName;
			if (xEvent)
				axisName = GetStringWeak(plotData, "xAxis");
			else
				axisName = GetStringWeak(plotData, "yAxis");

			if (axisName == null)
				return null;

			
			Axis genericAxis = (Axis)axesDictionary[axisName];

			ScalarAxis axis;
			if (genericAxis is ScalarAxis)
				axis = (ScalarAxis)genericAxis;
			else
				return null;
	

			ExternalValue sourceReference = (ExternalValue) plotData.getValue("source");
			Value source = sourceReference.GetReferencedValue(false); // Don't resolve MainFile references (may be in another file)
			sourceReference = (ExternalValue)sourceReference.Clone(); // Make copy of source reference for PlotDataArray

			PlotDataArray dataArray;
			if (source is VectorValue) 
			{
				RootedValue rootedValue = RootedValue.FromExternalValue(sourceReference);
				if (x != null)
					dataArray = new EventVectorPlotDataArray(rootedValue, EventVectorPlotDataArray.Axis.X, x);
				else
					dataArray = new EventVectorPlotDataArray(rootedValue, EventVectorPlotDataArray.Axis.Y, y);


				// The column name "time" triggers time-origin subtraction when the axis does not
				// use time units.
				if (x == "time" && axis.UnitType != AxisUnitType.Time)
					((EventVectorPlotDataArray)dataArray).setSubtractTimeOriginX(true);
				if (y == "time" && axis.UnitType != AxisUnitType.Time)
					((EventVectorPlotDataArray)dataArray).setSubtractTimeOriginY(true);

			}
			else
			{
				return null;
			}

			AxisType axisType = xEvent ? AxisType.X : AxisType.Y;

			var part = new EventPlotPart(axis, axisType, dataArray);

			part.setName(plotData.getString("name"));

			part.setEventLinePenColor(parseColor(plotData.getValue("appearance.color"), false));

			part.setTextColor(parseColor(plotData.getValue("appearance.textColor"), false));
			part.setOrientation(plotData.getRawInteger("appearance.orientation"));
			part.VerticalAlignment = (StringAlignment)plotData.getRawInteger("appearance.verticalAlignment");
			part.HorizontalAlignment = (StringAlignment)plotData.getRawInteger("appearance.horizontalAlignment");
			part.setTextAlign(plotData.getRawInteger("appearance.textAlignment"));
			part.setIsRichText(plotData.getRawBoolean("appearance.isRichText"));


			bool showText = plotData.getRawBoolean("appearance.showText");

			float thickness = plotData.getRawInteger("appearance.thickness") / 20.0f;

			return part;
	}


		/// <summary>
		/// Returns defaultVal when the path is missing, does not hold a BooleanValue, or holds a
		/// null boolean.
		/// </summary>
		private static bool GetBool(DataSet dataset, string path, bool defaultVal)
		{

			BooleanValue val = dataset.getValueWeak(path) as BooleanValue;
			if (val == null)
				return defaultVal;
			CBoolean boolVal = val.Get();
			if (boolVal == null)
				return defaultVal;
			return boolVal.booleanValue();
		}

		/// <summary>
		/// Sets one curve of the area part according to "curveType": a straight line, table data,
		/// the table's baseline, or a streamed function.
		/// </summary>
		private static void ParseAreaCurveAndSet(AreaPlotPart plotPart, DataSet data, ScalarAxis xAxis, ScalarAxis yAxis, 
			CurveType curveType)
		{
			AreaCurveType type = (AreaCurveType)data.getRawInteger("curveType");

			ScalarAxisScaler xAxisScaler = xAxis.CreateScaler();
			ScalarAxisScaler yAxisScaler = yAxis.CreateScaler();

			switch (type)
			{
				case AreaCurveType.Line:
				{
					double yLeft = data.getRawFloat("yLeft");
					double yRight = data.getRawFloat("yRight");

					// The line spans the area range, so the caller must call setAreaRange first.
					// The y values are given at the two ends of that range.
					Range range = plotPart.GetAreaRange();

					plotPart.SetLine(xAxisScaler, yAxisScaler, range.From, yLeft, range.To, yRight, curveType);
					break;
				}
				case AreaCurveType.Table:
				case AreaCurveType.Baseline:
				{
					ExternalValue sourceReference = (ExternalValue)data.getValue("source");
					Value source = sourceReference.GetReferencedValue(false); // Don't resolve MainFile references (may be in another file)

					// A source that is not a table leaves this curve unset without reporting
					// anything.
					if (!(source is TableValue))
						return;

					sourceReference = (ExternalValue)sourceReference.Clone(); // Make copy of source reference for PlotDataArray

					RootedValue value = RootedValue.FromExternalValue(sourceReference);
					TableValue table = (TableValue)value.Value;

					string xColumn = data.getString("xColumn");
					string yColumn = data.getString("yColumn");
					bool subtractBaseline = GetBool(data, "baseline.subtract", false);

					bool subtractTimeOriginX = (table.getColumnType(xColumn).Type == DataType.TIME) &&
						(xAxis.UnitType != AxisUnitType.Time);

					// Create baseline function (or null if not exists)
					CombinedBaselineFunctions baselineFunction = null;
					// The baseline function exists only when the table has a baseline; otherwise
					// it stays null.
					if (BaselineSubtractor.HasBaseline(table))
						baselineFunction = new CombinedBaselineFunctions(table, yColumn, subtractTimeOriginX);

					TablePlotDataArray ta = new TablePlotDataArray(value, xColumn, 	yColumn);

					if (subtractTimeOriginX)
						ta.setSubtractTimeOriginX(true);

					// Baseline curve: when subtraction is requested or no baseline exists, a
					// NullBaselineFunction is used if the table has a baseline, and otherwise a
					// NullFunction. Only when there is no subtraction and a baseline exists is the
					// real baseline drawn.
					if (type == AreaCurveType.Baseline)
					{
						SimpleFunction blFunction;

						if (subtractBaseline || baselineFunction == null)
						{
							if (BaselineSubtractor.HasBaseline(table))
								blFunction = new NullBaselineFunction(table, yColumn, subtractTimeOriginX);
							else
								blFunction = new NullFunction();
						} else {
							blFunction = baselineFunction;
						}

						if (subtractTimeOriginX && blFunction is BaselineFunctionBase)
							((BaselineFunctionBase)blFunction).SubtractTimeOriginX = true;


						plotPart.SetCurve(blFunction, curveType);
					} else {
						// Table curve: the baseline is subtracted from y only when requested and
						// when one exists.
						if (subtractBaseline && baselineFunction != null)
							ta.SubtractFunctionY = baselineFunction;
				
						plotPart.SetCurve(xAxisScaler, yAxisScaler, ta, curveType);
					}
					break;
				}
				case AreaCurveType.Function:
				{
					// With no "function" value, a null function is passed on to SetCurve.
					Value functionData = data.getValueWeak("function");
					SimpleFunction function = null;
					if (functionData != null)
					{
						function = FunctionStreamerDatabase.Instance.Instanciate(functionData);
					}

					plotPart.SetCurve(xAxisScaler, yAxisScaler, function , curveType);
					break;
				}
			}
		}


		/// <summary>
		///  Create a similar color as the specified color, but with the specified alpha
		/// </summary>
		/// <param name="color"></param>
		/// <param name="alpha"></param>
		/// <returns></returns>
		public static Color CreateAlphaColor(Color color, int alpha)
		{
			// Transparent and Empty are returned unchanged so that they keep their special
			// meaning. For example, red with alpha 128 gives ARGB (128, 255, 0, 0).
			if (color == Color.Transparent || color == Color.Empty)
				return color;
			return Color.FromArgb(alpha, color.R, color.G, color.B);
		}

		/// <summary>
		/// Builds an area part between two scalar axes. It sets the range and the alpha-blended
		/// positive and negative colors, then parses the "curve" and "negativeCurve" sub-datasets.
		/// </summary>
		private static AreaPlotPart parseAreaData(DataSet plotData, IDictionary axesDictionary)
		{
			string xAxisName = plotData.getString("xAxis");
			string yAxisName = plotData.getString("yAxis");

			if (xAxisName == null || yAxisName == null)
				return null;

			ScalarAxis sax, say;
			Axis axis = (Axis) axesDictionary[xAxisName];

			if (axis is ScalarAxis)
				sax = (ScalarAxis)axis;
			else
				return null;

			axis = (Axis)axesDictionary[yAxisName];

			if (axis is ScalarAxis)
				say = (ScalarAxis)axis;
			else
				return null;

			AreaPlotPart curve = new AreaPlotPart(sax, say);

			curve.setName(plotData.getString("name"));

			CDouble rangeStartVal = plotData.getFloat("rangeStart");
			CDouble rangeEndVal = plotData.getFloat("rangeEnd");
			// Both range ends are required; without them the part is discarded and null is
			// returned.
			if (rangeStartVal == null || rangeEndVal == null) 
				return null;

			double rangeStart = rangeStartVal.doubleValue();
			double rangeEnd = rangeEndVal.doubleValue();

			// The range must be set before ParseAreaCurveAndSet, because the Line curve type reads
			// it.
			curve.setAreaRange(rangeStart, rangeEnd);

			Color color = parseColor(plotData.getValue("appearance.color"), false);
			Color negativeColor = parseColor(plotData.getValue("appearance.negativeColor"), false);
			// The default alpha is 128, about half opaque, and applies to both colors.
			int alpha = 128;
			if (plotData.exists("appearance.alpha"))
				alpha = plotData.getRawInteger("appearance.alpha");

			color = CreateAlphaColor(color, alpha);
			negativeColor = CreateAlphaColor(negativeColor, alpha);

			curve.SetPositiveColor(color);
			curve.SetNegativeColor(negativeColor);
			

			DataSet curveData = plotData.getDataSet("curve");
			DataSet negativeCurveData = plotData.getDataSet("negativeCurve");
			ParseAreaCurveAndSet(curve, curveData, sax, say, CurveType.TwoComponentPositive);
			ParseAreaCurveAndSet(curve, negativeCurveData, sax, say, CurveType.TwoComponentNegative);

			return curve;
		}


		/// <summary>
		/// Any plotType without a case here yields null, as does any parser failure.
		/// </summary>
		internal static PlotPart parsePlotData(DataSet plotData, IDictionary axesDictionary)
		{
			PlotType plotType = (PlotType)plotData.getRawInteger("plotType");

			PlotPart plotPart = null;

			switch (plotType)
			{
				case PlotType.LineScatter:
					plotPart = parseLineScatterData(plotData, axesDictionary);
					break;
				case PlotType.EventVec:
					plotPart = ParseEventData(plotData, axesDictionary);
					break;
				case PlotType.ProtXY:
					plotPart = parseAreaData(plotData, axesDictionary);
					break;
			}

			return plotPart;
		}


		#endregion
	}
}
