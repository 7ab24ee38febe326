/*
 * Displays a block of rich text inside a report layout box; several boxes can form a chain that
 * shares one RTF document. The element whose layout info is an RTFLayoutObjectInfo is the master.
 * It holds the RTF string, the parsed RichTextCore and one RichTextArea per chain member in
 * RTFMasterData, and its slaveList records the chain in order with itself first. Slaves start with
 * an RTFSlaveInfo naming another element and join the master's chain in initialize. Edits from the
 * properties dialog or the FormattableText setters write a new RTF string to the master, rebuild
 * the shared setup and re-trim every box in the chain.
 */
using System;
using System.Collections;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Drawing;
using GaltaVan.WinInterop;
using GaltaVan.Drawing;
using GaltaVan.Documents;
using GaltaVan.Documents.Std;
using GaltaVan.Documents.Models;
using GaltaVan.UI.RichTexts;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI.Preview;

namespace GaltaVan.LabAssistant.Report {
	class RTFViewElement : ReportViewElement, Drawable, ReportEditElement, IDisposable, FormattableText, Trimmable, IRemovalListener	{
		/// <summary>
		/// Margin added on each side when trimming, so a trimmed size grows by 2 * RTFTrimMargin,
		/// one millimetre in total.
		/// </summary>
		internal static readonly double RTFTrimMargin = UnitUtil.fromMM(0.5);
		private LayoutBox layoutBox;
		private RTFLayoutObjectInfo layoutInfo;
		GaltaVan.UI.RichTexts.RichTextArea rtfArea;
		private static readonly Pen blackPen=new Pen(Color.Black);
		private static readonly Point unitPoint = new Point(1, 1);
		private static readonly Point nullPoint = new Point(0, 0);
		private RTFMasterData masterData;
		private RTFSlaveInfo slaveInfo;
		/// <summary>
		/// Chain members in order, with the master at index 0; only the master's list is
		/// authoritative. A slave's own list just collects entries until initialize hands them to
		/// the master, and is then null.
		/// </summary>
		private ArrayList slaveList=new ArrayList();
		/// <summary>
		/// Points to itself on a master; a slave gets its master when the master's AddSlave adds
		/// it, or when SetMasterName promotes an element.
		/// </summary>
		private RTFViewElement master;
		private ViewerContainer viewerContainer;
		private TransformXY currentTransform;
		public static readonly IUIMode modeEditText=new RTFMode();
		private ElementContainer elementContainer;
		/// <summary>
		/// Cleared by updateLayout so the next getBoundingRectangle measures the text again.
		/// </summary>
		private RectangleDEx cachedBoundingRectangle=RectangleDEx.Undefined;
		private static readonly ScaleXY twipResolution=new ScaleXY((int) (25/UnitUtil.fromTwip(1)), 1440, (int) (25/UnitUtil.fromTwip(1)),1440);
		/// <summary>
		/// Reused by getBoxOffset for every call instead of building a new Point.
		/// </summary>
		private Point tmpBoxOffsetPoint=new Point();

		private int[] tmpMsgResultArray=new int[1];
		

		private static WinInterop.POINT tmpStaticOldWOrg=new WinInterop.POINT();
		private static WinInterop.SIZE tmpStaticOldWExt=new WinInterop.SIZE();
		private static WinInterop.POINT tmpStaticOldVOrg=new WinInterop.POINT();
		private static WinInterop.SIZE tmpStaticOldVExt=new WinInterop.SIZE();

