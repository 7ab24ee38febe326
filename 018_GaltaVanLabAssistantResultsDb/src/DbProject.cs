using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Represents a project on the results database.
	/// </summary>
	[System.Serializable()]
	public class DbProject
	{
		#region Fields
		public const char ProjectSeparator = '/';
		/// <summary>
		/// Display name for the root; it is not used when building Path.
		/// </summary>
		public static readonly string RootName = "<root>";

		private DbProjectId projectId;
		private DbProject parent;
		private string name;

		DbProject[] childProjects = new DbProject[0];

		#endregion

		#region Constructors
		/// <summary>
		/// Joins the parent right away; parent must not be null.
		/// </summary>
		public DbProject( DbProjectId projectId, string name, DbProject parent)
		{
			this.projectId = projectId;
			this.name = name;
			parent.AddChild( this);
		}

		public DbProject( DbProjectId projectId, string name)
		{
			this.projectId = projectId;
			this.name = name;
		}

		public DbProject( DbProjectId projectId)
		{
			this.projectId = projectId;
		}

		#endregion
	
		#region Properties
		/// <summary>
		/// Id for this project.
		/// </summary>
		public DbProjectId ProjectId{
			get{return projectId;}
		}

		/// <summary>
		/// Name of the project.
		/// </summary>
		public string Name{
			get{return this.name;}
		}

		/// <summary>
		/// Name can be set only once, and only while it is still null.
		/// </summary>
		internal void SetName( string value){
			if( this.name != null){
				throw new System.InvalidOperationException("Cannot set Name twice");
			}
			this.name = value;
		}

		/// <summary>
		/// Project parent, or null if there's no parent.
		/// </summary>
		public DbProject Parent{
			get{ return this.parent;}
		}

		private void SetParent( DbProject value){
			if(this.parent != null){
				throw new System.InvalidOperationException("Cannot set Parent twice");
			}
			this.parent = value;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Get the sub projects that have been added to this project.
		/// </summary>
		/// <returns></returns>
		public DbProject[] GetChildProjects(){
			return (DbProject[])this.childProjects.Clone();
		}

		/// <summary>
		/// Sets the child's parent too, so a child already under a parent throws after being added
		/// to this array.
		/// </summary>
		internal void AddChild( DbProject child){
			childProjects = ArrayUtilities.Add( childProjects, child);
			child.SetParent( this);
		}
		
		/// <summary>
		/// Separator-joined names from below the root, for example "Chem/Batch1"; a project
		/// directly under the root gives just its name.
		/// </summary>
		public string Path{
			get{
				if( parent != null && parent.ProjectId != DbProjectId.Root){
					return parent.Path + ProjectSeparator + this.Name;
				} else {
					return name;
				}
			}
		}

		/// <summary>
		/// Finds a direct child by exact, case-sensitive name; the first match wins and null means
		/// none.
		/// </summary>
		public DbProject GetProject(string name){
			for( int i = 0; i < childProjects.Length; ++i){
				if(childProjects[i].Name == name){
					return childProjects[i];
				}
			}
			return null;
		}
		#endregion
	}
}
