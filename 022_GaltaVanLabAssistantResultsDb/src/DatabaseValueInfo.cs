/*
 * Holds the identifiers that place one value in a results database and rebuilds the project tree
 * from database rows. A DatabaseValueInfo either starts a value tree or is derived from a parent,
 * and it copies ids differently when the parent is a collection. A non-collection child shares its
 * parent's ValuePath object, so an id assigned through one of them is seen by the whole chain.
 * DbProjectBuilder accepts project rows in any order and creates placeholders for parents that
 * have not arrived yet. DbProjectInfo keeps parent and child links in step whenever a parent is
 * set.
 */
namespace GaltaVan.LabAssistant.ResultsDb {
	using System;
	using System.IO;
	using System.Data.SqlClient;
	using System.Collections;
	using System.Globalization;
	
	using GaltaVan.Security;

	public class DatabaseValueInfo {
		
		private int resultsFileIdentification;
	
		private ValuePath valuePath;
		private int valueIdentification;
		private int parentValueIdentification;
		private bool path;

		private string key;
		private string localizedName;
		private ValueInfo valueinfo;
		private CultureInfo language;
		private DbValueType valueType;

		private int collectionId;
		private string collectionKey;

		private int projectId;

		
		public int ResultsFileIdentification {
			get {
				return resultsFileIdentification;
			}
			set {
				this.resultsFileIdentification = value;
			}
		}
		
		/// <summary>
		/// The setter goes through ValuePath.Id, which throws once an id other than -1 has been
		/// stored, so the path id of a shared chain can be assigned only once.
		/// </summary>
		public int ValuePath {
			get {
				return valuePath.Id;
			}
			set {
				valuePath.Id = value;
			}
		}
		
		public int ParentValuePath {
			get {
				return valuePath.ParentId;
			}
		}
		
		public int ValueIdentification {
			get {
				return valueIdentification;
			}
			set {
				valueIdentification = value;
			}
		}

		public int ParentValueIdentification {
			get {
				return parentValueIdentification;
			}
			set {
				parentValueIdentification = value;
			}
		}
		
		public bool Path {
			get {
				return path;
			}
			set {
				path = value;
			}
		}

		public string Key {
			get {
				return key;
			}
			set {
				key = value;
			}
		}
		
		public string LocalizedName {
			get {
				return localizedName;
			}
			set {
				localizedName = value;
			}
		}

		public ValueInfo ValueInfo {
			get {
				return this.valueinfo;
			}
			set {
				this.valueinfo = value;
			}
		}

		public CultureInfo Language {
			get {
				return language;
			}
			set {
				language = value;
			}
		}

		public DbValueType ValueType {
			get {
				return valueType;
			}
			set {
				valueType = value;
			}
		}

		public int CollectionId {
			get {
				return collectionId;
			}
		}
		
		public string CollectionKey {
			get {
				return collectionKey;
			}
		}

		public int ProjectId {
			get {
				return projectId;
			}
		}

		/// <summary>
		/// Every identifier starts at -1 and the type starts at Empty, and these mark the value as
		/// not yet stored.
		/// </summary>
		public DatabaseValueInfo(int resultsFileIdentification, CultureInfo language, int projectId) {
			this.resultsFileIdentification = resultsFileIdentification;
			this.language = language;
			this.projectId = projectId;
			valuePath = new ValuePath();
			valueIdentification = -1;		
			parentValueIdentification = -1;
			path = false;
			key = "";
			localizedName = null;
			valueinfo = null;
			valueType = DbValueType.Empty;
			collectionId = -1;
			collectionKey = "";
		}

		/// <summary>
		/// Creates a new root DatabaseValueInfo object. This constructor can be used to create objects table returning purposes.
		/// </summary>
		public DatabaseValueInfo(string key, string localizedName, DbValueType valueType, CultureInfo language) {
			// projectId is not assigned here, so it keeps the int default of 0.
			this.key = key;
			this.localizedName = localizedName;
			this.valueType = valueType;
			this.language = language;
			resultsFileIdentification = -1;
			valuePath = new ValuePath();
			valueIdentification = -1;		
			parentValueIdentification = -1;
			path = false;
			valueinfo = null;
			collectionId = -1;
			collectionKey = "";
		}

