/*
 * Gives the report generator access to a layout element's RTF text, which is kept in the element's
 * info object. setRTF replaces any info that is not an RTFLabelLayoutObjectInfo with a fresh one
 * before writing the text, so earlier non-RTF info is discarded. getLabel returns null for such
 * info instead of throwing.
 */
using System.Windows.Forms; 
using System.Drawing.Drawing2D; 

using  GaltaVan.LabAssistant.Core;
using  GaltaVan.UI;
using  GaltaVan.DataSets; 
using  GaltaVan.UI.Plots;
using GaltaVan.Drawing; 
using GaltaVan.Print;
using GaltaVan.WinInterop; 
using  GaltaVan.Documents;
using  GaltaVan.LabAssistant.Report.Layout; 

namespace  GaltaVan.LabAssistant.Report.Generator
{	

    public class RTFInterface : ElementInterface
    {
        internal RTFInterface(ReportGenerator generator, string sourceName, LayoutObject layoutObject, DataObject dataObject) 
            : base (generator, sourceName, layoutObject, dataObject) 
        {
        }
        public void setRTF(string text)
        {
            if ( !(info is RTFLabelLayoutObjectInfo ) )
            {
                info = new RTFLabelLayoutObjectInfo();
                ((RTFLabelLayoutObjectInfo)info).rtfLabel = text;
            }

            ((RTFLabelLayoutObjectInfo)info).rtfLabel = text;
        }
        public string getLabel()
        {
            if ( !(info is RTFLabelLayoutObjectInfo ) )
                return null;

            return ((RTFLabelLayoutObjectInfo)info).rtfLabel;
        }
    }
}
