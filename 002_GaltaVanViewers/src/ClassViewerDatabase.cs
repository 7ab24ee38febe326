/*
 * Routes viewer lookups to sub-databases that are registered per type. getObjectViewer picks the
 * registered type that best fits the object and delegates to that type's database. hasObjectViewer
 * runs the same lookup.
 */
using System;
using System.Collections;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// A viewer database implementation that uses the viewable class relation to find a viewer.
	/// </summary>
	public class ClassViewerDatabase : IViewerDatabase
	{
    

		public void registerViewerDatabase(Type viewableClass, IViewerDatabase database) 
		{
			RegisteredViewerDatabase registeredClass = new RegisteredViewerDatabase();
			registeredClass.viewableClass = viewableClass;
			registeredClass.database = database;
			registeredClasses.Add(registeredClass);
		}
    
		public Viewer getObjectViewer(object _object) 
		{
			// Get the match registered widget database with the most precise class match
			RegisteredViewerDatabase match = null;
			for (int ii = 0; ii < registeredClasses.Count; ii++) 
			{
				RegisteredViewerDatabase registeredClass = (RegisteredViewerDatabase)registeredClasses[ii];

				Type classObject = registeredClass.viewableClass;
				// A candidate replaces the match unless it is the same type as the current match
				// or a base of it. Registering object and then string sends "abc" to the string
				// database. Duplicate types keep the first registration. Of two unrelated matching
				// types, the later one wins. A null object matches nothing.
				if(classObject.IsInstanceOfType(_object) && (match == null || !classObject.IsAssignableFrom(match.viewableClass))) 
				{
					match = registeredClass;
				}
			}

			if(match == null) 
			{
				return null;
			}

			Viewer widget = match.database.getObjectViewer(_object);
			return widget;
		}
    
		public bool hasObjectViewer(object _object) 
		{
			return getObjectViewer(_object) != null;
		}

		public void addChangeListener(IDatabaseChangeListener listener) 
		{
		}

		public void removeChangeListener(IDatabaseChangeListener listener) 
		{
		}


		#region Private classes and variables
		private class RegisteredViewerDatabase 
		{
			internal Type viewableClass;
			internal IViewerDatabase database;

		}
    
		private ArrayList registeredClasses = new ArrayList();
		#endregion
	}
}