		public DatabaseValueInfo(DatabaseValueInfo parent, string key, string localizedName, DbValueType valueType, ValueInfo valueInfo) {
			
			this.key = key;
			this.localizedName = localizedName;
			this.valueType = valueType;
			this.valueinfo = valueInfo;
			this.projectId = parent.projectId;
			this.resultsFileIdentification = parent.ResultsFileIdentification;

			// For a collection parent the child gets a new ValuePath whose parent id is the
			// collection's path id, and it reuses the collection's value and parent ids. For
			// example, a collection with path Id 3 and valueIdentification 7 gives a child with
			// ValuePath(3), Id -1, collectionId 7, valueIdentification 7, and its own key as
			// collectionKey.
			if(parent.valueType == DbValueType.Collection) {
				this.valuePath = new ValuePath(parent.valuePath.Id);
				this.collectionKey = key;
				this.collectionId = parent.valueIdentification;
				this.parentValueIdentification = parent.parentValueIdentification;
				this.valueIdentification = parent.valueIdentification;
			}
			else {
				// The same ValuePath instance is shared with the parent, not copied. The child's
				// own value id stays -1 until it is assigned, and it inherits the parent's
				// collection fields.
				this.valuePath = parent.valuePath;
				this.collectionId = parent.collectionId;
				this.parentValueIdentification = parent.ValueIdentification;
				this.valueIdentification = -1;
				collectionKey = parent.collectionKey;
			}
			
			this.path = false;

			this.language = parent.Language;

		}
	
		public DatabaseValueInfo(DatabaseValueInfo parent, string key, string localizedName, DbValueType valueType) : this(parent, key, localizedName, valueType, null) {
		}

		/// <summary>
		/// The chained constructor sets collectionId from the parent first, and this line then
		/// replaces it with the given id.
		/// </summary>
		public DatabaseValueInfo(DatabaseValueInfo parent, string key, string localizedName, int collectionId) : this(parent, key, localizedName, DbValueType.Collection, null) {
			this.collectionId = collectionId;
		}
	}

	// helper class used to calculate and cache the id of the value path
	internal class ValuePath {
		private int parentId;
		private int id;

		// creates a new ValuePath ogject, that does not have a parent path
		internal ValuePath () {
			parentId = -1;
			id = -1;
		}

		// creates a new ValuePath ogject, that has a parent path
		internal ValuePath (int parentId) {
			this.parentId = parentId;
			id = -1;
		}

		internal int ParentId {
			get { return parentId; }
		}

		internal int Id {
			get { return id; }
			set {
				// -1 is the unset marker, so a value can be written only while the id is still -1.
				if(id != -1) {
					throw new System.InvalidOperationException("Cannot reassign the value path id");
				}
				id = value;
			}
		}
	}
	


	// Used to restore project structures from a database
	internal class DbProjectInfo {
		private DbProjectId projectId;
		private DbProjectInfo parent;
		private string name;
		private int projectIntId;
		private DbProjectInfo[] childProjects = new DbProjectInfo[0];

		/// <summary>
		/// The project adds itself to the parent's child list, so parent must not be null here.
		/// </summary>
		internal DbProjectInfo(DbProjectId projectId, string name, int projectIntId, DbProjectInfo parent) {
			this.projectId = projectId;
			this.projectIntId = projectIntId;
			this.name = name;
			this.parent = parent;
			parent.AddChild(this);
		}

		internal DbProjectInfo(DbProjectId projectId, string name, int projectIntId) {
			this.projectId = projectId;
			this.projectIntId = projectIntId;
			this.name = name;
		}

		/// <summary>
		/// Builds a placeholder that has only an id. Its name stays null and its int id stays 0
		/// until DbProjectBuilder fills them in.
		/// </summary>
		internal DbProjectInfo(DbProjectId projectId) {
			this.projectId = projectId;
		}

		internal DbProjectId ProjectId {
			get { return this.projectId; }
		}
		internal int ProjectIntId {
			get { return this.projectIntId; }
			set { this.projectIntId = value; }
		}
		internal string Name {
			get { return this.name; }
			set { this.name = value; }
		}

		internal DbProjectInfo Parent {
			get { return this.parent; }
			set {
				if(value == null) {
						throw new ArgumentNullException("Cannot set a null parent.");
				}
				else if(value != this.parent) {
					// IsChild searches every descendant, so this check blocks any cycle. The
					// project is then detached from its old parent before it is attached to the
					// new one, so it never sits in two child lists.
					if(value == this || IsChild(value)) {
						throw new InvalidOperationException("Cannot add a project as a child of itself."); 
					}
					if(parent != null) {
						parent.RemoveChild(this);
					}
					parent = value;
					parent.AddChild(this);
				}
			}
		}

