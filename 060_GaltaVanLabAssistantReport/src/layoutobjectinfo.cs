/*
 * Base for layout object metadata that serializes to a DataSet, plus two static factories that
 * switch on type. parseLayoutObject reads the first superclass type name from the data's heritage
 * and builds the matching info subclass, throwing DataSetException for unknown names.
 * createViewElement maps a layout object's info to the view element that displays it.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Report.Graph;

namespace GaltaVan.LabAssistant.Report
{
    public abstract class LayoutObjectInfo
    {
        public abstract DataSet toDataSet();

        internal DataSet InternalToDataSet()
        {
            return toDataSet();
        }

        internal static LayoutObjectInfo parseLayoutObject( DataSet layoutInfoData )
        {
            Heritage H;
            string value;
            H = layoutInfoData.getHeritage();
            // Only the heritage entry at index 0 is checked, and names are matched exactly and
            // case-sensitively.
            value = H.getSuperclassType( 0 );
            if( value.Equals( "GraphLayoutObjectInfo" ) )
            {
                return new GraphLayoutObjectInfo( layoutInfoData );
            }
            else if( value.Equals( "RTFLabelLayoutObjectInfo" ) )
            {
                return new RTFLabelLayoutObjectInfo( layoutInfoData );
            }
            else if( value.Equals( "LegendLayoutObjectInfo" ) )
            {
                return new LegendLayoutObjectInfo( layoutInfoData );
            }
            else if( value.Equals( "RTFSlaveInfo" ) )
            {
                return new RTFSlaveInfo( layoutInfoData );
            }
            throw new DataSetException( "Unknown type: " + value );
        }

        internal static ReportViewElement createViewElement( LayoutObject layoutObject, DataObject dataObject )
        {
            LayoutObjectInfo info;
            info = layoutObject.Info;
            // RTF labels and RTF slaves share RTFViewElement. Each branch casts the layout object
            // to LayoutBox, which throws for any other type. An unrecognised info type returns
            // null.
            if( info is RTFLabelLayoutObjectInfo || info is RTFSlaveInfo )
            {
                return new RTFViewElement( (LayoutBox)layoutObject );
            }
            else if( info is GraphLayoutObjectInfo )
            {
                return new GraphViewElement( (LayoutBox)layoutObject );
            }
            else if( info is LegendLayoutObjectInfo )
            {
                return new LegendViewElement( ( LayoutBox )layoutObject );
            }
            return null;
        }
    }
}
