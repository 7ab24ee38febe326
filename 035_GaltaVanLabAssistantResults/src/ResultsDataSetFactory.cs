/*
 * Decides, for each value in a results data set, whether a dedicated viewer control exists,
 * whether its children are hidden or expanded, and builds that viewer. Viewer classes go into
 * three static tables, keyed by experiment-info heritage type, by value type and by heritage type,
 * and each key keeps its first registration. HasViewer and the public CreateViewer run the same
 * checks in the same order: fixed paths, table values, type registrations, heritage registrations,
 * then event vectors. Registered classes are built by reflection. Callers reach the single
 * instance through Instance.
 */
using System;

using System.Reflection;
using System.Windows.Forms;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Results
{
	public sealed class ResultsDataSetFactory: IDataSetViewerFactory
	{
		#region Static

		/// <summary>
		/// Shared instance, created on the first read of Instance.
		/// </summary>
		static private ResultsDataSetFactory instance;

		
		/// <summary>
		/// Hmm, we don't get created by reflection so this is a bit restrictive....
		/// </summary>
		private ResultsDataSetFactory ( 
		)
		{
		}

		/// <summary>
		/// Maps experiment-info heritage type names to viewer classes, read only when building the
		/// viewer for the "experimentInfo" path.
		/// </summary>
		static private System.Collections.Specialized.ListDictionary experimentInfoViewers =
			new System.Collections.Specialized.ListDictionary();
		static public void RegisterExperimentInfoViewer( string experimentInfoType, Type viewerClass )
		{						
			// A key that is already present keeps its first viewer class, and the new registration
			// is ignored.
			if( !experimentInfoViewers.Contains(experimentInfoType) )
			{
				experimentInfoViewers[experimentInfoType] = viewerClass;
			}
		}

		/// <summary>
		/// Maps value types to TypeViewerInfo entries: a value of exactly that type matches, and so
		/// does any instance of it when allowSubClasses is set.
		/// </summary>
		static private System.Collections.Specialized.ListDictionary typeViewers =
			new System.Collections.Specialized.ListDictionary();
		
		static public void RegisterTypeViewer( Type valueType, Type viewerClass, bool allowSubClasses )
		{						
			if( !typeViewers.Contains(valueType) )
			{
				typeViewers[valueType] = new TypeViewerInfo(viewerClass, allowSubClasses);
			}
		}

		/// <summary>
		/// Maps heritage type names to viewer classes, checked only after no type registration has
		/// matched.
		/// </summary>
		static private System.Collections.Specialized.ListDictionary heritageViewers =
			new System.Collections.Specialized.ListDictionary();
		static public void RegisterHeritageViewer( string heritageType, Type viewerClass )
		{						
			if( !heritageViewers.Contains(heritageType) )
			{
				heritageViewers[heritageType] = viewerClass;
			}
		}

		static public ResultsDataSetFactory Instance
		{
			get
			{
				if( instance == null)
				{
					instance = new ResultsDataSetFactory();
				}
				return instance;
			}
		}

		#endregion // Static
		#region TypeViewerInfo

		private class TypeViewerInfo
		{
			internal Type viewerClass;
			internal bool allowSubClasses;
			internal TypeViewerInfo(Type viewerClass, bool allowSubClasses )
			{
				this.viewerClass = viewerClass;
				this.allowSubClasses = allowSubClasses;
			}
		}

		#endregion // TypeViewerInfo
		#region Methods

		/// <summary>
		/// Each branch returns true exactly where the public CreateViewer would try to build a
		/// viewer, so the two must change together; onlyLocalized is not read.
		/// </summary>
		public bool HasViewer( RootedValue rv, bool onlyLocalized )
		{
			Value v = rv.Value;
			string path = rv.Path;
			if( path == "dataSeries" || path == "experimentInfo" )
			{
				return true;
			}
			// Exactly one dot after "devices." means a single device entry such as "devices.pump";
			// "devices.pump.rate" has two dots and falls through.
			if( path.StartsWith("devices.") && CountDots(path) == 1 )
			{
				return true;
			}
			if( v is TableValue )
			{
				return true;
			}
			// Entries are tried in enumeration order and the first match wins; IsInstanceOfType
			// also accepts derived classes and implemented interfaces.
			foreach( Type t in typeViewers.Keys )
			{
				TypeViewerInfo info = typeViewers[t] as TypeViewerInfo;
				if( t == rv.Value.GetType() ||
					(info.allowSubClasses && t.IsInstanceOfType(rv.Value))
				)
				{
					return true;
				}
			}
			Heritage h = rv.Value.getHeritage();
			if( h != null )
			{
				int size = h.getHeritageSize();
				// Superclass types are tried in index order, and one registered type is enough.
				for( int i = 0; i < size; i++ )
				{					
					string type = h.getSuperclassType(i);
					Type viewerType = (Type)heritageViewers[type];
					if( viewerType != null )
					{
						return true;
					}
				}
			}
			// look for an EventVectorForm:
			if( v is VectorValue && Heritage.IsInstanceOf(h, "EventVector") )
			{
				return true;
			}
			// default
			return false;
		}

		/// <summary>
		/// Hops from one '.' to the next; for "a.b.c" it finds dots at 1 and 3 and returns 2, and
		/// an empty string returns 0.
		/// </summary>
		public int CountDots( string str )
		{
			int count = 0;
			int idx = 0;
			while( idx < str.Length )
			{
				int ni = str.IndexOf('.', idx);
				if( ni < 0 )
				{
					return count;
				}
				count++;
				idx = ni+1;
			}
			return count;
		}

		/// <summary>
		/// Experiment info and single device entries are shown by their own forms, so their child
		/// values are left out of the tree.
		/// </summary>
		public bool HideChildValues( RootedValue rv, bool onlyLocalized )
		{
			string path = rv.Path;
			if( path == "experimentInfo" )
			{
				return true;
			}
			if( path.StartsWith("devices.") && CountDots(path) == 1 )
			{
				return true;
			}
			return false;
		}

		public bool ExpandChildren( RootedValue rv )
		{
			string path = rv.Path;
			
			// Only top-level paths can expand, so "devices.pump" stays collapsed.
			if( CountDots(path) > 0 )
			{
				return false;
			}
			// Top-level nodes whose contents appear in their own forms stay collapsed too.
			if( path == "experimentInfo" )
			{
				return false;
			}
			if( path == "devices" )
			{
				return false;
			}

			// default
			return true;
		}

		/// <summary>
		/// Only a constructor taking (RootedValue, bool, AcceptEventHandler) is looked up, so
		/// viewSettings is not passed on; without that constructor the result is null.
		/// </summary>
		private Control CreateViewer(
			Type viewerType,
			RootedValue rv,
			bool isReadonly,
			AcceptEventHandler checkoutHandler,
			DataSet viewSettings)
		{
			ConstructorInfo ci;
			try
			{				
				ci = viewerType.GetConstructor( new Type[] {
						typeof(RootedValue),
						typeof(bool),
						typeof(AcceptEventHandler)
					});
				if( ci != null )
				{
					return (Control) ci.Invoke( new object[] { rv, isReadonly, checkoutHandler } );
				}
			}
			catch( System.Reflection.TargetInvocationException tie )
			{
				// Wraps an exception thrown inside the viewer's own constructor; it is reported
				// and null is returned.
				Unexpected.exception(tie);
			}
			catch( System.MemberAccessException mae )
			{
				Unexpected.exception(mae);
			}
			catch( InvalidCastException ice )
			{
				// Raised when the constructed object is not a Control.
				Unexpected.exception(ice);
			}
			return null;
		}

		private Control CreateExperimentInfoViewer(
			RootedValue rv,
			bool isReadonly,
			AcceptEventHandler checkoutHandler,
			DataSet viewSettings)
		{
			Value v = rv.Value;
			Heritage h = v.getHeritage();
			int size = h.getHeritageSize();
			// The first superclass type, in index order, that has a registered viewer decides;
			// when none matches, the built-in ExperimentInfoForm is used.
			for( int i = 0; i < size; i++ )
			{					
				string type = h.getSuperclassType(i);
				Type viewerType = (Type)experimentInfoViewers[type];
				if( viewerType != null )
				{
					return CreateViewer(viewerType, rv, isReadonly, checkoutHandler, viewSettings);
				}
			}
			return new ExperimentInfoForm(rv, isReadonly, checkoutHandler);
		}

		public Control CreateViewer(
			RootedValue rv,
			bool onlyLocalized,
			bool isReadonly,
			AcceptEventHandler checkoutHandler,
			DataSet viewSettings)
		{
			Value v = rv.Value;
			string path = rv.Path;
			if( path == "experimentInfo" )
			{
				return CreateExperimentInfoViewer(rv, isReadonly, checkoutHandler, viewSettings);
			}

			if( path == "dataSeries" )
			{
				// This form receives its value through setValue after construction instead of
				// through its constructor.
				TableSetForm form = new TableSetForm();
				form.setValue(rv);
				return form;
			}
			if( path.StartsWith("devices.") && CountDots(path) == 1 )
			{
				DeviceInfoForm form = new DeviceInfoForm(rv);
				return form;
			}
			if( v is TableValue )
			{
				// Table values always get TableForm ahead of any registered type viewer, and this
				// is the only branch that hands viewSettings to the form.
				return new TableForm(rv, viewSettings);
			}
			foreach( Type t in typeViewers.Keys )
			{
				TypeViewerInfo info = typeViewers[t] as TypeViewerInfo;
				if( t == rv.Value.GetType() ||
					(info.allowSubClasses && t.IsInstanceOfType(rv.Value))
					)
				{
					// Returns null when the matched class lacks the expected constructor, without
					// going on to later entries.
					return CreateViewer(info.viewerClass, rv, isReadonly, checkoutHandler, viewSettings);
				}
			}
			Heritage h = rv.Value.getHeritage();
			if( h != null )
			{
				int size = h.getHeritageSize();
				for( int i = 0; i < size; i++ )
				{					
					string type = h.getSuperclassType(i);
					Type viewerType = (Type)heritageViewers[type];
					if( viewerType != null )
					{
						return CreateViewer(viewerType, rv, isReadonly, checkoutHandler, viewSettings);
					}
				}
			}
			// look for an EventVectorForm:
			if( v is VectorValue && Heritage.IsInstanceOf(h, "EventVector") )
			{
				// Reached only when no type or heritage registration matched.
				return new EventVectorForm(rv);
			}
			// default
			return null;
		}

		#endregion // Methods
	}
}
