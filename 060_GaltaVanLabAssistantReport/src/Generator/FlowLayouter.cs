/*
 * Places a report's page-space boxes one below another across pages, then writes the resulting
 * pages and positions back into the layout. flow drives the run: it derives geometric "box above"
 * dependencies, trims boxes to their content, then sweeps the objects repeatedly, placing each one
 * only once every box it depends on is placed, at the lowest of their bottoms plus distance. A box
 * that crosses the page break is pushed to the next page or, for RTF labels, poured into several
 * page ranges; a keep-together conflict unwinds earlier placements through tearUpDecisionTill.
 * Results are kept in laidOutObjects, indexed like reportLayout.layoutObjects, and layOutOrder
 * records the placement order used for unwinding. At the end, movable boxes take their first
 * range, and any further ranges become chained slave boxes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using GaltaVan.Dialogs;
using GaltaVan.Util;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.Triggers;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using WinLabel = System.Windows.Forms.Label;
using System.Windows.Forms;
using PropertyControls = LabAssistant.UI.PropertyControls;

namespace GaltaVan.LabAssistant.Report.Generator {
    /// <summary>
    /// flow rebuilds laidOutObjects, tearCounter and layOutOrder on each call, while the name table
    /// behind findObject is built lazily on the first lookup.
    /// </summary>
    internal class FlowLayouter {
        /// <summary>
        /// The ranges of pages on which a layout object is laid out. Normally,
        /// only one interval is needed, but some objects, notably text can be
        /// broken into several intervals that are laid out on different pages.
        /// </summary>
        private class VerticalRange {
            private int indexPage;
            private double top;
            private double bottom;
            public VerticalRange(int indexPage, double top, double bottom) {
                this.indexPage = indexPage;
                this.top = top;
                this.bottom = bottom;
            }
            /// <summary>
            /// Both ends must be on the same page, so a single range never spans a page break;
            /// mismatched pages throw ArgumentException.
            /// </summary>
            public VerticalRange(VerticalPosition top, VerticalPosition bottom) {
                this.indexPage = top.IndexPage;
                if (bottom.IndexPage != this.indexPage) {
                    throw new ArgumentException("top.IndexPage != bottom.IndexPage");
                }
                this.top = top.Y;
                this.bottom = bottom.Y;
            }
            public int IndexPage {
                get { return this.indexPage; }
            }
            public double Top {
                get {
                    return this.top;
                }
            }
            public double Bottom {
                get {
                    return this.bottom;
                }
            }
            public double Height {
                get {
                    return this.bottom - this.top;
                }
            }
        }
        /// <summary>
        /// Records where one object was placed as one or more page ranges in placement order; Top
        /// comes from the first range and Bottom from the latest one, so for poured text Bottom
        /// lies on the last page used.
        /// </summary>
        private class LaidOutObject {
            private VerticalRange[] ranges;
            private bool isInitialized = false;
            private VerticalPosition top;
            private VerticalPosition bottom;
            /// <summary>
            /// The first call creates the array and sets both ends; later calls append and move
            /// only Bottom.
            /// </summary>
            internal void AddRange(VerticalRange range) {
                if (!isInitialized) {
                    ranges = new VerticalRange[1] { range };
                    top = new VerticalPosition(range.IndexPage, range.Top);
                    bottom = new VerticalPosition(range.IndexPage, range.Bottom); ;
                    isInitialized = true;
                } else {
                    ranges = ArrayUtilities.Add(ranges, range);
                    bottom = new VerticalPosition(range.IndexPage, range.Bottom);
                }
            }
            internal VerticalPosition Top {
                get { return top; }
            }
            internal VerticalPosition Bottom {
                get { return bottom; }
            }
            internal VerticalRange this[int index] {
                get { return ranges[index]; }
            }
            /// <summary>
            /// Count is 0 before the first AddRange, but the indexer has no such guard because
            /// ranges is still null then.
            /// </summary>
            internal int Count {
                get {
                    if (!isInitialized) { return 0; }
                    return ranges.Length;
                }
            }
        }

        /// <summary>
        /// counter is how many times placement was unwound back to this object; indexPage is the
        /// page it must then start on.
        /// </summary>
        private struct TearInfo {
            internal int counter;
            internal int indexPage;
        }
        internal ReportLayout reportLayout;
        internal ReportData reportData;
        /// <summary>
        /// Maps each object's Key to its index in reportLayout.layoutObjects.
        /// </summary>
        private Hashtable indexFromName = new Hashtable();
        private bool isNameHashtableUpToDate = false;

        /// <summary>
        /// Entry i stays null while object i is unplaced; the sweep in flow and
        /// FindNonLaidOutObject both rely on that.
        /// </summary>
        private LaidOutObject[] laidOutObjects;
        private TearInfo[] tearCounter;
        /// <summary>
        /// Indices of placed objects in placement order; tearUpDecisionTill pops from the end.
        /// </summary>
        private IntVector layOutOrder = new IntVector();

        /// <summary>
        /// Keeps track of whether objects are above or below each other.
        /// </summary>
        internal FlowDependency[][] implicitFlowDependencies;
        private GaltaVan.Drawing.IMetricsGraphicsProvider graphicsCreator;

        public FlowLayouter(GaltaVan.Drawing.IMetricsGraphicsProvider graphicsCreator, ReportLayout reportLayout, ReportData reportData) {
            this.graphicsCreator = graphicsCreator;
            this.reportLayout = reportLayout;
            this.reportData = reportData;
        }
        public FlowLayouter(GaltaVan.Drawing.IMetricsGraphicsProvider graphicsCreator, ReportLayout reportLayout) : this(graphicsCreator, reportLayout, null) {
        }


        /// <summary>
        /// Counter values 0 through 5 still permit a tear-up, so an object can be torn up six times
        /// and the seventh request returns false.
        /// </summary>
        private int MAX_NUM_TEAR_UPS = 5;


        /// <summary>
        /// Tolerance used when testing whether one box ends at or above another's top, so boxes
        /// that merely touch still count as stacked.
        /// </summary>
        private double EpsilonMM = 1e-7;

        /// <summary>
        /// Linear search by data object name; returns null when there is no report data or no
        /// match.
        /// </summary>
        private DataObject getData(string name) {
            if (reportData == null) { return null; }
            ArrayList dataObjects = reportData.dataObjects;
            for (int i = 0; i < dataObjects.Count; i++) {
                DataObject dataObject = (DataObject)dataObjects[i];
                if (name.Equals(dataObject.name.getName())) { return dataObject; }
            }
            return null;
        }

        /// <summary>
        /// Sums topLeft offsets along the anchor chain up to the box that has no anchor and takes
        /// the page from that root. Example: a box at (10,5) anchored to A at (20,30), where A has
        /// no anchor, gives (30,35) on A's page.
        /// </summary>
        private PagedPointEx GetOriginOfPaperSpaceBox(PaperSpaceLayoutBox paperBox) {
            string key = paperBox.AnchorName;
            PointD topLeft = paperBox.topLeft;
            PaperSpaceLayoutBox anchorBox = paperBox;
            while (key != null) {
                LayoutObject layoutObject = getLayoutObject(key);
                // An unknown anchor name yields null from getLayoutObject and also fails this
                // test, which makes the whole origin undefined.
                if (!(layoutObject is PaperSpaceLayoutBox)) {
                    return PagedPointEx.Undefined;
                }
                PaperSpaceLayoutBox anchor = (PaperSpaceLayoutBox)layoutObject;
                anchorBox = anchor;
                topLeft = new PointD(topLeft.X + anchor.topLeft.X, topLeft.Y + anchor.topLeft.Y);
                key = anchor.AnchorName;
            }
            return new PagedPointEx(anchorBox.IndexPage.Value, topLeft);
        }

        /// <summary>
        /// Trims every box interactor against one shared metrics graphics so that currentExtent
        /// matches its content; other interactor kinds are left untouched.
        /// </summary>
        private void trim() {
            using (HybridGraphics hybridGraphics = graphicsCreator.CreateMetricsGraphics()) {
                TrimContainer trimContainer = new TrimContainer(hybridGraphics);
                ReportViewer viewer = new ReportViewer(reportLayout, graphicsCreator);
                for (int i = 0; i < reportLayout.layoutObjects.Length; i++) {
                    LayoutObject layoutObject = reportLayout.layoutObjects[i];
                    LayoutObjectViewer layoutObjectViewer = viewer.getLayoutObjectViewer(layoutObject);

                    LayoutObjectInteractor interactor = layoutObjectViewer.getInteractor(trimContainer);
                    if (interactor is LayoutBoxInteractor) {
                        LayoutBoxInteractor boxInteractor = (LayoutBoxInteractor)interactor;
                        boxInteractor.trim(hybridGraphics, null);
                    }
                }
            }
        }

        /// <summary>
        /// Adds to tmpLayoutObjects a dependency on each box that lies above paperBox: any box with
        /// a defined origin on an earlier page, or one on the same page that ends above it and
        /// overlaps it horizontally.
        /// </summary>
        private void getImplicitDependencies(PaperSpaceLayoutBox paperBox, ArrayList tmpLayoutObjects) {
            PagedPointEx pos = GetOriginOfPaperSpaceBox(paperBox);

            for (int i = 0; i < reportLayout.layoutObjects.Length; i++) {
                LayoutObject layoutObject = reportLayout.layoutObjects[i];
                if (layoutObject is PaperSpaceLayoutBox) {
                    PaperSpaceLayoutBox secondBox = (PaperSpaceLayoutBox)layoutObject;
                    PagedPointEx secondOrigin = GetOriginOfPaperSpaceBox(secondBox);
                    if (secondOrigin.Valid && pos.IndexPage >= secondOrigin.IndexPage) {
                        if (pos.IndexPage == secondOrigin.IndexPage) {
                            // Skips the other box when its bottom lies lower than this box's top
                            // by more than EpsilonMM; this also skips the box itself when its
                            // height exceeds the epsilon. Example: top 50 and another box spanning
                            // 20 to 50 is kept, because 50 + 1e-7 < 50 is false.
                            if (pos.Point.Y + EpsilonMM < secondOrigin.Point.Y + secondBox.currentExtent.Y) {
                                continue;
                            }
                            // This check and the next one skip boxes with no horizontal overlap;
                            // edges that exactly touch still count as overlapping.
                            if (pos.Point.X > secondOrigin.Point.X + secondBox.currentExtent.X) {
                                continue;
                            }
                            if (pos.Point.X + paperBox.currentExtent.X < secondOrigin.Point.X) {
                                continue;
                            }
                        }
                        // Implicit dependencies carry distance 0 and no keep-with flag.
                        FlowDependency f = new FlowDependency(
                            layoutObject.HandledKey, 0, false);
                        tmpLayoutObjects.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// Runs before trim, so the geometric tests here see extents from before trimming.
        /// </summary>
        private void establishImplicitFlowDependencies() {
            ArrayList depList = new ArrayList();
            implicitFlowDependencies = new FlowDependency[reportLayout.layoutObjects.Length][];
            for (int i = 0; i < reportLayout.layoutObjects.Length; i++) {
                LayoutObject layoutObject = reportLayout.layoutObjects[i];
                if (layoutObject is PaperSpaceLayoutBox) {
                    PaperSpaceLayoutBox paperBox = (PaperSpaceLayoutBox)layoutObject;
                    depList.Clear();
                    bool detectAbove = false;
                    InitialBoxGenerationData gd = paperBox.generationData;
                    if (gd != null && gd.flowDependencies != null) {
                        for (int j = 0; j < gd.flowDependencies.Length; j++) {
                            FlowDependency dep = gd.flowDependencies[j];
                            // A dependency with a null name is a marker asking for the boxes above
                            // to be found geometrically.
                            if (dep.name == null) {
                                detectAbove = true;
                                getImplicitDependencies(paperBox, depList);
                            }
                        }
                    }
                    // Named dependencies are appended after the geometric ones; a box without a
                    // marker keeps a null entry, and getDependencies then falls back to its
                    // explicit list.
                    if (detectAbove) {
                        for (int j = 0; j < gd.flowDependencies.Length; j++) {
                            FlowDependency dep = gd.flowDependencies[j];
                            if (dep.name != null) {
                                depList.Add(dep);
                            }
                        }
                        implicitFlowDependencies[i] = (FlowDependency[])ArrayUtilities.toArray(
                            depList, typeof(FlowDependency));
                    }
                }
            }
        }


        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so two objects sharing a Key make the build
        /// fail; objects with a null Key are left out and cannot be found.
        /// </summary>
        private void buildHashtable() {
            indexFromName.Clear();
            for (int i = 0; i < reportLayout.layoutObjects.Length; i++) {

                string name = reportLayout.layoutObjects[i].Key;
                if (name != null) {
                    indexFromName.Add(name, new CInteger(i));
                }
            }
            isNameHashtableUpToDate = true;
        }

        /// <summary>
        /// Returns -1 for names not in the table.
        /// </summary>
        private int findObject(string name) {
            if (!isNameHashtableUpToDate) { buildHashtable(); }
            CInteger i = ((CInteger)indexFromName[name]);

            if (i == null) { return -1; }
            return i.intValue();
        }

        private LayoutObject getLayoutObject(string name) {
            int index = findObject(name);
            if (index < 0) { return null; }
            return reportLayout.layoutObjects[index];
        }

        /// <summary>
        /// Returns null both for unknown names and for objects not yet placed, and flow treats both
        /// as an unresolved dependency.
        /// </summary>
        private LaidOutObject getLaidOutObject(string name) {
            int index = findObject(name);
            if (index < 0) { return null; }

            return laidOutObjects[index];
        }
        /// <summary>
        /// Unknown names count as laid out.
        /// </summary>
        private bool isLaidOut(string name) {
            int index = findObject(name);
            if (index < 0) { return true; }

            return laidOutObjects[index] != null;
        }

        /// <summary>
        /// Undoes placements newest first until it reaches indexObject, clearing each entry in
        /// laidOutObjects. The target gets a higher tear counter and must restart one page below
        /// where its top was placed, unless it has used up its tear-ups, in which case the call
        /// returns false.
        /// </summary>
        private bool tearUpDecisionTill(int indexObject) {
            while (layOutOrder.Count > 0) {
                int objectIndex = layOutOrder[layOutOrder.Count - 1];
                layOutOrder.RemoveAt(layOutOrder.Count - 1);
                LaidOutObject laidOutObject = laidOutObjects[objectIndex];
                laidOutObjects[objectIndex] = null;
                if (objectIndex == indexObject) {
                    if (tearCounter[indexObject].counter > MAX_NUM_TEAR_UPS) {
                        return false;
                    }
                    tearCounter[objectIndex].counter++;
                    // Example: a target whose top was on page 3 is next placed at the top of page
                    // 4.
                    tearCounter[objectIndex].indexPage = laidOutObject.Top.IndexPage + 1;
                    return true;
                }
                // Objects placed after the target lose their tear history, so they are positioned
                // freely on the next attempt.
                tearCounter[objectIndex].counter = 0;
            }
            // Reached only when indexObject is not in layOutOrder.
            throw new ArgumentException("The object had not been laid out");
        }

        /// <summary>
        /// This and the next two helpers support only paper-space boxes and throw for any other
        /// kind.
        /// </summary>
        private double getHeight(LayoutObject layoutObject) {
            if (layoutObject is PaperSpaceLayoutBox) {
                return ((PaperSpaceLayoutBox)layoutObject).currentExtent.Y;
            }
            throw new ArgumentException("Unknown type of layoutObject");
        }

        private double getWidth(LayoutObject layoutObject) {
            if (layoutObject is PaperSpaceLayoutBox) {
                return ((PaperSpaceLayoutBox)layoutObject).currentExtent.X;
            }
            throw new ArgumentException("Unknown type of layoutObject");
        }

        /// <summary>
        /// Uses the absolute origin from the anchor chain, so anchored boxes report their position
        /// on the page.
        /// </summary>
        private VerticalPosition getTop(LayoutObject layoutObject) {
            if (layoutObject is PaperSpaceLayoutBox) {
                PaperSpaceLayoutBox paperObject = (PaperSpaceLayoutBox)layoutObject;
                PagedPointEx paperPos = GetOriginOfPaperSpaceBox(paperObject);
                return new VerticalPosition(paperPos.IndexPage, paperPos.Point.Y);
            }
            throw new ArgumentException("Unknown type of layoutObject");
        }

        /// <summary>
        /// Top of the printable area is the top margin on any page.
        /// </summary>
        private VerticalPosition getPositionPageTop(int indexPage) {
            double y = reportLayout.PaperInfo.topLeftMargin.Y;
            return new VerticalPosition(indexPage, y);
        }

        /// <summary>
        /// Example: a paper height of 297 with a bottom margin of 20 puts the break at 277.
        /// </summary>
        private VerticalPosition getPositionPageBreak(int indexPage) {
            double y = reportLayout.PaperExtent.Y - reportLayout.PaperInfo.bottomRightMargin.Y;
            return new VerticalPosition(indexPage, y);
        }

        private bool isBelowPageBreak(VerticalPosition position) {
            VerticalPosition pageBreak = getPositionPageBreak(position.IndexPage);
            return position > pageBreak;
        }
        private VerticalPosition moveToNextPage(VerticalPosition position) {
            return getPositionPageTop(position.IndexPage + 1);
        }
        /// <summary>
        /// Only RTF labels in paper-space boxes can be split across pages.
        /// </summary>
        private bool canBreak(LayoutObject layoutObject) {
            if (!(layoutObject.Info is RTFLabelLayoutObjectInfo)) {
                return false;
            }
            if (!(layoutObject is PaperSpaceLayoutBox)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts from a single space when the info has no RTF label.
        /// </summary>
        private string getRTFString(LayoutObject layoutObject) {
            string rtfString = " ";
            LayoutObjectInfo layoutObjectInfo = layoutObject.Info;
            if (layoutObjectInfo is RTFLabelLayoutObjectInfo) {
                rtfString = ((RTFLabelLayoutObjectInfo)layoutObjectInfo).rtfLabel;
            }
            if (layoutObjectInfo is RTFLayoutObjectInfo) {
                RTFLayoutObjectInfo rtfObjectInfo = (RTFLayoutObjectInfo)layoutObjectInfo;
                // Plain text with a default font is wrapped into full RTF; empty text becomes a
                // space first.
                if (rtfObjectInfo.defaultFont != null && !rtfString.StartsWith(@"{\rtf")) {
                    if (rtfString.Equals("")) {
                        rtfString = " ";
                    }
                    string rtfFromText = GaltaVan.UI.RichText.convertSimpleRTFtoFullRTF(
                        rtfString, rtfObjectInfo.defaultFont);
                    rtfString = rtfFromText;
                }
            }
            return rtfString;
        }

        /// <summary>
        /// Measures how much height the label text still needs after the ranges already in
        /// laidOutObject. For each existing range it creates an area on the shared core sized to
        /// that range minus the margins, then measures one more area of unbounded height; pour
        /// relies on this value shrinking as ranges are added.
        /// </summary>
        private double getRemainingHeight(LaidOutObject laidOutObject, LayoutObject layoutObject) {
            LayoutObjectInfo info = layoutObject.Info;
            if (info is RTFLabelLayoutObjectInfo) {
                double totalMargin = 2 * LayoutBoxInteractor.EdgeMargin;

                double useWidth = getWidth(layoutObject) - totalMargin;


                string rtfString = getRTFString(layoutObject);
                RichTextCore richTextCore = new RichTextCore();
                RtfParser parser = new RtfParser(rtfString);
                RichTextData rtd = parser.GetDocumentText();
                richTextCore.RichTextData = rtd;


                for (int i = 0; i < laidOutObject.Count; i++) {
                    RichTextArea area = new RichTextArea(richTextCore);
                    VerticalRange range = laidOutObject[i];
                    area.LayoutRectangle = new RectangleF(0, 0,
                        (float)useWidth, (float)(range.Height - totalMargin));
                }

                RichTextArea area2 = new RichTextArea(richTextCore);
                area2.LayoutRectangle = new RectangleF(0, 0, (float)useWidth, float.PositiveInfinity);
                using (HybridGraphics hybridGraphics = graphicsCreator.CreateMetricsGraphics()) {
                    SizeF size = area2.CalculateSize(hybridGraphics, true);
                    // The measured height is in points; it is converted to layout units and both
                    // edge margins are added. Example: 100 points gives 100 * fromPoint(1) + 2 *
                    // EdgeMargin.
                    double remainingHeight = size.Height * UnitUtil.fromPoint(1) + totalMargin;
                    return remainingHeight;
                }
            } else {
                throw new ArgumentException("layoutObject must be an RTFLabelLayoutObjectInfo");
            }
        }

        /// <summary>
        /// Splits a breakable label into consecutive page ranges: each page is filled down to its
        /// break until the rest fits. Example: break at 277, start at 250, height 60 gives 250–277
        /// on that page; if the remainder is then 35, the next range is 20–55 on the next page with
        /// a top margin of 20.
        /// </summary>
        private LaidOutObject pour(VerticalPosition position, LayoutObject layoutObject) {
            LaidOutObject laidOutObject = new LaidOutObject();
            double height = getRemainingHeight(laidOutObject, layoutObject);
            bool pouredOnce = false;
            while (true) {
                VerticalPosition bottomPosition = position + height;
                if (isBelowPageBreak(bottomPosition)) {
                    VerticalPosition pageBreak = getPositionPageBreak(position.IndexPage);
                    laidOutObject.AddRange(new VerticalRange(position, pageBreak));
                    double remainingHeight = getRemainingHeight(laidOutObject, layoutObject);
                    // After the first split, a remainder that is not smaller than before means no
                    // progress, so pour stops and returns the ranges made so far instead of
                    // looping.
                    if (remainingHeight >= height && pouredOnce) {
                        return laidOutObject;
                    }
                    height = remainingHeight;
                    position = moveToNextPage(position);
                    pouredOnce = true;
                } else {
                    laidOutObject.AddRange(new VerticalRange(position, bottomPosition));
                    break;
                }
            }

            return laidOutObject;
        }
        /// <summary>
        /// The implicit list, when computed, replaces the explicit one; it also drops null-named
        /// markers, which the sweep in flow would fail on when reading dependency.name.Name.
        /// </summary>
        private FlowDependency[] getDependencies(int indexObject) {
            LayoutObject layoutObject = reportLayout.layoutObjects[indexObject];
            if (!(layoutObject is PaperSpaceLayoutBox)) {
                return null;
            }
            PaperSpaceLayoutBox box = (PaperSpaceLayoutBox)layoutObject;
            InitialBoxGenerationData genData = box.generationData;
            if (genData == null) { return null; }

            FlowDependency[] dependencies =
                genData != null ? genData.flowDependencies : null;
            if (implicitFlowDependencies[indexObject] != null) {
                dependencies = implicitFlowDependencies[indexObject];
            }
            return dependencies;
        }

        /// <summary>
        /// Boxes carrying AnchorData stay where their anchor puts them.
        /// </summary>
        private bool canBeMoved(int indexObject) {
            LayoutObject layoutObject = reportLayout.layoutObjects[indexObject];
            if (!(layoutObject is PaperSpaceLayoutBox)) {
                return false;
            }
            PaperSpaceLayoutBox box = (PaperSpaceLayoutBox)layoutObject;
            if (box.AnchorData != null) { return false; }
            return true;
        }

        /// <summary>
        /// Writes results only into movable boxes: the first range sets page, top and height, and
        /// each further range becomes a new slave box appended to the layout.
        /// </summary>
        private void updateLayoutObjects() {
            int length = reportLayout.layoutObjects.Length;
            // length is taken before slaves are appended, so newly added slaves are not processed
            // in this loop.
            for (int i = 0; i < length; i++) {
                if (canBeMoved(i)) {
                    LayoutObject layoutObject = reportLayout.layoutObjects[i];
                    if (layoutObject is PaperSpaceLayoutBox) {
                        PaperSpaceLayoutBox box = (PaperSpaceLayoutBox)layoutObject;
                        LaidOutObject laidOutObject = laidOutObjects[i];

                        VerticalRange firstRange = laidOutObject[0];
                        box.SetIndexPage(firstRange.IndexPage);
                        box.topLeft.Y = firstRange.Top;
                        box.currentExtent.Y = firstRange.Height;

                        if (laidOutObject.Count > 1) {
                            HandledName masterKey = box.HandledKey;
                            // Unique slave names are created inside the layout's naming context,
                            // which is ended after the last slave.
                            NamingThreadContext.getThreadContext().beginContext(reportLayout.getNamingContext());
                            for (int j = 1; j < laidOutObject.Count; j++) {
                                VerticalRange range = laidOutObject[j];
                                HandledName slaveKey = NamingThreadContext.getNamingContext().createUniqueName("slave");

                                // The slave clones the box's data under the new name. masterKey
                                // then advances, so the first slave refers to the box and each
                                // later slave refers to the one before it.
                                DataSet dataSet = ((DataSetStreamable) box).toDataSet();
                                dataSet.setString("name", slaveKey.Name);
                                PaperSpaceLayoutBox slaveBox = new PaperSpaceLayoutBox(dataSet);
                                slaveBox.SetIndexPage(range.IndexPage);
                                slaveBox.topLeft.Y = range.Top;
                                slaveBox.currentExtent.Y = range.Height;
                                SlaveObjectInfo info = new RTFSlaveInfo(masterKey);
                                slaveBox.SetInfo(info);

                                reportLayout.layoutObjects = ArrayUtilities.Add(
                                    reportLayout.layoutObjects, slaveBox);
                                masterKey = slaveKey;
                            }
                            NamingThreadContext.getThreadContext().endContext();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for paper-space boxes whose generation data asks to keep with the next object.
        /// </summary>
        private bool KeepWithNext(string name) {
            LayoutObject layoutObject = getLayoutObject(name);
            if (layoutObject is PaperSpaceLayoutBox) {
                PaperSpaceLayoutBox box = (PaperSpaceLayoutBox)layoutObject;
                if (box.generationData != null && box.generationData.keepWithNext) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first unplaced index, or -1 when every object is placed.
        /// </summary>
        private int FindNonLaidOutObject() {
            int length = reportLayout.layoutObjects.Length;
            for (int i = 0; i < length; i++) {
                if (laidOutObjects[i] == null) { return i; }
            }
            return -1;
        }

        /// <summary>
        /// Sweeps the objects until one full pass places nothing. It throws when unplaced objects
        /// remain at that point; otherwise it writes the result back into the layout.
        /// </summary>
        public void flow() {
            establishImplicitFlowDependencies();
            // The trimming must be performed to establish the current height of the RTF objects
            trim();

            int length = reportLayout.layoutObjects.Length;
            laidOutObjects = new LaidOutObject[length];
            tearCounter = new TearInfo[length];
            layOutOrder.Clear();
            bool madeProgress;
            bool seenUnlaidOutObject;
            do {
                madeProgress = false;
                seenUnlaidOutObject = false;
                for (int indexObject = 0; indexObject < length; indexObject++) {
                    LayoutObject layoutObject = reportLayout.layoutObjects[indexObject];
                    if (laidOutObjects[indexObject] == null) {
                        seenUnlaidOutObject = true;
                        bool gotPosition = false;
                        VerticalPosition position = new VerticalPosition();

                        string lastDependency = null;
                        bool dependenciesAreResolved = false;

                        // With dependencies, the object goes to the lowest dependency bottom plus
                        // distance; without any, it goes to its own designed position.
                        FlowDependency[] dependencies = getDependencies(indexObject);
                        if (dependencies != null && dependencies.Length > 0) {
                            dependenciesAreResolved = true;
                            for (int i = 0; i < dependencies.Length; i++) {
                                FlowDependency dependency = dependencies[i];
                                LaidOutObject dependencyLaidOutObject = getLaidOutObject(dependency.name.Name);
                                if (dependencyLaidOutObject != null) {
                                    VerticalPosition bottom = dependencyLaidOutObject.Bottom;
                                    VerticalPosition dependentPos = new VerticalPosition(
                                        bottom.IndexPage,
                                        bottom.Y + dependency.distance);
                                    // Strict comparison keeps the first of equal candidates, and
                                    // lastDependency follows only the dependency that decided the
                                    // position.
                                    if (!gotPosition || dependentPos > position) {
                                        position = dependentPos;
                                        gotPosition = true;
                                        if (dependency.keepWithPrevious || KeepWithNext(dependency.name.Name)) {
                                            lastDependency = dependency.name.Name;
                                        } else {
                                            lastDependency = null;
                                        }
                                    }
                                } else {
                                    // A dependency that is not placed yet, or not known by name,
                                    // defers this object to a later sweep.
                                    dependenciesAreResolved = false;
                                    break;
                                }
                            }
                        } else {
                            position = getTop(layoutObject);
                            gotPosition = true;
                            dependenciesAreResolved = true;
                        }
                        if (dependenciesAreResolved) {
                            VerticalPosition allegedPosition = position;
                            // Permission to let it fall to the next page
                            // permission is revoked when tearing up,
                            // or until the first layout.

                            if (tearCounter[indexObject].counter > 0) {
                                position = getPositionPageTop(
                                    tearCounter[indexObject].indexPage);
                            }

                            // A start already below the break moves a movable box to the next page
                            // top before measuring.
                            if (isBelowPageBreak(position) && canBeMoved(indexObject)) {
                                position = moveToNextPage(position);
                            }
                            LaidOutObject laidOutObject = new LaidOutObject();

                            double height = getHeight(layoutObject);
                            VerticalPosition bottomPosition = position + height;

                            laidOutObject.AddRange(new VerticalRange(
                                position, bottomPosition));

                            // A box that would cross the break is poured if it is breakable;
                            // otherwise it moves only if nothing has moved it yet and it is not
                            // anchored, and in any other case it is left overflowing.
                            if (isBelowPageBreak(bottomPosition)) {
                                if (canBreak(layoutObject)) {
                                    laidOutObject = pour(position, layoutObject);
                                    position = laidOutObject.Top;
                                } else if (position.Equals(allegedPosition) && canBeMoved(indexObject)) {
                                    position = moveToNextPage(position);
                                    laidOutObject = new LaidOutObject();
                                    laidOutObject.AddRange(new VerticalRange(
                                        position, position + height));
                                }
                            }
                            // If keeping with the deciding dependency forced this object to a new
                            // position, the dependency is torn up, unless it already begins at its
                            // page top, where moving it would gain nothing. Example: a
                            // keep-with-next heading at y 250 on page 3 whose paragraph moved to
                            // page 4 restarts at the top of page 4.
                            if (!position.Equals(allegedPosition) && lastDependency != null) {
                                int dependencyObject = findObject(lastDependency);
                                LaidOutObject dependencyLaidOutObject = getLaidOutObject(lastDependency);
                                if (dependencyLaidOutObject.Top > getPositionPageTop(dependencyLaidOutObject.Top.IndexPage)) {
                                    // When the tear-up limit is reached, the rest of this sweep is
                                    // abandoned.
                                    if (!tearUpDecisionTill(dependencyObject)) {
                                        break;
                                    }
                                    // The dependent's own tear history is reset, so its position
                                    // again follows the dependency.
                                    tearCounter[indexObject].counter = 0;
                                    laidOutObject = null;
                                    madeProgress = true;
                                    continue;
                                }
                            }
                            if (laidOutObject != null) {
                                laidOutObjects[indexObject] = laidOutObject;
                                layOutOrder.Add(indexObject);
                            }
                            madeProgress = true;
                        }
                    }
                }
            } while (madeProgress);
            // No progress with objects still unplaced means unresolved dependencies or exhausted
            // tear-ups; the message names the first such object.
            if (seenUnlaidOutObject) {
                int nonLaidOutObject = FindNonLaidOutObject();
                LayoutObject layoutObject = reportLayout.layoutObjects[nonLaidOutObject];
                string key = layoutObject.Key;
                string name = layoutObject.LocalizedName;
                string infoType = layoutObject.Info.GetType().ToString();

                throw new OperationFailedException("Failed to layout objects. \"" + key + "\" (\"" + name + "\"): " + infoType);
            } else {
                updateLayoutObjects();
            }
        }

    }

}
