/*
 * Builds a report from a template layout by copying its objects into nested groups and then
 * flowing the result into a ReportDocument. The constructor indexes the template's objects and
 * works out, for each one, what it refers to (anchors and flow dependencies), what refers to it,
 * and the whole connected set it belongs to. begin() copies every template object into a root
 * group and opens a working group. Callers then take elements by name, which removes each
 * element's connected set from the root group, and they nest content with beginGroup/endGroup.
 * endGroup moves a closing group's free boxes down below the parent boxes they flow after, then
 * merges them into the parent. end() closes the last group, runs FlowLayouter over the merged
 * objects and counts pages, so calls must run begin, balanced groups, then end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Expressions;
using GaltaVan.Drawing;
using GaltaVan.Forms;
using GaltaVan.Text.Rtf;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis.Layouts;

namespace GaltaVan.LabAssistant.Report.Generator
{
	public class ReportGenerator
	{
		/// <summary>
		/// Gives FlowLayouter, which end() creates, a graphics context for measuring text.
		/// </summary>
		private class MetricsGraphicsCreator : IMetricsGraphicsProvider
		{
			#region IMetricsGraphicsProvider Members

			public HybridGraphics CreateMetricsGraphics()
			{
				// FromHwnd with IntPtr.Zero yields a screen graphics object, and the page unit is
				// set to millimetres so measurements come back in that unit.
				HybridGraphics graphics = new HybridGraphics( System.Drawing.Graphics.FromHwnd( IntPtr.Zero ), GraphicsType.Screen, true );
				graphics.ResolutionIndependentText = true;
				graphics.PageUnit = System.Drawing.GraphicsUnit.Millimeter;

				return graphics;
			}

			#endregion
		}
		#region Private fields
		/// <summary>
		/// Maps a template object's Key to its index in sourceLayout.layoutObjects, boxed as a
		/// CInteger. Only objects whose HandledKey is non-null are entered, and a later duplicate
		/// key overwrites an earlier one.
		/// </summary>
		Hashtable sourceNameIndexHashtable = new Hashtable();
		/// <summary>
		/// Maps each template object reference to its index in sourceLayout.layoutObjects.
		/// </summary>
		Hashtable sourceObjectIndexHashtable = new Hashtable();
		/// <summary>
		/// beginGroup pushes the enclosing group here and endGroup pops it back into currentGroup;
		/// begin clears it.
		/// </summary>
		ArrayList groupStack = new ArrayList();	// ArrayList of LayoutObject[]		
		ReportLayout sourceLayout;
		ReportData data;

		/// <summary>
		/// Holds a copy of every template object, made by begin. Requested elements are removed
		/// from it, and whatever is left stays in the generated output, because every group is
		/// finally merged back into it.
		/// </summary>
		Group rootGroup;
		/// <summary>
		/// The group that receives pasted and printed copies; it changes with each
		/// beginGroup/endGroup.
		/// </summary>
		Group currentGroup;

		/// <summary>
		/// Each beginGroup chains a new context whose Link is the previous one, and createCopy runs
		/// under it, so the names given to copies are scoped to the group.
		/// </summary>
		NamingContext currentNamingContext;

		#region Manual page breaking
		/// <summary>
		/// Counts BreakPage calls; pasteGraph adds this count to the page index of each box it
		/// pastes.
		/// </summary>
		int m_numManualPageBreaks = 0;
		#endregion
		#region Analysis (performed once [during instantiation] for each source layout)
		/// <summary>
		/// These three arrays are parallel to sourceLayout.layoutObjects, so entry i belongs to
		/// template object i.
		/// </summary>
		LayoutObject[][] dependencies;			// dependency references for each object
		LayoutObject[][] inverseDependencies;	// inverse dependency references for each object
		LayoutObject[][] disjointGraphs;			// disjoint graph references for each object
		#endregion
		#region Flow layouting
		/// <summary>
		/// The largest bottom Y reached by pushed boxes so far. It starts at negative infinity, so
		/// the first calculateNeededPush clamps its distance to 0 and the first paste is not moved.
		/// </summary>
		double yFlowPosition = double.NegativeInfinity;
		#endregion
		#endregion
		#region Public fields
		/// <summary>
		/// getElementInterface searches this list by layout object key.
		/// </summary>
		ArrayList elementInterfaces = new ArrayList();

		/// <summary>
		/// The currently generated layout.
		/// </summary>
		ReportLayout generatedLayout;
		#endregion
		#region Private methods

		#region Identification
		/// <summary>
		/// Returns -1 for a null or unknown name; otherwise returns the template index.
		/// </summary>
		private int getSourceLayoutObjectIndex( string sourceName )
		{
			if ( sourceName == null )
				return -1;
			CInteger index = (CInteger) sourceNameIndexHashtable[ sourceName ];
			if ( index == null )
				return -1;
			return index.intValue();
		}

		private int getSourceLayoutObjectIndex( LayoutObject layoutObject )
		{
			if ( layoutObject == null )
				return -1;
			CInteger index = (CInteger) sourceObjectIndexHashtable[ layoutObject ];
			if ( index == null )
				return -1;
			return index.intValue();
		}

		/// <summary>
		/// Returns null when the name is null or is not a key in the template.
		/// </summary>
		private LayoutObject getSourceLayoutObject( string sourceName )
		{
			int index = getSourceLayoutObjectIndex( sourceName );
			if ( index >= 0 )
				return sourceLayout.layoutObjects[ index ];
			else
				return null;
		}

		private LayoutObject getSourceLayoutObject( HandledName sourceName )
		{
			return getSourceLayoutObject( sourceName != null ? sourceName.getName() : null );
		}

		/// <summary>
		/// Returns the connected set that holds the named object, including that object itself, or
		/// null for an unknown name.
		/// </summary>
		internal LayoutObject[] getDisjointGraph( string name )
		{
			int index = getSourceLayoutObjectIndex( name );
			if ( index < 0 )
				return null;
			return disjointGraphs[ index ];
		}
		#endregion

		#region Object removal
		/// <summary>
		/// Compares against rootGroup.sourceObjects and removes every matching slot from all three
		/// parallel arrays together, so they stay aligned. Walking backwards means a removal never
		/// shifts an index that is still to be visited.
		/// </summary>
		private void removeObject( LayoutObject layoutObject )
		{
			if ( layoutObject == null )
				return;
			for ( int i = rootGroup.sourceObjects.Length; --i >= 0; )
			{
				if ( rootGroup.sourceObjects[ i ] == layoutObject )
				{
					rootGroup.sourceObjects = ArrayUtilities.RemoveAt( rootGroup.sourceObjects, i );
					rootGroup.layoutObjects = ArrayUtilities.RemoveAt( rootGroup.layoutObjects, i );
					rootGroup.elementInterfaces = ArrayUtilities.RemoveAt( rootGroup.elementInterfaces, i );
				}
			}
		}

		/// <summary>
		/// Removes a layout object from the output, so that it does not appear at all in the generated output.
		/// </summary>
		/// <param name="name"></param>
		public void removeObject( string name )
		{
			LayoutObject layoutObject = getSourceLayoutObject( name );
			removeObject( layoutObject );
		}

		/// <summary>
		/// A null array is ignored, which is what getDisjointGraph returns for an unknown name.
		/// </summary>
		private void removeObjects( LayoutObject[] objects )
		{
			if ( objects == null )
				return;
			for ( int i = 0; i < objects.Length; ++i )
				removeObject( objects[ i ] );
		}

		private void removeDisjointGraph( string name )
		{
			LayoutObject[] objects = getDisjointGraph( name );
			removeObjects( objects );
		}
		#endregion

		#region Transient dependency processing (dependency detection, recursive processing...)
		/// <summary>
		/// Adds by reference identity, rejecting null and anything already present; returns whether
		/// the object was added.
		/// </summary>
		private bool addObject( ArrayList objects, object _object )
		{
			if ( _object == null )
				return false;
			for ( int i = 0; i < objects.Count; i ++ )
			{
				if ( _object == objects[ i ] )
					return false;
			}
			objects.Add( _object );
			return true;
		}

		/// <summary>
		/// Collects an object's direct references: for a paper-space box, its anchor and each named
		/// flow dependency; for a plot-space box, the object registered under its Key. Names that
		/// resolve to nothing come back null and are skipped by addObject.
		/// </summary>
		private void getAllSourceReferences( LayoutObject layoutObject, ArrayList outVector )
		{
			if ( layoutObject is PaperSpaceLayoutBox )
			{
				PaperSpaceLayoutBox box = (PaperSpaceLayoutBox) layoutObject;
				LayoutObject _obj = getSourceLayoutObject( box.AnchorName );
				addObject( outVector, _obj );
				if ( box.generationData != null )
				{
					for ( int i = 0; i < box.generationData.flowDependencies.Length; i ++ )
					{
						FlowDependency dep = box.generationData.flowDependencies[ i ];
						LayoutObject layoutObj = getSourceLayoutObject( dep.name != null ? dep.name.getName() : null );
						addObject( outVector, layoutObj );
					}
				}
			}
			if ( layoutObject is PlotSpaceLayoutBox )
			{
				PlotSpaceLayoutBox box = (PlotSpaceLayoutBox) layoutObject;
				LayoutObject layoutObj = getSourceLayoutObject( box.Key );
				addObject( outVector, layoutObj );
			}
		}

		private void getAllSourceReferences( string name, ArrayList outVector )
		{
			LayoutObject obj = getSourceLayoutObject( name );
			getAllSourceReferences( obj, outVector );
		}

		/// <summary>
		/// Depth-first walk along both dependencies and inverse dependencies, where outVector also
		/// serves as the visited set, so cycles end. For example, if A is anchored to B and C flows
		/// after B, starting at A visits B through A's dependency, then C through B's inverse
		/// dependencies, giving {A, B, C}.
		/// </summary>
		private void buildRecursiveDisjointGraph( LayoutObject layoutObject, ArrayList outVector )
		{
			for ( int i = 0; i < outVector.Count; ++ i )
			{
				if ( layoutObject == outVector[ i ] )
					return;
			}
			outVector.Add( layoutObject );

			// layoutObject is always a template object here, because dependency arrays only hold
			// objects found through the hashtables.
			int sourceLayoutObjectIndex = getSourceLayoutObjectIndex( layoutObject );

			LayoutObject[] objectDeps = dependencies[ sourceLayoutObjectIndex ];
			int j;
			for ( j = 0; j < objectDeps.Length; j ++ )
				buildRecursiveDisjointGraph( objectDeps[ j ], outVector );
			LayoutObject[] objectInvDeps = inverseDependencies[ sourceLayoutObjectIndex ];
			for ( j = 0; j < objectInvDeps.Length; ++ j )
				buildRecursiveDisjointGraph( objectInvDeps[ j ], outVector );
		}
		#endregion

		#region Primary analysis.
		/// <summary>
		/// Must run before any name or object lookup, since every getSourceLayoutObject call reads
		/// these tables.
		/// </summary>
		private void buildSourceHashtable()
		{
			for ( int i = 0; i < sourceLayout.layoutObjects.Length; i ++ )
			{
				LayoutObject _object = sourceLayout.layoutObjects[ i ];
				CInteger cIndex = new CInteger( i );
				sourceObjectIndexHashtable[ _object ] = cIndex;
				if ( _object.HandledKey != null )
					sourceNameIndexHashtable[ _object.Key ] = cIndex;
			}
		}

		/// <summary>
		/// The three passes depend on each other in order: references need the hashtables, inverse
		/// dependencies need every dependency list, and the connected sets need both. The inverse
		/// pass scans all dependency lists for each object, so each inverse list is in template
		/// order.
		/// </summary>
		private void analyseSourceLayout()
		{
			ArrayList tempObjectVector = new ArrayList();
			buildSourceHashtable();

			// finding dependencies:
			dependencies = new LayoutObject[ sourceLayout.layoutObjects.Length ][];
			// dependencies[i] lists what object i refers to, with no nulls and no duplicates.
			for ( int i = 0; i < sourceLayout.layoutObjects.Length; i ++ )
			{
				LayoutObject object1 = sourceLayout.layoutObjects[ i ];
				tempObjectVector.Clear();
				getAllSourceReferences( object1, tempObjectVector );
				dependencies[ i ] =
					(LayoutObject[]) ArrayUtilities.toArray( tempObjectVector, typeof(LayoutObject) );
			}
			// finding inverse dependencies:
			inverseDependencies = new LayoutObject[ sourceLayout.layoutObjects.Length ][];
			for ( int i = 0; i < sourceLayout.layoutObjects.Length; i ++ )
			{
				LayoutObject object1 = sourceLayout.layoutObjects[ i ];
				// go through all objects and find objects1's position among their dependencies:
				tempObjectVector.Clear();
				for ( int j = 0; j < dependencies.Length; j ++ )
				{
					LayoutObject[] lo = dependencies[ j ];
					bool found = false;
					for ( int k = 0; k < lo.Length; k ++ )
						found |= lo[ k ] == object1;
					if ( found )
						tempObjectVector.Add( sourceLayout.layoutObjects[ j ] );
				}
				inverseDependencies[ i ] =
					(LayoutObject[]) ArrayUtilities.toArray( tempObjectVector, typeof(LayoutObject) );
			}
			// finding disjoint graphs
			disjointGraphs = new LayoutObject[ sourceLayout.layoutObjects.Length ][];
			// Every object gets its own full set, so objects in the same connected set get equal
			// sets, possibly in different orders.
			for ( int i = 0; i < sourceLayout.layoutObjects.Length; i ++ )
			{
				tempObjectVector.Clear();
				LayoutObject lobj = sourceLayout.layoutObjects[ i ];

				buildRecursiveDisjointGraph( lobj, tempObjectVector );
				disjointGraphs[ i ] =
					(LayoutObject[]) ArrayUtilities.toArray( tempObjectVector, typeof(LayoutObject) );
			}
		}
		#endregion

		#region Object creation
		/// <summary>
		/// Builds the copy by serialising the source to a DataSet, cloning it and parsing a new
		/// LayoutObject from the clone, rather than reusing the source instance. The naming context
		/// is entered before parsing and always left in finally. On DataSetException the error is
		/// reported and null is returned.
		/// </summary>
		private LayoutObject createCopy( LayoutObject source, bool createName )
		{
			NamingThreadContext.getThreadContext().beginContext( currentNamingContext );
			try
			{
				DataSet streamedDs = ( (DataSetStreamable) source ).toDataSet();
				DataSet dsCopy = (DataSet)  streamedDs .Clone();
				LayoutObject copy = LayoutObject.parseLayoutObject( dsCopy );

				// Gives the copy's key a name that is unique within the current naming context.
				if ( createName )
					currentNamingContext.ReassignUniqueName( copy.HandledKey, "object" );

				return copy;
			}
			catch ( DataSetException x )
			{
				Unexpected.exception( x );
				return null;
			}
			finally
			{
				NamingThreadContext.getThreadContext().endContext();
			}
		}
		#endregion

		#region Flow

		/// <summary>
		/// A box flows when at least one of its flow dependencies has a null name. Other object
		/// types, and boxes without generation data or flow dependencies, do not flow.
		/// </summary>
		private bool DoesFlow( LayoutObject layoutObject )
		{
			if ( layoutObject is PaperSpaceLayoutBox )
			{
				PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
				InitialBoxGenerationData generationData = psBox.generationData;
				if ( generationData == null || generationData.flowDependencies == null )
					return false;
				for ( int i = 0; i < generationData.flowDependencies.Length; i ++ )
				{
					FlowDependency flowDependency = generationData.flowDependencies[ i ];
					if ( flowDependency.name == null ) // Flow
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finds the topmost Y position of the flowing boxes within a disjoint graph.
		/// </summary>
		/// <param name="graph"></param>
		/// <returns></returns>
		private double findTopmostDependency( LayoutObject[] graph )
		{
			// Only flowing paper-space boxes count, so the result stays positive infinity when the
			// set has none.
			double minYPos = double.PositiveInfinity;
			for ( int i = 0; i < graph.Length; i ++ )
			{
				LayoutObject layoutObject = graph[ i ];
				if ( layoutObject is PaperSpaceLayoutBox )
				{
					PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
					if ( DoesFlow( psBox ) )
					{
						double yPos = psBox.topLeft.Y;
						if ( yPos < minYPos )
							minYPos = yPos;
					}
				}
			}
			return minYPos; // may be infinite;
		}

		/// <summary>
		/// Only unanchored paper-space boxes move, because anchored boxes are placed relative to
		/// their anchor. The page index is shifted only when it is defined. Example: top Y 20,
		/// extent 15 and push 30 give top Y 50 and bottom 65, which raises yFlowPosition to 65 if
		/// it was lower.
		/// </summary>
		private void Push( LayoutObject layoutObject, double yPush, int pagePush )
		{
			if ( layoutObject is PaperSpaceLayoutBox )
			{
				PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
				if ( psBox.AnchorName != null )
					return;
				psBox.topLeft.Y += yPush;
				if ( psBox.IndexPage.Valid )
					psBox.SetIndexPage( psBox.IndexPage.Value + pagePush );
				double psBottomY = psBox.topLeft.Y + psBox.currentExtent.Y;
				if ( psBottomY > yFlowPosition )
					yFlowPosition = psBottomY;
			}
		}

		/// <summary>
		/// Example: yFlowPosition 65 and topmost flowing top 40 give a push of 25. With
		/// yFlowPosition 30 the distance would be -10 and is clamped to 0, so content never moves
		/// up. Returns Undefined when nothing in the set flows.
		/// </summary>
		private DoubleEx calculateNeededPush( LayoutObject[] graph )
		{
			double globalTopmostDependency = findTopmostDependency( graph );
			if ( double.IsInfinity( globalTopmostDependency ) )
				return DoubleEx.Undefined;
			double distance = yFlowPosition - globalTopmostDependency;
			if ( distance < 0.0 ) // to avoid yiggling
				distance = 0.0;
			return new DoubleEx( distance );
		}
		#endregion

		#region Paging
		/// <summary>
		/// Collects, without duplicates and in first-seen order, every connected set that holds a
		/// paper-space box on the given page. Because whole sets are taken, members that sit on
		/// other pages or have no page index come along too.
		/// </summary>
		private LayoutObject[] GetObjectsOnPage( int indexPage )
		{
			List<LayoutObject> objectsOnPage = new List<LayoutObject>();
			Dictionary<LayoutObject, bool> objectSet = new Dictionary<LayoutObject, bool>();
			for ( int i = 0; i < sourceLayout.layoutObjects.Length; i ++ )
			{
				LayoutObject layoutObject = sourceLayout.layoutObjects[ i ];
				if ( layoutObject is PaperSpaceLayoutBox )
				{
					PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
					if ( psBox.IndexPage.Valid )
					{
						if ( psBox.IndexPage.Value == indexPage )
						{
							foreach ( LayoutObject dependantObj in disjointGraphs[ i ] )
							{
								if ( !objectSet.ContainsKey( dependantObj ) )
								{
									objectsOnPage.Add( dependantObj );
									objectSet.Add( dependantObj, true );
								}
							}
						}
					}
				}
			}

			return objectsOnPage.ToArray();
		}
		#endregion

		#region Copy and paste
		/// <summary>
		/// One push is computed before copying, so every copy in this paste moves by the same
		/// amount. Push then raises yFlowPosition, which affects only later pastes. Template
		/// objects already in the current group are skipped, and the loop bound uses
		/// layoutObjects.Length because the parallel arrays have equal lengths.
		/// </summary>
		internal void pasteGraph( LayoutObject[] graph )
		{
			DoubleEx push = calculateNeededPush( graph );
			double yPush = push.Valid ? push.Value : 0.0;
			int pagePush = m_numManualPageBreaks;

			for ( int i = 0; i < graph.Length; i ++ )
			{
				LayoutObject source = graph[ i ];
				bool found = false;
				for ( int j = 0; j < currentGroup.layoutObjects.Length; j ++ )
					found |= currentGroup.sourceObjects[ j ] == source;
				if ( !found )
				{
					LayoutObject copy = createCopy( source, true );
					Push( copy, yPush, pagePush );
					currentGroup.sourceObjects = ArrayUtilities.Add( currentGroup.sourceObjects, source );
					currentGroup.layoutObjects = ArrayUtilities.Add( currentGroup.layoutObjects, copy );
					// The interface slot stays null until one of the get…Interface methods creates
					// it on demand.
					currentGroup.elementInterfaces = ArrayUtilities.Add( currentGroup.elementInterfaces, null );
				}
			}
		}
		#endregion

		/// <summary>
		/// Opaque handle to a set of template objects, returned by GetPage and used by PastePage.
		/// </summary>
		public class ElementGroup
		{
			internal readonly LayoutObject[] m_graph;

			internal ElementGroup( LayoutObject[] graph )
			{
				m_graph = graph;
			}
		}

		public ElementGroup GetPage( int indexPage )
		{
			LayoutObject[] graph = GetObjectsOnPage( indexPage );
			return new ElementGroup( graph );
		}

		/// <summary>
		/// Each call adds one more page to the offset applied to later pastes; earlier pastes keep
		/// their page index.
		/// </summary>
		public void BreakPage()
		{
			m_numManualPageBreaks++;
		}

		public void PastePage( ElementGroup group )
		{
			pasteGraph( group.m_graph );
		}

		#region Get RTF interface at specified location
		/// <summary>
		/// Works only on copies already in the current group and returns null otherwise. The
		/// interface is cached in the group's slot, so repeated calls return the same instance.
		/// </summary>
		internal RTFInterface getRTFInterface( string sourceName )
		{
			int index = currentGroup.getIndexSourceObject( sourceName );
			if ( index < 0 )
				return null;

			if ( currentGroup.elementInterfaces[ index ] == null )
				currentGroup.elementInterfaces[ index ] = new RTFInterface( this, sourceName, currentGroup.layoutObjects[ index ], null );

			return (RTFInterface) currentGroup.elementInterfaces[ index ];
		}

		/// <summary>
		/// Removes the element's connected set from the root group, copies each member not yet in
		/// the current group, then returns the interface for the named copy, creating it if needed.
		/// </summary>
		private RTFInterface getRTFObject( string sourceName )
		{
			LayoutObject[] graph = getDisjointGraph( sourceName );

			removeObjects( graph );

			for ( int i = 0; i < graph.Length; i ++ )
			{
				LayoutObject current = graph[ i ];
				bool found = false;
				for ( int j = 0; j < currentGroup.layoutObjects.Length; j ++ )
					found |= currentGroup.sourceObjects[ j ] == current;
				if ( !found )
				{
					LayoutObject copy = createCopy( current, true );
					currentGroup.sourceObjects = ArrayUtilities.Add( currentGroup.sourceObjects, current );
					currentGroup.layoutObjects = ArrayUtilities.Add( currentGroup.layoutObjects, copy );
					currentGroup.elementInterfaces = ArrayUtilities.Add( currentGroup.elementInterfaces, null );
				}
			}

			int sourceIndex = currentGroup.getIndexSourceObject( sourceName );
			if ( currentGroup.elementInterfaces[ sourceIndex ] == null )
				currentGroup.elementInterfaces[ sourceIndex ] = new RTFInterface( this, sourceName, currentGroup.layoutObjects[ sourceIndex ], null );

			return (RTFInterface) currentGroup.elementInterfaces[ sourceIndex ];
		}
		#endregion

		/// <summary>
		/// Takes the element's whole connected set out of the root group, so its template copy no
		/// longer appears in the output, and returns an interface bound to the name. The result is
		/// always a new object, even for an unknown name, because removeObjects ignores a null set.
		/// </summary>
		public RTFSourceInterface getRTF( string sourceName )
		{
			LayoutObject[] graph = getDisjointGraph( sourceName );
			removeObjects( graph );
			return new RTFSourceInterface( this, sourceName );
		}

		public RTFInterface setRTFText( string sourceName, string rtfText )
		{
			RTFSourceInterface itf = getRTF( sourceName );
			if ( itf == null )
				return null;
			// The returned RTFInterface comes from print on the source interface.
			return itf.print( rtfText );
		}

		public RTFInterface setRTFText( string sourceName, object[] data )
		{
			RTFSourceInterface itf = getRTF( sourceName );
			if ( itf == null )
				return null;
			return itf.print( data );
		}

		public RTFInterface FormatAndSetRTF( string sourceName, params object[] data )
		{
			return setRTFText( sourceName, data );
		}

		/// <summary>
		/// With a single argument, C# overload resolution prefers this overload over the params
		/// form; both build the same one-element array.
		/// </summary>
		public RTFInterface FormatAndSetRTF( string sourceName, object op1 )
		{
			return setRTFText( sourceName, new object[] { op1, } );
		}

		#region Get Graph interface at specified source
		/// <summary>
		/// Same lazy, cached creation as getRTFInterface, but for graph elements.
		/// </summary>
		internal GraphInterface getGraphInterface( string sourceName )
		{
			int index = currentGroup.getIndexSourceObject( sourceName );
			if ( index < 0 )
				return null;

			if ( currentGroup.elementInterfaces[ index ] == null )
			{
				currentGroup.elementInterfaces[ index ] = new GraphInterface( this, sourceName, currentGroup.layoutObjects[ index ] );
			}

			return (GraphInterface) currentGroup.elementInterfaces[ index ];
		}
		#endregion

		/// <summary>
		/// Same removal as getRTF, but the returned interface is for a graph.
		/// </summary>
		public GraphSourceInterface getGraph( string sourceName )
		{
			LayoutObject[] graph = getDisjointGraph( sourceName );
			removeObjects( graph );
			return new GraphSourceInterface( this, sourceName );
		}

		#region Get Table interface at specified source
		/// <summary>
		/// Same lazy, cached creation as getRTFInterface, but for table elements.
		/// </summary>
		internal TableInterface getTableInterface( string sourceName )
		{
			int index = currentGroup.getIndexSourceObject( sourceName );
			if ( index < 0 )
				return null;

			if ( currentGroup.elementInterfaces[ index ] == null )
				currentGroup.elementInterfaces[ index ] = new TableInterface( this, sourceName, currentGroup.layoutObjects[ index ], null );

			return (TableInterface) currentGroup.elementInterfaces[ index ];
		}
		#endregion

		/// <summary>
		/// Same removal as getRTF, but the returned interface is for a table.
		/// </summary>
		public TableSourceInterface getTable( string sourceName )
		{
			LayoutObject[] graph = getDisjointGraph( sourceName );
			removeObjects( graph );
			return new TableSourceInterface( this, sourceName );
		}

		/// <summary>
		/// Linear search that returns the first interface whose layout object key matches, or null.
		/// </summary>
		public ElementInterface getElementInterface( string name )
		{
			for ( int i = 0; i < elementInterfaces.Count; i ++ )
			{
				ElementInterface ie = (ElementInterface) elementInterfaces[ i ];
				if ( ie.layoutObject.Key.Equals( name ) )
					return ie;
			}
			return null;
		}

		#region Group functions
		/// <summary>
		/// The three arrays are parallel: slot i holds a template object, its copy for the output,
		/// and that copy's interface, which stays null until requested.
		/// </summary>
		class Group
		{
			ReportGenerator owner;
			internal LayoutObject[] sourceObjects = new LayoutObject[ 0 ];
			internal LayoutObject[] layoutObjects = new LayoutObject[ 0 ];
			internal ElementInterface[] elementInterfaces = new ElementInterface[ 0 ];

			internal Group( ReportGenerator owner )
			{
				this.owner = owner;
			}

			/// <summary>
			/// Copies without renaming, so the root group's copies keep the template names.
			/// </summary>
			internal Group( ReportGenerator owner, LayoutObject[] sourceObjects )
			{
				this.owner = owner;
				this.sourceObjects = sourceObjects;
				layoutObjects = new LayoutObject[ sourceObjects.Length ];
				for ( int i = 0; i < sourceObjects.Length; i ++ )
					layoutObjects[ i ] = owner.createCopy( sourceObjects[ i ], false );
				elementInterfaces = new ElementInterface[ sourceObjects.Length ];
			}

			/// <summary>
			/// Matches the template key and returns the first hit, or -1.
			/// </summary>
			internal int getIndexSourceObject( string sourceName )
			{
				for ( int i = 0; i < sourceObjects.Length; i ++ )
				{
					if ( sourceName.Equals( sourceObjects[ i ].Key ) )
						return i;
				}
				return -1;
			}

			/// <summary>
			/// Matches the copy's key, which can differ from the template key once a copy has been
			/// renamed; endGroup resolves anchors with it.
			/// </summary>
			internal int getIndexLayoutObject( string name )
			{
				for ( int i = 0; i < layoutObjects.Length; i ++ )
				{
					if ( name.Equals( layoutObjects[ i ].Key ) )
						return i;
				}
				return -1;
			}

			internal int getIndexLayoutObject( LayoutObject layoutObject )
			{
				for ( int i = 0; i < layoutObjects.Length; i ++ )
				{
					if ( layoutObject == layoutObjects[ i ] )
						return i;
				}
				return -1;
			}
		}


		/// <summary>
		/// Opens a new empty group with a child naming context; it must be paired with endGroup,
		/// which restores both.
		/// </summary>
		public void beginGroup()
		{
			groupStack.Add( currentGroup );
			currentGroup = new Group( this );
			currentNamingContext = new NamingContext( currentNamingContext );
		}

		/// <summary>
		/// Pops the parent group and its naming context. Unless the parent is the root, it works
		/// out one push for the whole closing group and applies it, then appends the closing
		/// group's entries to the parent in their order.
		/// </summary>
		public void endGroup()
		{
			Group endingGroup = currentGroup;
			int groupIndex = groupStack.Count;
			currentGroup = (Group) groupStack[ groupIndex - 1 ];
			groupStack.RemoveAt( groupIndex - 1 );
			currentNamingContext.Flush();
			currentNamingContext = currentNamingContext.Link;

			// Groups closed straight into the root, such as the one begin opens and end closes,
			// are merged without being moved.
			if ( currentGroup != rootGroup ) // i.e., there exists a parent group
			{
				// flow check:
				double maxPush = 0.0;
				for ( int i = 0; i < endingGroup.layoutObjects.Length; i ++ )
				{
					LayoutObject layoutObject = endingGroup.layoutObjects[ i ];
					if ( layoutObject is PaperSpaceLayoutBox )
					{
						PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject; // obj is a child of this group
						if ( psBox.AnchorName == null )
						{
							// If a box has several unnamed flow dependencies, the last one wins.
							FlowDependency flowDependency = null; // obj's flow dependency (in this group):
							if ( psBox.generationData != null && psBox.generationData.flowDependencies != null )
							{
								InitialBoxGenerationData generationData = psBox.generationData;
								for ( int j = 0; j < generationData.flowDependencies.Length; j ++ )
								{
									if ( generationData.flowDependencies[ j ].name == null )
										flowDependency = generationData.flowDependencies[ j ];
								}
							}
							if ( flowDependency != null )
							{
								for ( int j = 0; j < currentGroup.layoutObjects.Length; j ++ )
								{
									LayoutObject layoutObject2 = currentGroup.layoutObjects[ j ];
									if ( layoutObject2 is PaperSpaceLayoutBox )
									{
										PaperSpaceLayoutBox psBox2 = (PaperSpaceLayoutBox) layoutObject2;
										// Starts from the parent box's own top-left and adds the
										// offset of each anchor up the chain, giving an absolute
										// position.
										PointD myTopLeft = psBox2.topLeft;
										// resolve the anchor chain to an absolute position:
										bool noFM = false;
										if ( psBox2.AnchorName != null )
										{
											string anchorKey = psBox2.AnchorName;
											while ( anchorKey != null )
											{
												int anchorLayoutObjectIndex = currentGroup.getIndexLayoutObject( anchorKey );
												LayoutObject anchorLayoutObject = currentGroup.layoutObjects[ anchorLayoutObjectIndex ];
												if ( !( anchorLayoutObject is PaperSpaceLayoutBox ) )
												{
													// A chain that reaches a non-paper-space object
													// leaves this parent box out of the flow check.
													noFM = true;
													break;
												}
												PaperSpaceLayoutBox anchorBox = (PaperSpaceLayoutBox) anchorLayoutObject;
												myTopLeft = new PointD( myTopLeft.X + anchorBox.topLeft.X, myTopLeft.Y + anchorBox.topLeft.Y );
												anchorKey = anchorBox.AnchorName;
											}
										}
										if ( !noFM )
										{
											// Horizontal overlap test: the boxes overlap unless
											// the child lies wholly right or wholly left of the
											// parent box; edges that just touch count as overlap.
											if ( !( psBox.topLeft.X > myTopLeft.X + psBox2.currentExtent.X ||
													psBox.topLeft.X + psBox.currentExtent.X < myTopLeft.X ) )
											{
												//(if we overlap in the x dir)

												// note the topLeft of an object is its position PRIOR to layouting. The layouter fills in the Y value for the current layouting result.
												double myBottom = myTopLeft.Y + psBox2.currentExtent.Y; // my expected bottom
												double objisBottom = myBottom + flowDependency.distance; // the bottom I want
												// Example: parent absolute top 10 with extent 30
												// gives bottom 40; a distance of 5 wants top 45; a
												// child top of 20 gives a push of 25.
												double push = objisBottom - psBox.topLeft.Y;
												// maxPush starts at 0, so a closing group is only
												// ever moved down.
												if ( push > maxPush )
													maxPush = push;
											}
										}
									}
								}
							}
						}
					}
				}
				// handle this group's anchors for dependency flow support:
				for ( int i = 0; i < endingGroup.layoutObjects.Length; i ++ )
				{
					LayoutObject layoutObject = endingGroup.layoutObjects[ i ];
					if ( layoutObject is PaperSpaceLayoutBox )
					{
						PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
						// All free boxes shift by the same maxPush, which keeps the group's
						// internal layout intact.
						if ( psBox.AnchorName == null )
							psBox.topLeft.Y += maxPush;
					}
				}
			}
			// merge:
			for ( int i = 0; i < endingGroup.layoutObjects.Length; i ++ )
			{
				currentGroup.layoutObjects = ArrayUtilities.Add( currentGroup.layoutObjects, endingGroup.layoutObjects[ i ] );
				currentGroup.sourceObjects = ArrayUtilities.Add( currentGroup.sourceObjects, endingGroup.sourceObjects[ i ] );
				currentGroup.elementInterfaces = ArrayUtilities.Add( currentGroup.elementInterfaces, endingGroup.elementInterfaces[ i ] );
			}
		}
		#endregion

		#region Callback functions
		/// <summary>
		/// Gives a page index only for paper-space boxes without AnchorData; every other object
		/// yields Undefined.
		/// </summary>
		private IntEx GlanceForIndexPage( LayoutObject layoutObject )
		{
			if ( layoutObject is PaperSpaceLayoutBox )
			{
				PaperSpaceLayoutBox psBox = (PaperSpaceLayoutBox) layoutObject;
				if ( psBox.AnchorData == null )
					return psBox.IndexPage;
			}
			return IntEx.Undefined;
		}

		/// <summary>
		/// The page count is the highest page index plus one, so indices 0 and 2 give 3 pages, and
		/// the count is at least 1 even when no index is defined. It runs after flow() in end, so
		/// it reads the objects as flow left them.
		/// </summary>
		private void countNumPages()
		{
			int maxIndex = 0;
			for ( int i = 0; i < generatedLayout.layoutObjects.Length; i ++ )
			{
				IntEx myIndex = GlanceForIndexPage( generatedLayout.layoutObjects[ i ] );
				if ( myIndex.Valid && myIndex.Value > maxIndex )
					maxIndex = myIndex.Value;
			}
			generatedLayout.nPages = maxIndex + 1;
		}

		/// <summary>
		/// Builds a sample document from a layout file in the application data folder. On
		/// DataSetException or IOException it reports the error and returns null.
		/// </summary>
		public static ReportDocument generateBullDocument()
		{
			try
			{
				string appDataDir = LabAssistantSettings.InternalApplicationDataFolder;
				DataSet analysisCatalog = HeadedValue.readHeadedValue( appDataDir + "\\Binding\\Binding.lot", "Lab Assistant Report Layout" ).HeadedValue.Value;
				DataSet layout = analysisCatalog.getDataSet( "layout" );
				ReportGenerator rg = new ReportGenerator( layout );
				rg.begin();

				rg.setRTFText( "model", "M+L<->ML" );
				rg.setRTFText( "thermopars", @"beta1	5,770+-440M-1\par dH1	31,250+-220J/mol" );
				rg.setRTFText( "statistics", @"Degrees of freedom	54\par chi2	1.82*10e-6\par Reduced chi2	3,37*10e-8\par Standard error of point	1,83*10e-4" );

				// Calling getRTF without print only removes these elements' connected sets from
				// the root group.
				rg.getRTF( "otherParsHeader" );
				rg.getRTF( "otherParsName" );
				rg.getRTF( "otherPars" );

				rg.beginGroup();
				rg.getRTF( "inputDataHeader" ).print();
				rg.getRTF( "inputDataName" );
				rg.getRTF( "inputData" );
				rg.getRTF( "inputTable" );
				rg.endGroup();


				return rg.end();
			}
			catch ( DataSetException x )
			{
				Unexpected.exception( x );
				return null;
			}
			catch ( IOException x )
			{
				Unexpected.exception( x );
				return null;
			}
		}

		/// <summary>
		/// The individual section is printed twice, each time in its own nested group. When the
		/// second group closes, the first one's boxes are already merged into the parent, so the
		/// flow check places the second repeat below them.
		/// </summary>
		public static ReportDocument generateBullCompatibilityDocument()
		{
			try
			{
				string appDataDir = LabAssistantSettings.InternalApplicationDataFolder;
				DataSet analysisCatalog = HeadedValue.readHeadedValue( appDataDir + "\\Compatibility\\Compatibility.lot", "Lab Assistant Report Layout" ).HeadedValue.Value;
				DataSet layout = analysisCatalog.getDataSet( "layout" );
				ReportGenerator rg = new ReportGenerator( layout );
				rg.begin();

				rg.setRTFText( "combinedName", "COMP40AB - \"Data server.Calorimeter signal\" [Signal]" );
				rg.setRTFText( "combinedData", new object[] { "26.2 mg", "2" } );
				rg.beginGroup();
				RTFSourceInterface rtfIndHeader = rg.getRTF( "individualHeader" );
				RTFSourceInterface rtfIndName = rg.getRTF( "individualName" );
				RTFSourceInterface rtfIndData = rg.getRTF( "individualData" );
				// i = 0 prints header "1" with letter A; i = 1 prints "2" with letter B.
				for ( int i = 0; i < 2; i ++ )
				{
					rg.beginGroup();
					rtfIndHeader.print( new object[] { "" + ( i + 1 ) } );
					string letter = i > 0 ? "B" : "A";
					if ( rtfIndName != null )
						rtfIndName.print( "COMP40" + letter + " - \"Data series.Calorimeter signal\" [Signal]" );
					if ( rtfIndData != null )
						rtfIndData.print( new object[] { "26.2 mg", "53.8 %" } );
					rg.endGroup();
				}
				// This empty group merges nothing and moves nothing.
				rg.beginGroup();
				rg.endGroup();
				rg.endGroup();

				return rg.end();
			}
			catch ( DataSetException x )
			{
				Unexpected.exception( x );
				return null;
			}
			catch ( IOException x )
			{
				Unexpected.exception( x );
				return null;
			}
		}
		#endregion


		#endregion

		#region Constructor and IO implementation
		/// <summary>
		/// The template analysis runs once here and is reused by every begin/end cycle on this
		/// generator.
		/// </summary>
		public ReportGenerator( ReportLayout reportLayout )
		{
			this.sourceLayout = reportLayout;
			currentGroup = new Group( this );
			// analysis functions:
			analyseSourceLayout();
		}

		public ReportGenerator( DataSet layoutData )
			: this( new ReportLayout( layoutData ) )
		{
		}
		#endregion

		#region Interface methods
		/// <summary>
		/// The generated layout is created from the template, and its naming context is taken
		/// before the root group is built, because createCopy needs that context. Its object list
		/// is cleared here and filled in end. The extra beginGroup opens the working group that end
		/// closes.
		/// </summary>
		public void begin()
		{
			groupStack.Clear();

			generatedLayout = new ReportLayout( sourceLayout );
			currentNamingContext = generatedLayout.getNamingContext();
			generatedLayout.layoutObjects = null;

			rootGroup = currentGroup = new Group( this, sourceLayout.layoutObjects );
			data = new ReportData();

			beginGroup();
		}

		/// <summary>
		/// Closes the group begin opened, which merges everything into the root group, so every
		/// beginGroup must already be matched. The root's copies then become the layout's objects
		/// before the layouter flows them and pages are counted.
		/// </summary>
		public ReportDocument end()
		{
			endGroup();

			ReportLayout newLayout = generatedLayout;
			newLayout.layoutObjects = currentGroup.layoutObjects;
			currentNamingContext = null;

			FlowLayouter flowLayouter = new FlowLayouter( new MetricsGraphicsCreator(), newLayout, data );

			flowLayouter.flow();
			countNumPages();

			ReportDocument doc = new ReportDocument( newLayout, data );

			return doc;
		}
		#endregion
	}
}
