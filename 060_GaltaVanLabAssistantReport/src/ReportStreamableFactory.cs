/*
 * Wraps one shared StreamableFactory that rebuilds report objects from DataSets by type name. The
 * static constructor registers four built-in report types before first use. register lets other
 * code add more types to the same factory.
 */
using System;
using GaltaVan.DataSets;

namespace  GaltaVan.LabAssistant.Report
{
	public class ReportStreamableFactory
	{
        
        private static StreamableFactory factory = new StreamableFactory();
        
        static ReportStreamableFactory()
        {
            register ( typeof (PaperSpaceLayoutBox), "PaperSpaceLayoutBox" );
            register ( typeof (PlotSpaceLayoutBox), "PlotSpaceLayoutBox" );
            register ( typeof( ShadowObject ), "ShadowObject" ); 
            register ( typeof( BoxAnchorData ), "BoxAnchorData" ); 
        }
        public static DataSetStreamable create(DataSet dataset)
        {
            return factory.create(dataset);
        }
        public static void register(Type streamableClass, String typeName)
        {
            factory.register(streamableClass, typeName);
        }
	}

}
