/*
 * Holds the parameters of one search, which callers fill in and pass to the results database's
 * DoSearch or BeginSearch. It carries a criteria collection, the ids of fields to return, a
 * collection id and file type, three document flags, a project id filter and file filter strings.
 * The lists are held internally and handed out as arrays. Each Set method or setter replaces its
 * list's contents instead of appending to them.
 */
using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	[Serializable]
	public class SearchDefinition
	{
		private SearchCriterionCollection searchItems;
		private IntVector requestedFields = new IntVector();
		private int requestedCollectionId;
		private int	requestedFileType;
        private bool onlySignedDocuments;
        private bool includeDeletedDocuments;
        private bool includeNormalDocuments;
		private ArrayList projectFilter	= new ArrayList();
		private ArrayList fileFilters = new ArrayList();
    
		public SearchDefinition()
		{
			this.searchItems = new SearchCriterionCollection();
			// Both constructors start the collection id and file type at -1 and turn on normal
			// documents, leaving the signed-only and deleted flags false.
			this.requestedCollectionId = -1;
			this.requestedFileType = -1;
            includeNormalDocuments = true;
		}

		public SearchDefinition(SearchCriterionCollection searchItems, int[]
			requestedFields)
		{
			// The criteria collection is kept by reference, so later changes the caller makes to
			// it show through here.
			this.searchItems = searchItems;
			this.requestedFields.AddRange(requestedFields);
			this.requestedCollectionId = -1;
			this.requestedFileType = -1;
            includeNormalDocuments = true;
		}
    
		public void AddRequestedField(int fieldId)
		{
			requestedFields.Add(fieldId);
		}

		public void RemoveRequestedField(int fieldId)
		{
			requestedFields.Remove(fieldId);
		}

		public SearchCriterionCollection SearchItems
		{
			get
			{
				return searchItems;
			}
		}

		public int[] RequestedFields
		{
			set
			{
				// Clearing first makes the setter replace the field list rather than append to it.
				requestedFields.Clear();
				requestedFields.AddRange(value);
			}
			get
			{
				return requestedFields.ToArray();
			}
		}

		/// <summary>
		/// Gets or sets the requestedCollectionId.
		/// </summary>
		public int RequestedCollectionId
		{
			set
			{
				requestedCollectionId = value;
			}
			get
			{
				return requestedCollectionId;
			}
		}

		/// <summary>
		/// Gets or sets the requestedFileType.
		/// </summary>
		public int RequestedFileType
		{
			get
			{
				return requestedFileType;
			}
			set
			{
				requestedFileType = value;
			}
		}

        public bool OnlySignedDocuments
        {
            get { return onlySignedDocuments; }
            set { onlySignedDocuments = value; }
        }

        public bool IncludeDeletedDocuments
        {
            get { return includeDeletedDocuments; }
            set { includeDeletedDocuments = value; }
        }

        public bool IncludeNormalDocuments
        {
            get { return includeNormalDocuments; }
            set { includeNormalDocuments = value; }
        }

		public void ClearProjects()
		{
			// Remove all current projects from the filter
			projectFilter.Clear();
		}

		public void AddProject(DbProject project, bool recurse)
		{
			// Add a folder to the project filter, and optionally also
			// its sub folders.
			projectFilter.Add(project.ProjectId);

			// And add any child projects
			if (recurse)
			{
				// Get all the child objects that we can get
				DbProject[] children = project.GetChildProjects();

				// Add all this projects children
				foreach (DbProject child in children)
				{
					AddProject(child, true);
				}
			}
		}

		public DbProjectId[] GetProjects()
		{
			return (DbProjectId[])projectFilter.ToArray(typeof(DbProjectId));
		}

		public void SetProjects(DbProjectId[] projects)
		{
			// If projects is null, AddRange throws ArgumentNullException after the filter has
			// already been cleared.
			projectFilter.Clear();
			projectFilter.AddRange(projects);
		}

		public void AddFileFilter(string filter)
		{
			// Only this method rejects null or empty strings; SetFileFilters copies its entries
			// without checking them.
			if (filter == null || filter.Length == 0)
			{
				throw new ArgumentException("Filter cannot be null or empty.",
					"filter");
			}

			fileFilters.Add(filter);
		}

		public string[] GetFileFilters()
		{
			return (string[])fileFilters.ToArray(typeof(System.String));
		}

		public void SetFileFilters(string[] value)
		{
			fileFilters.Clear();
			fileFilters.AddRange(value);
		}
	}
}
