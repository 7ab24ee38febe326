/*
 * A layout box placed in paper space. It keeps a top-left point and an extent, and optionally data
 * used when the box was first generated. Its position is either tied to an anchor or given as a
 * page index: SetAnchorData and SetIndexPage each clear the other. The DataSet constructor and
 * toDataSet read and write the same keys, so a box survives a round trip.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
	public class PaperSpaceLayoutBox: LayoutBox
	{
        private AnchorData anchorData;
        private IntEx indexPage;

        public PointD topLeft;
        public PointD currentExtent;

        internal InitialBoxGenerationData generationData;
		public PaperSpaceLayoutBox()
        {
        }
		public PaperSpaceLayoutBox( DataSet layoutBoxData ): base( layoutBoxData )
		{
            // An "anchorName" string becomes a top-left box anchor. If "anchorData" is also
            // present it is read second and replaces it.
            if( layoutBoxData.exists( "anchorName" ) )
            {
                String s = layoutBoxData.getString( "anchorName" );
                if( s != null )
                {
                    HandledName name = NamingThreadContext.getHandledName( s );
                    anchorData = new BoxAnchorData( name, BoxAnchorPosition.TopLeft );
                }
            }
            if( layoutBoxData.exists( "anchorData" ) ){
                DataSet anchor = layoutBoxData.getDataSet( "anchorData" );
                // The anchor's own DataSet picks its concrete type through the report factory.
                anchorData = (AnchorData)ReportStreamableFactory.create( anchor );
            }
            topLeft = ReportDataSetUtil.parsePoint( layoutBoxData.getDataSet( "topLeft" ) );
            currentExtent = ReportDataSetUtil.parsePoint( layoutBoxData.getDataSet( "currentExtent" ) );

            // A page index is read only for unanchored boxes, and defaults to page 0 when absent.
            if( anchorData == null )
            {
                if( layoutBoxData.exists("indexPage") )
			    {
				    indexPage = layoutBoxData.GetIntEx("indexPage");
			    }else{
				    indexPage = 0;
			    }
            }

            if( layoutBoxData.exists( "generationData" ) )
            {
                generationData = new InitialBoxGenerationData( layoutBoxData.getDataSet( "generationData" ) );
            }
        }


        public AnchorData AnchorData
        {
            get{return anchorData;}
        }

        internal string AnchorName
        {
            get{return anchorData == null ? null : anchorData.Key.Name;}
        }
        /// <summary>
        /// Setting an anchor marks the page undefined. Clearing an existing anchor falls back to
        /// page 0. Clearing when there was no anchor leaves the page as it was.
        /// </summary>
        internal void SetAnchorData( AnchorData anchorData )
        {
            bool hadAnchor = this.anchorData != null;
            this.anchorData = anchorData;
            if( anchorData != null )
            {
                this.indexPage = IntEx.Undefined;
            }
            else if( hadAnchor )
            {
                this.indexPage = 0;
            }
        }
        
        public IntEx IndexPage
        {
            get{ return indexPage; }
        }
        /// <summary>
        /// Choosing a page detaches the box from any anchor.
        /// </summary>
        internal void SetIndexPage( int indexPage )
        {
            this.indexPage = indexPage;
            anchorData = null;
        }
		/// <summary>
		/// Writes either the anchor or the page index, never both, matching how the constructor
		/// chooses between them.
		/// </summary>
		protected override DataSet toDataSet()
		{
			DataSet ret = base.toDataSet( "PaperSpaceLayoutBox:LayoutBox" );

            if( anchorData != null )
            {
                ret.addValue( anchorData.toDataSet(), "anchorData" );
            }else{
    			ret.setInteger( "indexPage", indexPage.Value );
            }
            ret.addValue( ReportDataSetUtil.createPointData( topLeft ), "topLeft" );
            ret.addValue( ReportDataSetUtil.createPointData( currentExtent ), "currentExtent" );
            if( generationData != null )
            {
                ret.addValue( generationData.toDataSet(), "generationData" );
            }
			return ret;
		}
	}
}