		/// <summary>
		/// The info type decides the role: RTFLayoutObjectInfo makes the element its own master,
		/// RTFSlaveInfo marks it as a slave. Either way the list starts as just this element.
		/// </summary>
		internal RTFViewElement(LayoutBox layoutBox) {
			this.layoutBox=layoutBox;
			LayoutObjectInfo info = layoutBox.Info;
			if (info is RTFLayoutObjectInfo) {
				layoutInfo = (RTFLayoutObjectInfo) info;
				master = this;
			}
			if (info is RTFSlaveInfo) {
				slaveInfo = (RTFSlaveInfo) info;
			}
			slaveList.Add(this);
		}
		private bool IsMaster {
			get { return this == master; }
		}
		/// <summary>
		/// Created lazily on the master; a slave follows its master field, so every chain member
		/// reads and writes the same instance.
		/// </summary>
		private RTFMasterData MasterData {
			get {
				if (IsMaster) {
					if (masterData == null) {
						masterData = new RTFMasterData();
					}
					return masterData;
				}
				return master.MasterData;
			}
		}
		private RTFLayoutObjectInfo LayoutInfo {
			get { return Master.layoutInfo; }
		}
		private RichTextCore RTFCore {
			get { return MasterData.rtfCore; }
		}
		private CharFormat CachedCharFormat {
			get { return MasterData.cachedCharFormat; }
			set { MasterData.cachedCharFormat = value; }
		}
		/// <summary>
		/// State shared by a whole chain; isSetupUpToDate is cleared whenever the chain or text
		/// changes, and getSlaveArea rebuilds on the next request.
		/// </summary>
		private class RTFMasterData {
			internal RichTextArea[] richTextAreas;
			internal bool isSetupUpToDate;
			internal string rtfString;
			internal RtfParser rtfParser;
			internal RichTextData richTextData;
			internal RichTextCore rtfCore;
			internal CharFormat cachedCharFormat;
		}
		private RectangleDEx getRectangle() {
			LayoutBoxInteractor box = (LayoutBoxInteractor) viewerContainer.getLayoutObjectViewer();
			RectangleDEx r = box.getElementRectangle();
			return r;
		}
		public void Draw(HybridGraphics g, RectangleD paintRect) {
			if (isActive()) {
				// Rita inte, körs som control istället
				return;
			}
			RectangleF r = paintRect.ToRectangleF();
			rtfArea.Draw(g, r);
		}
		/// <summary>
		/// Returns the element this slave names in its slave info, looked up by name in the viewer
		/// container.
		/// </summary>
		private RTFViewElement getNextRTFInList() {
			string key = slaveInfo.NameOfMaster.Name;
			RTFViewElement nextRTF = (RTFViewElement) viewerContainer.findElementViewer(slaveInfo.NameOfMaster.getName());
			return nextRTF;
		}
		/// <summary>
		/// True when this element holds the highest index in the master's list; only that box may
		/// have its height trimmed.
		/// </summary>
		private bool IsLastInChain {
			get {
				int pos = Master.slaveList.IndexOf(this);
				if (pos + 1 >= Master.slaveList.Count) {
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// The named master must already be findable in the viewer container, since it is cast and
		/// used directly.
		/// </summary>
		public bool initialize(ViewerContainer viewerContainer) {
			this.viewerContainer = viewerContainer;
			if (slaveInfo != null) {
				string key = slaveInfo.NameOfMaster.Name;
				RTFViewElement masterRTF = (RTFViewElement) viewerContainer.findElementViewer(slaveInfo.NameOfMaster.getName());
				if (slaveList != null) {
					// Entries are taken from the front, so they reach the master in the order they
					// were collected.
					while (slaveList.Count > 0) {
						masterRTF.AddSlave((RTFViewElement) slaveList[0]);
						slaveList.RemoveAt(0);
					}
					slaveList = null; // Bryt kopplingen till slaveList, använd MasterData istället
				}
			}
			return true;
		}
		private RTFViewElement Master {
			get { return master; }
			set { master = value; }
		}
		/// <summary>
		/// On a slave with a container, the request is passed to the element it names, and repeats
		/// until it reaches an element without slave info, which appends the slave and adopts it. A
		/// slave without a container keeps the entry in its own list for initialize. Only the
		/// adopting branch marks the setup stale.
		/// </summary>
		private void AddSlave(RTFViewElement slave) {
			if (slaveInfo != null) {
				if (viewerContainer != null) {
					// context
					RTFViewElement nextRTF = getNextRTFInList(); // Efterföljande objekt
					nextRTF.AddSlave(slave);
					return;
				} else {
					// gui
					slaveList.Add(slave); // Enda objektet fungerar som masterobjekt (och deltar med sig själv i slavelistan)
					return;
				}
			} else { // Detta objekts element blir master
				slaveList.Add(slave);
				slave.Master = this;
			}
			MasterData.isSetupUpToDate=false;
		}
		/// <summary>
		/// Keeps the chain linked after a member goes away. If the removed element has a successor,
		/// that successor either becomes the new master or is renamed to point at the predecessor.
		/// </summary>
		private void SlaveWasRemoved(RTFViewElement slave) {
			int pos = slaveList.IndexOf(slave);
			if (pos + 1 < slaveList.Count) {
				RTFViewElement nextRTF = (RTFViewElement) slaveList[pos + 1];
				// Removing index 0 means the master itself is gone, so the next element takes over
				// the shared data via SetMasterName(null).
				if (pos == 0) {
					slaveList.Remove(slave);
					nextRTF.SetMasterName(null);
				} else {
					RTFViewElement prevRTF = (RTFViewElement) slaveList[pos - 1]; // Anta master har pos=0
					slaveList.Remove(slave);
					nextRTF.SetMasterName(prevRTF.layoutBox.HandledKey);
				}
			} else {
				slaveList.Remove(slave);
			}
			MasterData.isSetupUpToDate=false;
		}
		/// <summary>
		/// With null this element takes over the old master's list, layout info and shared data,
		/// re-points every member at itself and stores the master info in its layout box. Otherwise
		/// only the slave info changes; the master field stays as it was.
		/// </summary>
		private void SetMasterName(HandledName nameOfMaster) {
			HandledName oldMaster = slaveInfo.NameOfMaster;
			RTFViewElement newMaster = master;
			if (nameOfMaster == null) { // Make this object a master
				master = this;
				slaveList = newMaster.slaveList;
				layoutInfo = newMaster.layoutInfo;
				masterData = newMaster.masterData;
				slaveInfo = null;
				for (int i = 0; i < slaveList.Count; i++) {
					((RTFViewElement) slaveList[i]).Master = this;
				}
				layoutBox.SetInfo(layoutInfo);
				MasterData.isSetupUpToDate=false;
			} else { // Remains slave, but has another master
				slaveInfo = new RTFSlaveInfo(nameOfMaster);
			}
		}
		/// <summary>
		/// Serialises the edited core back to an RTF string and stores it through the master, which
		/// rebuilds the shared setup.
		/// </summary>
		private void trigDownloadRTFString() {
			RichTextData rtfData = RTFCore.RichTextData;
			GaltaVan.UI.RichTexts.RtfWriter rtfWriter = new GaltaVan.UI.RichTexts.RtfWriter(rtfData);
			string s = rtfWriter.GenerateRTFString();
			Master.SetRTFText(s);
			elementContainer.Invalidate(false);
		}
		/// <summary>
		/// For a label info the stored rtfLabel is copied into the shared string first, so the
		/// label is the source of the text.
		/// </summary>
		private string GetRTFString() {
			if (Master.layoutInfo is RTFLabelLayoutObjectInfo) {
				MasterData.rtfString = ((RTFLabelLayoutObjectInfo) Master.layoutInfo).rtfLabel;
			}
			return MasterData.rtfString;
		}
		private int findSlave(RTFViewElement slave) {
			for (int i = 0; i < slaveList.Count; i++) {
				if (slaveList[i] == slave) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Rebuilds the shared document from the RTF string, parsing it with the master's default
		/// font as fallback. Every area is built on the same RichTextCore, so all chain members
		/// view one text.
		/// </summary>
		private void updateSetup() {
			RTFMasterData mD = MasterData;
			string rtfString = GetRTFString();
			mD.rtfCore = new RichTextCore();
			mD.rtfParser = new RtfParser();
			using (HybridFont hf = Master.layoutInfo.defaultFont.ToPhysicalFont()) {
				using (Font f = hf.ToFont()) {
					mD.rtfParser.DefaultFont = f;
					mD.rtfParser.SetRtfString(rtfString);
				}
			}
			mD.richTextData = mD.rtfParser.GetDocumentText();
			mD.rtfCore.RichTextData = mD.richTextData;
			// One area per chain member; getSlaveArea picks an area by the member's index in
			// slaveList.
			mD.richTextAreas = new RichTextArea[slaveList.Count];
			for (int i = 0; i < slaveList.Count; i++) {
				mD.richTextAreas[i] = new RichTextArea(mD.rtfCore);
			}
			// The old cached format belongs to the discarded core.
			CachedCharFormat=null;

			mD.isSetupUpToDate=true;
		}
		/// <summary>
		/// The slave must be in slaveList, since its index selects the area.
		/// </summary>
		private RichTextArea getSlaveArea(RTFViewElement slave) {
			if (!MasterData.isSetupUpToDate) {
				updateSetup();
			}
			int i = findSlave(slave);
			return MasterData.richTextAreas[i];
		}
		/// <summary>
		/// Must run before Draw or any measuring, because it assigns rtfArea. When the box
		/// rectangle is invalid the area keeps its previous layout rectangle.
		/// </summary>
		public void updateLayout(LayoutObject layout) {
				cachedBoundingRectangle=RectangleDEx.Undefined;
			rtfArea = master.getSlaveArea(this);
			RectangleDEx r = getRectangle();
			if (!r.Valid) {
				return;
			}
			rtfArea.LayoutRectangle = r.ToRectangleF();
		}

		public void updateTransform(TransformXY transform)	{
			currentTransform=transform;
			updatePixSize();
		}

		public ReportEditElement getEditElement(ElementContainer elementContainer) {
			this.elementContainer=elementContainer;
			return this;
		}
		public bool needClearBackground() {
			return true;
		}

		/// <summary>
		/// CalculateSize returns points, so the size is scaled by fromPoint(1) into the box's
		/// units. An invalid rectangle returns Undefined without caching it.
		/// </summary>
		public RectangleDEx getBoundingRectangle()	{
			if (!cachedBoundingRectangle.Valid) {
				using (HybridGraphics g = viewerContainer.CreateMetricsGraphics()) {
					SizeF textSize = rtfArea.CalculateSize(g, false);
					double scale = UnitUtil.fromPoint(1);
					RectangleDEx r = getRectangle();
					if (!r.Valid) {
						return RectangleDEx.Undefined;
					}
					cachedBoundingRectangle = new RectangleDEx(r.X, r.Y, textSize.Width * scale, textSize.Height * scale);
				}
			}
			return cachedBoundingRectangle;
		}

		/// <summary>
		/// Measures the text in a temporary layout rectangle at the origin and returns the width
		/// and height the box should take, margins included. For example, with xTrim and text
		/// measuring 72 points wide, the width becomes 72 * fromPoint(1), one inch, plus 2 *
		/// RTFTrimMargin.
		/// </summary>
		private PointD CalculatePaperSpaceTrimmedExtent(HybridGraphics g, double currentWidth, double currentHeight) {
			bool active = isActive();
			double margins = 2 * RTFTrimMargin;
			double width = Master.layoutInfo.xTrim ? Double.PositiveInfinity : currentWidth;
			// Infinite width when trimming horizontally lets the text lay out on as few lines as
			// it needs.
			float layoutWidth = (float) (width - margins);
			rtfArea.LayoutRectangle=new RectangleF(0, 0, layoutWidth, Single.PositiveInfinity);
			// CalculateSize returns points, as in getBoundingRectangle.
			SizeF textSize = rtfArea.CalculateSize(g, active);
			textSize = new SizeF((float) (textSize.Width * UnitUtil.fromPoint(1)), (float) (textSize.Height * UnitUtil.fromPoint(1)));
			bool trimHeight=Master.layoutInfo.yTrim;
			// Boxes before the last keep their height, because the remaining text continues in the
			// following boxes.
			if (!IsLastInChain) {
				trimHeight=false;
			}
			double trimmedWidth = Master.layoutInfo.xTrim ? textSize.Width + margins : currentWidth;
			double trimmedHeight = trimHeight ? textSize.Height + margins : currentHeight;
			PointD p = new PointD(trimmedWidth, trimmedHeight);
			// Puts the area back to the box's real rectangle after the temporary measuring layout.
			updateLayout(layoutBox);
			// Återställ rectanglen
			return p;
		}
		private DoubleEx EffectiveWidth {
			get {
				RectangleDEx r = getRectangle();
				if (!r.Valid) {
					return DoubleEx.Undefined;
				}
				return r.Width;
			}
		}		
		private DoubleEx EffectiveHeight {
			get {
				RectangleDEx r = getRectangle();
				if (!r.Valid) {
					return DoubleEx.Undefined;
				}
				return r.Height;
			}
		}
		
		/// <summary>
		/// Undefined means no trimming applies. Width trimming can apply to any chain member, but
		/// height trimming only to the last.
		/// </summary>
		public PointDEx getTrimmedExtent(HybridGraphics g) {
			updateLayout(layoutBox);
			if (LayoutInfo!=null && !LayoutInfo.xTrim && !LayoutInfo.yTrim)	{
				return PointDEx.Undefined;
			}
			
			if (isActive() && !layoutInfo.xTrim && !layoutInfo.yTrim) {
				return PointDEx.Undefined;
			}

			if (!Master.layoutInfo.xTrim && !IsLastInChain) {
				return PointDEx.Undefined;
			}
			DoubleEx effW = EffectiveWidth;
			// An unknown width is treated as unbounded, which only makes sense when the width is
			// itself being trimmed; the next check returns Undefined otherwise.
			double effWidth = effW.Valid ? effW.Value : double.PositiveInfinity;
			if (!effW.Valid && !Master.layoutInfo.xTrim) {
				return PointDEx.Undefined;
			}
			DoubleEx effH = EffectiveHeight;
			// An unknown height falls back to 0; it is only used when the height is not trimmed.
			double effHeight = effH.Valid ? effH.Value : 0;
			PointD extent = CalculatePaperSpaceTrimmedExtent(g, effWidth, effHeight);
			return extent;
		}		
		public void ClearHorizontalAutoTrim() {
			layoutInfo.xTrim=false;
		}
		public void ClearVerticalAutoTrim() {
			layoutInfo.yTrim=false;
		}
		/// <summary>
		/// Uses this element's own container, which getEditElement sets.
		/// </summary>
		private void TrimSelf() {
			LayoutBoxInteractor interactor = (LayoutBoxInteractor) elementContainer.getLayoutObjectInteractor();
			using (HybridGraphics g = viewerContainer.CreateMetricsGraphics()) {
				interactor.trim(g, null);
			}
		}
		private void TrimSlaves() {
			for (int i=0;i<slaveList.Count;i++) {
				RTFViewElement slave = (RTFViewElement) slaveList[i];
				slave.TrimSelf();
			}
		}
		/// <summary>
		/// Re-trims every box in the chain, since a text change in one area can shift text into the
		/// others.
		/// </summary>
		private void TrimSize() {
			Master.TrimSlaves();
		}

		/// <summary>
		/// Called when the box is removed from the report, so the master can relink the chain.
		/// </summary>
		public void ElementRemoved() {
			if (master != null) {
				master.SlaveWasRemoved(this);
			}
		}
		
		private void updatePixSize() {
		}
		public void commit() {}

		public bool canBeActivated()	{
			return (layoutBox.Info is RTFLabelLayoutObjectInfo);
		}
		//---- Private helper methods --------

		private Point getBoxOffset() {
			// Converts the box's top-left corner into device coordinates, rounded to whole pixels,
			// or (0, 0) when the rectangle is invalid.
			TransformXY t = elementContainer.getTransform();
			RectangleDEx r = getRectangle();
			
			if (!r.Valid) {
				return new Point(0, 0);
			}
			int tX = (int) Math.Round(t.TransformX(r.X));
			int tY = (int) Math.Round(t.TransformY(r.Y));


			tmpBoxOffsetPoint.X=tX;
			tmpBoxOffsetPoint.Y=tY;
			return tmpBoxOffsetPoint;
		}
		private void setPixelTransform(HybridGraphics g, bool nullOrigin) {
		}
		private void setPixelTransform(HybridGraphics g) {
			setPixelTransform(g, false);
		}

		//------ Editing support methods -----------------
		
		private bool isActive() {
			return false;
		}
		private string getAndStripText() {
			return "Nisse";
		}
		
		/// <summary>
		/// Stores the text in the label info when there is one, then rebuilds the shared setup at
		/// once rather than waiting for the next getSlaveArea.
		/// </summary>
		private void SetRTFText(string rtfText) {
			if (Master.layoutInfo is RTFLabelLayoutObjectInfo) {
				RTFLabelLayoutObjectInfo lInfo = (RTFLabelLayoutObjectInfo) Master.layoutInfo;
				lInfo.rtfLabel = rtfText;
			}
			MasterData.rtfString = rtfText;
			MasterData.isSetupUpToDate=false;
			Master.updateSetup();
		}
		public void activate() {}
		public void deactivate() {}
		public LayoutObjectInteractor GetSubInteractor(string keySubInteractor) {
			return null;
		}
		public bool VerifyDependency(string keySubElement) {
			return GetSubInteractor(keySubElement)!=null;
		}
		/// <summary>
		/// The dialog is filled from the master's data so every chain member edits the same text.
		/// On OK the box data and text are written back, the chain is re-trimmed, dependencies are
		/// checked again and the whole view repaints.
		/// </summary>
		private void ShowPropertiesForm(RTFPropertiesForm.SubProperty selectedPage) {
			DataSet boxData=BoxPropertiesControl.GetLayoutBoxData(layoutBox);
			string rtfString = Master.GetRTFString();
			bool xTrim = Master.layoutInfo.xTrim;
			bool yTrim = Master.layoutInfo.yTrim;

			using (RTFPropertiesForm rtfForm = new RTFPropertiesForm(boxData, rtfString, xTrim, yTrim, Master.layoutInfo.defaultFont)) {
				rtfForm.SetSelectedPage(selectedPage);
				if (rtfForm.ShowDialog(elementContainer.getControl()) == DialogResult.OK) {
					BoxPropertiesControl.UpdateLayoutBox(layoutBox, boxData);
					rtfString = rtfForm.RtfString;
					Master.SetRTFText(rtfString);
					TrimSize();
					elementContainer.getReportManipulator().verifyDependencies();
					elementContainer.InvalidateAll();
				}
			}
		}
		private void EditText() {
			ShowPropertiesForm(RTFPropertiesForm.SubProperty.Text);
		}
		/// <summary>
		/// Opens the same Text page as EditText.
		/// </summary>
		private void EditProperties() {
			ShowPropertiesForm(RTFPropertiesForm.SubProperty.Text);
		}
		//--------- UIMode interface -------------
		public class RTFMode : IUIMode {
			public void onEnterMode(IUIMode previousMode) {}
			public void onLeaveMode(IUIMode newMode) {}
			public bool canChangeMode() {
				return true;
			}
		}
		
		/// <summary>
		/// Compared by type, so any RTFMode instance qualifies, while OnMouseUp compares against
		/// the shared modeEditText instance by reference.
		/// </summary>
		public bool CanActivateMode(IUIMode mode) {
			return mode is RTFMode;
		}
		
		public void ActivateMode(IUIMode mode) {
		}
		
		public void DeactivateMode(IUIMode mode) {
		}
		
		//--------- UICommandHandler interface ---------
		
		public bool updateCommand(UICommand cmd, CommandUpdater cu) {
			// Only PROPERTIES is enabled here; EDIT_TEXT is still handled in processCommand.
			if (cmd==ReportCommand.PROPERTIES) {
				cu.Enabled=true;
				return true;
			} else {
				return false;
			}
		}
		
		public bool processCommand(UICommand cmd, CommandState cmdState) {
			if (cmd==ReportCommand.EDIT_TEXT) {
				EditText();
				return true;
			} else if (cmd==ReportCommand.PROPERTIES) {
				EditProperties();
				return true;
			} else {
				return false;
			}
		}
		
		//------- Implementation of FormattableText interface --------

		private CharFormat getActiveCharFormat() {
			// Reads the format of the whole text from 0 to TextLength and caches it in the shared
			// data until the format is set or the setup rebuilt.
			if (CachedCharFormat!=null) {
				return CachedCharFormat;
			}
			if (!isActive()) {
				RichTextRange r=RTFCore.GetRange(0, RTFCore.TextLength);
				CachedCharFormat=r.CharFormat;
			}
			return CachedCharFormat;
		}
		/// <summary>
		/// Applies the format to the whole text and drops the cache so the next read reflects the
		/// merged result.
		/// </summary>
		private void setActiveCharFormat(CharFormat charFormat) {
			CachedCharFormat=null;
			if (isActive()) {
				return;
			}
			RichTextRange r=RTFCore.GetRange(0, RTFCore.TextLength);
			r.CharFormat=charFormat;
		}

		public string getFaceName()	{
			CharFormat cf = getActiveCharFormat();
			// An empty name means the text has no single font family.
			if(cf.HasFontFamily)return cf.FontFamily.Name;
			return "";
		}

		public float FontSize	{
			get	{
				CharFormat cf = getActiveCharFormat();
				// Returns -1 when the text mixes sizes.
				if(!cf.HasHeight) return -1;
				return cf.Height;
			}
		}

		public FormattableFontStyles getBold() {
			CharFormat cf = getActiveCharFormat();
			// Tri-state: undefined when the range mixes bold and plain text.
			if(!cf.HasBold)
				return FormattableFontStyles.TF_UNDEFINED;
			if (!cf.Bold)
				return FormattableFontStyles.TF_FALSE;
			return FormattableFontStyles.TF_TRUE;
		}

		public FormattableFontStyles getItalic() {
			CharFormat cf = getActiveCharFormat();
			if(!cf.HasItalic)
				return FormattableFontStyles.TF_UNDEFINED;
			if (!cf.Italic)
				return FormattableFontStyles.TF_FALSE;
			return FormattableFontStyles.TF_TRUE;
		}

		public FormattableFontStyles getUnderline()	{
			CharFormat cf = getActiveCharFormat();
			if(!cf.HasUnderline)
				return FormattableFontStyles.TF_UNDEFINED;
			if (cf.Underline==GaltaVan.UI.RichTexts.Underline.None)
				return FormattableFontStyles.TF_FALSE;
			return FormattableFontStyles.TF_TRUE;
		}

		public void setFaceName(string faceName) {
			CharFormat cf = getActiveCharFormat();
			FontFamily f = new FontFamily(faceName);
			cf.FontFamily=f;
			setActiveCharFormat(cf);
			trigDownloadRTFString();
			TrimSize();
		}

		public void setFontSize(int size) {
			CharFormat cf = getActiveCharFormat();
			// The size is taken in twentieths, so 240 gives a Height of 12.
			cf.Height = size/20.0f;
			setActiveCharFormat(cf);
			trigDownloadRTFString();
			TrimSize();
		}
		
		public void setBold(bool bold)  {
			CharFormat cf = getActiveCharFormat();
			cf.Bold = bold;
			setActiveCharFormat(cf);
			trigDownloadRTFString();
			TrimSize();
		}
		public void setItalic(bool italic)  {
			CharFormat cf = getActiveCharFormat();
			cf.Italic = italic;
			setActiveCharFormat(cf);
			trigDownloadRTFString();
			TrimSize();
		}

		public void setUnderline(bool underline)  {
			CharFormat cf = getActiveCharFormat();
			// Any underline style other than None counts as underlined when read back; setting
			// true always applies Single.
			cf.Underline = underline ? GaltaVan.UI.RichTexts.Underline.Single : GaltaVan.UI.RichTexts.Underline.None;
			setActiveCharFormat(cf);
			trigDownloadRTFString();
			TrimSize();
		}

		//------- Implementation of Editable interface -----------
		public CommandSet getContextMenu() {return null;}
		/// <summary>
		/// Double-click or default action opens the text editor.
		/// </summary>
		public UICommand getDefaultCommand() {return ReportCommand.EDIT_TEXT;}

		//------- Implementation of Modifiable interface -----------
		
		private int getMouseWParam(ViewMouseEvent e) {
			int wParam = 0;
			return wParam;
		}
		private int getMouseLParam(ViewMouseEvent e) {
			Point offset = getBoxOffset();
			Point nPoint = e.getNativeCoordinate();
			int nX = nPoint.X;
			int nY = nPoint.Y;
			int mouseX=nX-offset.X;
			int mouseY=nY-offset.Y;
			// Packs the mouse position, relative to the box's top-left pixel, as y in the high 16
			// bits and x in the low 16 bits. For example, x = 10 and y = 3 give (3 << 16) | 10 =
			// 196618.
			int lParam = ((mouseY << 16) | (mouseX));
			return lParam;
		}
		
		
		
		//------- Implementatio of Reacting interface ----------------
		
		public bool OnMouseWheel(ViewMouseEvent e) {
			return false;
		}

		public bool OnMouseMove(ViewMouseEvent e) {
			return false;
		}
		public bool OnMouseDown(ViewMouseEvent e) {
			return false;
		}
		public bool OnMouseUp(ViewMouseEvent e) {
			// A mouse release opens the text editor only while the container is in the shared
			// text-editing mode.
			if (elementContainer.getMode()==modeEditText) {
				EditText();
				return true;
			} else {
				return false;
			}
		}

		public bool OnKeyPress(KeyPressEventArgs keyPressEvent) {
			if(isActive())return true;
			return false;
		}

		public bool OnKeyDown(KeyEventArgs keyEvent) {
			if (isActive()) {
				return true;
			} else {
				return false;
			}
		}
		public bool OnKeyUp(KeyEventArgs keyEvent) {
			if (isActive()) {
				return true;
			} else {
				return false;
			}
		}

		public bool OnKeyMessage(System.Windows.Forms.Message msg) {
			return false;
		}
		public void OnFocus(bool focus) {}

		public bool OnDragDrop(DragEventArgs e) {
			return false;
		}
		public Cursor chooseCursor(double x, double y) {
			return Cursors.Arrow;
		}
		public LayoutObjectInteractor[] getSubInteractors() {
			return null;
		}
		private void OnRichEditLostFocus(object source, EventArgs e) {
		}

		public void Dispose() {
		}
	}
}
