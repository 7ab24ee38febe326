/*
 * Carries RTF layout settings (a default text color, an optional default font and x/y trim flags)
 * and converts them to and from a DataSet; the label subclass adds an RTF label string. The
 * subclass's DataSet constructor and toDataSet chain through the base, so the shared fields are
 * read and written in one place.
 */
namespace GaltaVan.LabAssistant.Report
{
	using System.Drawing;

	using GaltaVan.DataSets;
	using GaltaVan.UI;

	public class RTFLayoutObjectInfo : LayoutObjectInfo
	{
		internal FontDescr defaultFont;
		internal Color defaultTextColor = Color.Black;
        internal bool xTrim = true;
        internal bool yTrim = true;

		private static readonly FontDescr defaultDefaultFont = new FontDescr(new Font("Times New Roman", 12));

		internal RTFLayoutObjectInfo()
		{
		}

        internal RTFLayoutObjectInfo(DataSet data)
        {
            // Read without an exists check, unlike the font and trim values, which keep their
            // field defaults when their keys are absent.
            defaultTextColor = ReportDataSetUtil.parseColor( data.getValue("defaultTextColor"), false );
            if( data.exists( "defaultFont" ) ) {
                defaultFont = GaltaVan.LabAssistant.Report.Graph.GraphDataSetUtil.parseFont( data.getDataSet( "defaultFont" ) );
            }
            if( data.exists( "xTrim" ) ) {
                xTrim = data.getRawBoolean( "xTrim" );
            }
            if( data.exists( "yTrim" ) ) {
                yTrim = data.getRawBoolean( "yTrim" );
            }
        }

		protected virtual DataSet toDataSet(string className)
		{
			DataSet reportObjectData = new DataSet( className );
			reportObjectData.addValue( ReportDataSetUtil.createColorData(defaultTextColor), "defaultTextColor" );
			// The font is written only when set, so reading the data back leaves defaultFont null.
			if( defaultFont != null )
				reportObjectData.addValue( Report.Graph.GraphDataSetUtil.createFontData(defaultFont), "defaultFont" );

            reportObjectData.setBoolean( "xTrim", xTrim);
            reportObjectData.setBoolean( "yTrim", yTrim);
			return reportObjectData;
		}

		public override DataSet toDataSet()
		{
			return toDataSet( "RTFLayoutObjectInfo" );
		}

	}

	public class RTFLabelLayoutObjectInfo : RTFLayoutObjectInfo
	{
		internal string rtfLabel;

		public RTFLabelLayoutObjectInfo()
		{
		}

        internal RTFLabelLayoutObjectInfo(DataSet infoData):base(infoData)
        {
			rtfLabel = infoData.getString( "rtfLabel" );
        }

		public override DataSet toDataSet()
		{
			// Reuses the base writer under this class's own name, then adds rtfLabel, which the
			// DataSet constructor reads back.
			DataSet reportObjectData = base.toDataSet( "RTFLabelLayoutObjectInfo" );
			reportObjectData.setString( "rtfLabel", rtfLabel );
			return reportObjectData;
		}
	}
}