		/// <summary>
		/// Searches depth first through the whole subtree, not only the direct children.
		/// </summary>
		internal bool IsChild(DbProjectInfo other) {
			for(int childId = 0; childId < childProjects.Length; childId++) {
				if(childProjects[childId] == other || childProjects[childId].IsChild(other)) {
					return true;
				}
			}
			return false;
		}

		internal DbProjectInfo[] GetChildProjects() {
			// Returns a copy, so callers cannot change the internal child array.
			return (DbProjectInfo[])childProjects.Clone();
		}

		private void AddChild(DbProjectInfo child) {
			childProjects = GaltaVan.Util.ArrayUtilities.Add(childProjects, child);
		}

		private void RemoveChild(DbProjectInfo child) {
			childProjects = GaltaVan.Util.ArrayUtilities.Remove(childProjects, child);
		}
		internal string Path {
			get {
				// Joins names with '/' and stops below the root project, so the root's name is
				// left out. For example, root > "A" > "B" gives "A/B". The root itself, or a
				// project with no parent, returns only its own name.
				if(parent != null && parent.ProjectId != DbProjectId.Root) {
					return parent.Path + '/' + name;
				}
				else {
					return name;
				}
			}
		}
		
		/// <summary>
		/// Looks only at direct children, returns the first exact name match, and returns null when
		/// none matches.
		/// </summary>
		internal DbProjectInfo GetProject(string name) {
			for(int i = 0; i < childProjects.Length; i++) {
				if(childProjects[i].Name == name) {
					return childProjects[i];
				}
			}
			return null;
		}
	}


	/// <summary>
	/// Collects project rows, which may arrive child before parent, into one linked tree.
	/// </summary>
	internal class DbProjectBuilder {
		
		/// <summary>
		/// Keyed by DbProjectId and holds both complete projects and placeholders.
		/// </summary>
		private Hashtable projects = new Hashtable();
		/// <summary>
		/// Ids that were created only as parent placeholders and have not yet arrived as rows of
		/// their own.
		/// </summary>
		private ArrayList pendingParents = new ArrayList();
		private DbProjectInfo rootProject;

		internal void AddProject(DbProjectId projectId, string name, int projectIntId, DbProjectId parentProjectId) {
			DbProjectInfo project = projects[projectId] as DbProjectInfo;
			if(project != null) {
				// A placeholder becomes complete when its own row arrives; any other repeated id
				// is rejected.
				if(pendingParents.Contains(projectId)) {
					project.Name = name;
					project.ProjectIntId = projectIntId;
					pendingParents.Remove(projectId);
				}
				else {
					throw new InvalidOperationException("Cannot add two projects with the same project id");
				}
			}
			else {
				project = new DbProjectInfo(projectId, name, projectIntId);
				projects[projectId] = project;
			}
			if(parentProjectId != DbProjectId.Empty) {
				// If the parent is not known yet, a placeholder is created for it and recorded as
				// pending. Its children can attach to it now.
				DbProjectInfo parentProject = (DbProjectInfo)projects[parentProjectId];
				if(parentProject == null) {
					parentProject = new DbProjectInfo(parentProjectId);
					projects[parentProjectId] = parentProject;
					pendingParents.Add(parentProjectId);
				}
				// The Parent setter links both sides and throws if the link would form a cycle.
				project.Parent = parentProject;
			}
			else {
				// DbProjectId.Empty as the parent is accepted only for the root.
				if(projectId != DbProjectId.Root) {
					throw new InvalidOperationException("Only the root is allowed to have no parent.");
				}
				rootProject = project;
			}
		}

		internal DbProjectInfo GetRootProject() {
			// A pending id means some row named a parent whose own row never came, so the tree is
			// incomplete.
			if(pendingParents.Count != 0) {
				throw new InvalidOperationException("Cannot retrieve root when some projects are still orphaned.");
			}
			return rootProject;
		}

		internal Hashtable GetProjectDictionary() {
			if(pendingParents.Count != 0) {
				throw new InvalidOperationException("Cannot retrieve project dictionary when some projects are still orphaned.");
			}
			// Returns the live table, including the root, rather than a copy.
			return projects;
		}
	}


}
