/*
 * Converts an axis description held under DataSet keys into a LinearAxis or LogAxis, and writes
 * scaling, unit type, range, rescale and font settings back to those keys. createAxis calls
 * ParseAxisData, which reads the scaling and unit type through GetScaling and GetUnitType and the
 * autoscale mode through getRescale. It then builds three axis lines and fills in ticks through
 * ParseTicks and setTickDirection. For horizontal axes, the leftBottom keys go to
 * AxisLine.TOP_RIGHT_INDEX and the rightTop keys to AxisLine.BOTTOM_LEFT_INDEX, and ParseAxisData
 * and ParseTicks must keep the same mapping. Older data keeps time scaling in scalingType codes 1
 * and 2, which both the getters and SetUnitType translate.
 */
using System;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{
    /// <summary>
    /// Holds only an axis id. All axis settings are read from, or written to, the DataSet passed
    /// into each call.
    /// </summary>
    public class ScalarAxisType:ReportAxisType
    {

	int axisId;

	public ScalarAxisType( int axisId )
	{
		this.axisId = axisId; 
	}		

	public override void initializeDataSet( DataSet dataSet )
	{

	}

        /// <summary>
        /// These are the scalingType codes older data used for time axes. GetScaling turns both
        /// into LINEAR, and GetUnitType turns them into ACTUAL_TIMEPOINT and RELATIVE_TIMEPOINT.
        /// </summary>
        const int OldAbsoluteTimeScaling = 1;
        const int OldRelativeTimeScaling = 2;

        //------------------------------------------------------------------------
        //  Parse the Axis value from a DataSet

        private static void setTickDirection( int tickDirection, AxisLine axisLine )
        {
            // Direction 1 enables inner ticks, 2 outer ticks and 3 both. Ticks appear only if that
            // axis line is shown, because the flags copy wantAxisLine. Any other value leaves both
            // flags unchanged.
            switch ( tickDirection ) {
            case 1: // in
                axisLine.wantTicksIn = axisLine.wantAxisLine;
                break;
            
            case 2: // out
                axisLine.wantTicksOut = axisLine.wantAxisLine;
                break;

            case 3: // both;
                axisLine.wantTicksIn = axisLine.wantAxisLine;
                axisLine.wantTicksOut = axisLine.wantAxisLine;
                break;
            }
        }

        /// <summary>
        /// Major and minor ticks share this parser. It uses the same direction-to-index mapping as
        /// ParseAxisData and must run after wantAxisLine is set on each line.
        /// </summary>
        private void ParseTicks( DataSet tickData, System.Drawing.Color color, AxisType axisType,Ticks dest,
            AxisLine[] axisLines )
        {

            // this assumes that we only are supporting two axis types 

            int leftBottomIndex = axisType==AxisType.HORIZONTAL ?
                AxisLine.TOP_RIGHT_INDEX : AxisLine.BOTTOM_LEFT_INDEX;
            int rightTopIndex = axisType==AxisType.HORIZONTAL ?
                AxisLine.BOTTOM_LEFT_INDEX : AxisLine.TOP_RIGHT_INDEX;


            dest.NumWanted = tickData.getRawInteger("numTicks");
            // Thickness and length are stored as integers in twentieths of a point. For example, a
            // stored thickness of 30 gives 30/20 = 1.5 pt.
            float tickThickness = tickData.getRawInteger("thickness")/20.0f;
            float size = tickData.getRawInteger("length")/20.0f;
          
            // One pen, in the axis line colour, serves both inner and outer ticks, and both sides
            // get the same length.
            PenDescr pen = new PenDescr( color, tickThickness, System.Drawing.GraphicsUnit.Point );

            dest.TickInPen = pen; 
            dest.TickOutPen = pen;
            
            dest.SizeIn = size;
        
            dest.SizeOut = size;

            dest.Unit = System.Drawing.GraphicsUnit.Point;
            

            dest.LinesInPlotPartArea = tickData.getRawBoolean("drawGridLines");
            dest.PlotPartAreaPen = GraphDataSetUtil.parsePenDescr( tickData.getDataSet( "gridLine" ) );

            setTickDirection( tickData.getRawInteger("leftBottomDirection"), axisLines[leftBottomIndex] );
            setTickDirection( tickData.getRawInteger("rightTopDirection"), axisLines[rightTopIndex] );

        }

        /// <summary>
        /// Returns null when the scaling is neither LINEAR nor LOGARITHMIC, or when LogAxis.Enabled
        /// is false.
        /// </summary>
        private Axis ParseAxisData( DataSet axisData )
        {
            AxisType axisType  = (AxisType) axisData.getRawInteger ("axisType");

            ScalingType scaling = GetScaling( axisData );

            AxisUnitType unitType = GetUnitType( axisData );

            int axisLineCount = 3; // the number of axis lines
    
            ScalarAxis axis = null;

            // some mapping variables, to make anything in the GUI Build mode
            int leftBottomIndex = axisType==AxisType.HORIZONTAL ?
                                AxisLine.TOP_RIGHT_INDEX : AxisLine.BOTTOM_LEFT_INDEX;
            int middleIndex = AxisLine.MIDDLE_INDEX;
            int rightTopIndex = axisType==AxisType.HORIZONTAL ?
                                AxisLine.BOTTOM_LEFT_INDEX : AxisLine.TOP_RIGHT_INDEX;

            // Only linear axes honour the merge settings read further down.
            bool canMerge = false;

            switch ( scaling ) {
           
            case ScalingType.LINEAR:
                axis = new LinearAxis( axisType );
                canMerge = true;
                break;

            case ScalingType.LOGARITHMIC: {
                LogAxis logAxis=new LogAxis( axisType);

                axis =logAxis;
                // A LogBase value outside the three listed ones leaves the base at 10.
                LogBase logBase = (LogBase)axisData.getRawInteger( "scaling.logBase" );
               double d=10.0;
                switch ( logBase ) {
                case LogBase.BASE_10:
                    d =  10;
                    break;
                case LogBase.BASE_2:
                    d =  2;
                    break;
                case LogBase.BASE_E:
                    d= 2.718281828459045;
                    break;
                }

                logAxis.LogBase = d;
                if ( !LogAxis.Enabled ) {
                    axis = null;
                    return null; // Try again (linear axis, etc.)
                }
                break;
            }
            }

            // Any scaling type without a case reaches here with axis still null.
            if ( axis==null )
                return null;

            axis.UnitType = unitType;
            // The stored rescale value is shifted by one inside getRescale before it is applied.
            axis.setStandardAutoscale( getRescale (axisData) );
            axis.setRange(new GaltaVan.Util.Range(axisData.getRawFloat("scaling.rangeFrom"),
                axisData.getRawFloat("scaling.rangeTo")));
            
            bool multiOffset = false;
            bool multiScale = false;

            // Merging is skipped for both timepoint unit types and for log axes. Only MERGE_OFFSET
            // and MERGE_SCALING turn on a flag.
            if ( axisData.exists("scaling.mergeType") && unitType!=AxisUnitType.ACTUAL_TIMEPOINT &&
                        unitType!=AxisUnitType.RELATIVE_TIMEPOINT ) {
                if ( canMerge ) {
                    AxisMergeType mergeType = (AxisMergeType)axisData.getRawInteger("scaling.mergeType");
                    switch(mergeType) {
                    case AxisMergeType.MERGE_OFFSET:
                        multiOffset = true;
                        break;
                    case AxisMergeType.MERGE_SCALING:
                        multiScale = true;
                        break;
                    default:
                        break;
                    }
                }
            }

            axis.MultiOffset = multiOffset; 
            axis.MultiScale = multiScale;

            int i;

            // The three AxisLine objects are created before any visibility or tick flag is set, so
            // nothing from an earlier parse survives.
            for ( i=0; i<axisLineCount ; ++i ) 
                axis.axisLines[i] = new AxisLine();
                
            // Parse line attributes...

            bool showLeftBottom = axisData.getRawBoolean( "axisLines.showLeftBottom" );
            bool showMiddle = axisData.getRawBoolean( "axisLines.showMiddle" );
            bool showRightTop = axisData.getRawBoolean( "axisLines.showRightTop" );

            axis.axisLines[leftBottomIndex].wantAxisLine = showLeftBottom;
            axis.axisLines[middleIndex].wantAxisLine = showMiddle;
            axis.axisLines[rightTopIndex].wantAxisLine = showRightTop;

            axis.middleAxisLineLocation = axisData.getRawInteger("axisLines.middleAxisLinePlacement");

            // Placement 1 reads a percentage and divides it by 100, so 25 becomes 0.25. Placement
            // 2 takes the stored value as is. Any other placement leaves middleAxisLinePosition
            // untouched.
            switch ( axis.middleAxisLineLocation ) {
            case 1: // Parse percent
                axis.middleAxisLinePosition = axisData.getRawFloat("axisLines.middleAxisLinePercent")/100;                                       
                break;
            case 2: // Parse value
                axis.middleAxisLinePosition = axisData.getRawFloat("axisLines.middleAxisLinePosition");
                break;
            }

			axis.axisLinePen = GraphDataSetUtil.parsePenDescr( axisData.getDataSet("axisLines.line")); 

            // Parse quantity and unit attributes...
        
            int typeNUnit;
            // Collects flag bits for setTypeNUnit at the end. Only bit 8 is ever set, when the
            // quantity and unit are to serve as the axis label.
            typeNUnit=0;
            string quantity = axisData.getString( "quantityAndUnit.quantity" );
            string unit = axisData.getString( "quantityAndUnit.unit" );

            // Quantity-and-unit text is enabled on a line only if that axis line itself is shown.
            axis.axisLines[leftBottomIndex].wantTypeNUnitText = axisData.getRawBoolean( "quantityAndUnit.showLeftBottom" ) &&
                        showLeftBottom;
            axis.axisLines[middleIndex].wantTypeNUnitText = axisData.getRawBoolean( "quantityAndUnit.showMiddle" ) &&
                        showMiddle;
            axis.axisLines[rightTopIndex].wantTypeNUnitText = axisData.getRawBoolean( "quantityAndUnit.showRightTop" ) &&
                        showRightTop;

			axis.typeNUnitFont = GraphDataSetUtil.parseFont( axisData.getDataSet( "quantityAndUnit.font" ) );

            // Parse axis label...

            if ( axisData.getRawBoolean( "axisLabel.useQuantityAndUnitAsLabel" ) )
                typeNUnit|=8;

            axis.setAxisText( axisData.getString( "axisLabel.specifiedAxisLabel" ) ); 
		
			axis.axisTextFont = GraphDataSetUtil.parseFont( axisData.getDataSet( "axisLabel.font" ) );

			axis.AxisTextColor = GraphDataSetUtil.parseColor (axisData.getValue ("axisLabel.font.color"), false);
		
            // Axis label visibility is read only for the leftBottom and rightTop lines. The middle
            // line keeps its default.
            axis.axisLines[leftBottomIndex].wantAxisText = axisData.getRawBoolean( "axisLabel.showLeftBottom" ) &&
                        showLeftBottom;
            axis.axisLines[rightTopIndex].wantAxisText = axisData.getRawBoolean( "axisLabel.showRightTop" ) &&
                        showRightTop;

            // Parse axis ticks

            ParseTicks( axisData.getDataSet("majorTicks"),  axis.axisLinePen.Color, axisType,
                        axis.majorTicks,
                        axis.axisLines );

            // This call must follow the axis line setup, because setTickDirection copies each
            // line's wantAxisLine.
            ParseTicks( axisData.getDataSet("minorTicks"), axis.axisLinePen.Color,axisType,axis.minorTicks,
                        axis.axisLines );


            int axisLineByte;
            
            // A stored 1 shows tick texts, and a stored 2 shows tick texts and the offset text.
            // Both depend on the line being shown. Any other value sets neither.
            axisLineByte = axisData.getRawInteger( "majorTickLabels.showLeftBottom" );  // was 'usingOffset' in the old version...
            if ( axisLineByte==2 || axisLineByte==1 )
                axis.axisLines[leftBottomIndex].wantTickTexts = showLeftBottom;

            if ( axisLineByte==2 )
                axis.axisLines[leftBottomIndex].wantOffsetText = showLeftBottom;

		
            axisLineByte = axisData.getRawInteger( "majorTickLabels.showMiddle" );  // was 'usingOffset' in the old version...
            if ( axisLineByte==2 || axisLineByte==1 )
                axis.axisLines[middleIndex].wantTickTexts = showMiddle;

            if ( axisLineByte==2 )
                axis.axisLines[middleIndex].wantOffsetText = showMiddle;

		
            axisLineByte = axisData.getRawInteger( "majorTickLabels.showRightTop" );  
            if ( axisLineByte==2 || axisLineByte==1 )
                axis.axisLines[rightTopIndex].wantTickTexts = showRightTop;

            if ( axisLineByte==2 )
                axis.axisLines[rightTopIndex].wantOffsetText = showRightTop;
		
            axisData.getRawInteger( "majorTickLabels.format" );

            axisData.getRawBoolean("majorTickLabels.useOffset");
            axisData.getRawBoolean("majorTickLabels.hideFactorOne");
            axisData.getRawBoolean("majorTickLabels.hideExponentZero");
            axisData.getRawBoolean("majorTickLabels.individualOffsetPrefix"); // was individual_offset
            axisData.getRawInteger("majorTickLabels.maxDigits");


			axis.tickFont =GraphDataSetUtil.parseFont( axisData.getDataSet( "majorTickLabels.font" ) );
			axis.TickTextColor = GraphDataSetUtil.parseColor (axisData.getValue ("majorTickLabels.font.color"), false);

		 // note: we don't set tick Direction here, as this is covered above anyway
		    		
	      axis.setTypeNUnit( quantity, unit ,typeNUnit);
		
            return axis;
        }


        /// <summary>
        /// The ReportAxisData is attached as custom data only to a non-null axis. A
        /// DataSetException leads to a null return after Unexpected.exception.
        /// </summary>
        public override Axis createAxis( ReportAxisData reportAxisData )
        {
            try {
                Axis axis= ParseAxisData( reportAxisData.getAxisData() );
                if ( axis != null )
                    axis.setCustomData( reportAxisData );
                return axis;

            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }

            return null;
 
        }

		/// <summary>
		/// The unit may change only while no plot uses this axis id.
		/// </summary>
		public bool canChangeUnit(GraphManipulator graphManipulator,
		                          string axisId )
		{
			bool isPlotUsingAxis=graphManipulator.isPlotUsingAxis( axisId );
			if ( isPlotUsingAxis )
                        	 return false;
                        else
				return true;
		}

	
	public string getUnit(DataSet axisData) {
		try {
			string unit= axisData.getString( "quantityAndUnit.unit" );
			return unit;
		} catch (DataSetException e) {
			Unexpected.exception(e);
		}
		return null;
	}

	 /// <summary>
	 /// Falls back to LINEAR if reading throws. Codes 1 and 2 become LINEAR. Any other integer is
	 /// cast directly to ScalingType, unchecked.
	 /// </summary>
	 public ScalingType GetScaling( DataSet axisData )
        {
            ScalingType scaling=ScalingType.LINEAR;
            int c;
            try {
                c = axisData.getRawInteger("scaling.scalingType" );
                
                switch ( c ) {
                    case OldAbsoluteTimeScaling:
					scaling = ScalingType.LINEAR;
                    break;
                case OldRelativeTimeScaling:
                    scaling = ScalingType.LINEAR;
                    break;
                default:
                    scaling = (ScalingType)(c); // To make up for the old enum types
                    break;
                }

            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }

            return scaling;
        }

        public void SetScaling( DataSet axisData, ScalingType scaling )
        {
            axisData.setInteger("scaling.scalingType", (int)scaling);
      	}
		  
        /// <summary>
        /// An explicit unitType key wins. Without one, the unit type is derived from the old
        /// scalingType code. ACTUAL_UNIT results only when a usePrefix BooleanValue exists and is
        /// false, and every other case gives PREFIXED_UNIT.
        /// </summary>
        public AxisUnitType GetUnitType( DataSet axisData )
        {
            AxisUnitType unitType=AxisUnitType.PREFIXED_UNIT;
           
            try {
                if (axisData.exists ("scaling.unitType"))
                {
                    unitType = (AxisUnitType) axisData.getRawInteger ("scaling.unitType");
                }
                else
                { 
                    // backwards compatibility 
                    int scaling=axisData.getRawInteger("scaling.scalingType");

                    switch ( scaling ) {
                    case OldAbsoluteTimeScaling:
                        unitType=AxisUnitType.ACTUAL_TIMEPOINT;
                        break;
                    case OldRelativeTimeScaling:
                        unitType=AxisUnitType.RELATIVE_TIMEPOINT;
                        break;
                    default:
                        BooleanValue usePrefix = axisData.getValueWeak("majorTickLabels.usePrefix") as BooleanValue;

                        if ( usePrefix!=null &&  !usePrefix.Get().booleanValue())
                            unitType=AxisUnitType.ACTUAL_UNIT;
                        else // Includes also usePrefix==null, this in order to be as backwards
                             // compatible as possible
                            unitType=AxisUnitType.PREFIXED_UNIT; 
                        break;
                    }
                }
            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }

            return unitType;
        }

        /// <summary>
        /// Returns AbsTime.Undefined when the key is missing, is not a TimeValue, or holds an
        /// invalid number.
        /// </summary>
        public AbsTime GetTimeOrigin(DataSet axisData )
        {
            TimeValue value=axisData.getValueWeak("scaling.timeOrigin") as TimeValue;

            if (value != null)
            {
                DoubleEx nr=value.Get();
                if (nr.Valid)
                    return AbsTime.FromDouble((double)value.Get().Value);
            }
            return AbsTime.Undefined;
        }

        /// <summary>
        /// The read of the old type, the range shift and the write of the new type all happen under
        /// the scaling DataSet's lock, so they see one consistent state.
        /// </summary>
        public void SetUnitType( DataSet axisData, AxisUnitType unitType )
        {
			
            DataSet scaling = axisData.getDataSet("scaling");
			using (AcquiredLock scalingLock = scaling.Lock(3)) // use the lock on the scaling dataset, because of setRange 
			{
            		AxisUnitType oldType=GetUnitType( axisData );
        		
            		// Setting the same type again changes nothing.
            		if ( oldType!=unitType ) {
                		// make time offset in (micro)seconds

                		if ( oldType==AxisUnitType.ACTUAL_TIMEPOINT
                     		|| unitType==AxisUnitType.ACTUAL_TIMEPOINT) {
    						// The range is shifted only when the change is to or from
    						// ACTUAL_TIMEPOINT and a valid origin exists. Otherwise only the
    						// unitType key changes.
    						TimeValue timeOrigin=scaling.getValueWeak("timeOrigin") as TimeValue;
                    	    if (timeOrigin != null) 
			            {
				      DoubleEx timeOriginDoubleEx=timeOrigin.Get ();
					
				      if (timeOriginDoubleEx.Valid)
				        {
                       		 		double origin = timeOrigin.Get().Value;
						double from = scaling.getRawFloat ("rangeFrom");
						double to = scaling.getRawFloat ("rangeTo");

                        			// Example with origin 1000: an absolute range of 1005..1010
                        			// becomes the relative range 5..10, and the reverse change
                        			// adds 1000 back.
                        			if ( oldType==AxisUnitType.ACTUAL_TIMEPOINT) {
							from -= origin;
							to -= origin;
               					} else {
							from += origin;
							to += origin;
						}
						
						scaling.setFloat ("rangeFrom", from);
						scaling.setFloat ("rangeTo",to);
				        }
                    		}
                		}

                		scaling.setInteger("unitType", (int)unitType );
	            }
		} // lock
        }

        
        
        /// <summary>
        /// The stored value is one less than the enum value, so a stored 0 maps to enum value 1.
        /// setRescale subtracts the one again. NEXT is returned if reading throws.
        /// </summary>
        public StandardAutoscale getRescale( DataSet axisData ) {
            try {
                return (StandardAutoscale)(axisData.getRawInteger( "scaling.rescale" ) + 1);
            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }

            return StandardAutoscale.NEXT;
        }

        public void setRescale( DataSet axisData, StandardAutoscale rescale ) {
            axisData.setInteger( "scaling.rescale", (int)rescale -1);
        }

        /// <summary>
        /// Writing an explicit range also switches rescale to FORCED.
        /// </summary>
        public void SetRange(DataSet axisData, GaltaVan.Util.Range range)
        {
            axisData.setFloat ("scaling.rangeFrom", range.From);
            axisData.setFloat ("scaling.rangeTo", range.To);
            setRescale(axisData, StandardAutoscale.FORCED);
        }
	
	/// <summary>
	/// The three font setters write into the same font subsets that ParseAxisData later reads.
	/// </summary>
	public void setAxisTextFont( ReportAxisData axisData, FontDescr font )
        {
            try {
                DataSet fontData=axisData.getAxisData().getDataSet("axisLabel.font");
                GraphDataSetUtil.setFontData( fontData, font ); 
            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }
        }
        
        public void setQuantityAndUnitFont( ReportAxisData axisData, FontDescr font )
        {
            try {
                DataSet fontData=axisData.getAxisData().getDataSet("quantityAndUnit.font");
                GraphDataSetUtil.setFontData( fontData, font ); 
            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }
        }

        public void setTickAndOffsetFont( ReportAxisData axisData, FontDescr font )
        {
            try {
                DataSet fontData=axisData.getAxisData().getDataSet("majorTickLabels.font");
                GraphDataSetUtil.setFontData( fontData, font ); 
            } catch ( DataSetException e ) {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// An axisId of 0 is named the x axis, and any other id the y axis.
        /// </summary>
        public override string getName() {
            if ( axisId==0 )
                return "X-Axis";
		    
            return "Y-Axis";
        }

	public override System.Type[] getPropertyPages() {
		return new Type[] { typeof(ScalarAxisPropertiesForm) };
	}
	
	public override int getId() {
		return axisId;
	}
    }
}
