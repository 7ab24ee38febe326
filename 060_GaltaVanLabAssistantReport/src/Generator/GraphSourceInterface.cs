/*
 * Wrappers the report generator uses to place elements on a page. GraphSourceInterface pastes a
 * graph element's layout object and returns the generator's graph interface with a display name.
 * BoxLayoutInterface edits the paper-space box behind an element, writing position and size
 * straight into the box. That box is then either anchored to another element's layout object or
 * pinned to the first page with no anchor.
 */
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Graph;

namespace GaltaVan.LabAssistant.Report.Generator
{
    public class GraphSourceInterface : ElementSourceInterface
    {
        internal GraphSourceInterface(ReportGenerator generator, string sourceName)
            : base(generator, sourceName)
        {
        }

        /// <summary>
        /// Pastes the layout object before fetching the graph interface by source name, so the
        /// returned interface refers to an element already in the layout; the localized name is set
        /// on it before returning.
        /// </summary>
        public GraphInterface print(string localizedName)
        {
            pasteLayoutObject();
            GraphInterface graphInterface = generator.getGraphInterface(sourceName);
            graphInterface.LocalizedName = localizedName;
            return graphInterface;
        }
    }

    public class LayoutObjectInterface
    {
        internal ElementInterface elementInterface;

        internal LayoutObjectInterface(ElementInterface elementInterface)
        {
            this.elementInterface = elementInterface;
        }
    }

    public class BoxLayoutInterface : LayoutObjectInterface
    {
        internal LayoutBox layoutBox;

        internal BoxLayoutInterface(ElementInterface elementInterface)
            : base(elementInterface)
        {
            // Assumes the wrapped element's layout object is a LayoutBox; any other type throws
            // InvalidCastException here.
            layoutBox = (LayoutBox) elementInterface.layoutObject;
        }

        public void setRelativeRectangle(RectangleD rectangle, LayoutObjectInterface anchor)
        {
            // Requires a paper-space box: rectangle X and Y become the top-left corner, and Width
            // and Height become the current extent.
            PaperSpaceLayoutBox layoutPaperSpaceBox = (PaperSpaceLayoutBox) layoutBox;
            layoutPaperSpaceBox.topLeft.X = rectangle.X;
            layoutPaperSpaceBox.topLeft.Y = rectangle.Y;
            layoutPaperSpaceBox.currentExtent.X = rectangle.Width;
            layoutPaperSpaceBox.currentExtent.Y = rectangle.Height;
            if(anchor != null)
            {
                // A box anchor is tied to the anchor's top-left corner; any other layout object
                // gets a plain anchor by its handled key.
                if(anchor.elementInterface.layoutObject is LayoutBox)
                    layoutPaperSpaceBox.SetAnchorData(new BoxAnchorData(anchor.elementInterface.layoutObject.HandledKey,
                        BoxAnchorPosition.TopLeft));
                else
                    layoutPaperSpaceBox.SetAnchorData(new AnchorData(anchor.elementInterface.layoutObject.HandledKey));
            }
            else
            {
                // With no anchor the box goes on page index 0 and any earlier anchor is removed,
                // so the rectangle is absolute on that page.
                int index = 0;
                layoutPaperSpaceBox.SetIndexPage(index);
                layoutPaperSpaceBox.SetAnchorData(null);
            }
        }

        public void setAbsoluteRectangle(RectangleD rectangle)
        {
            setRelativeRectangle(rectangle, null);
        }

        public void trim()
        {
        }

        public void center()
        {
        }
    }
}
