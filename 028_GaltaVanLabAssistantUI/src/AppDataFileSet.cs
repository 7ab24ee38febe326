using System ;
using System.Collections ;
using System.Globalization ;
using System.IO ;

using GaltaVan.DataSets ;
using GaltaVan.Util ;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI
{
    /// <summary>
    /// Manages the AppDataFiles in the AppData etc. folders with the given folder and extensions.
    /// </summary>
    public class AppDataFileSet
    {
		/// <summary>
		/// Raised whenever the AppDataFileSet is changed.
		/// </summary>
		public event EventHandler FileSetChanged;

		private string folder ;
        private string extension ;
        /// <summary>
        /// Kept in read order: local files first, then shared, then internal.
        /// </summary>
        private ArrayList appDataFiles = new ArrayList();

		/// <summary>
		/// Titles and file names already taken during a read. A later file that matches either one
		/// is skipped.
		/// </summary>
		private ArrayList titles = new ArrayList();
		private ArrayList fileNames = new ArrayList();


        /// <summary>
        /// Creates a new AppDataFileSet to manage the AppData located in the specified folder with the specified extensions.
        /// </summary>
        public AppDataFileSet( string folder, string extension)
        {
            this.folder = folder ;
            this.extension = extension ;
            // Reads the folders right away. GetAppDataFolder throws if a settings folder is null,
            // so the settings must be set before construction.
            ReadAppDataFiles() ;
        }

        public string Folder 
        {
            get { return folder ; }
        }
		public string Extension
		{
			get { return extension; }

		}

        public AppDataFile[] GetFiles()
        {
            // Returns a new array, so changing it does not change the set.
            return (AppDataFile[])appDataFiles.ToArray( typeof( AppDataFile)) ;
        }

		protected virtual void OnFileSetChanged(EventArgs e) 
		{
			if (FileSetChanged != null) 
			{
				FileSetChanged (this, e);
			}
		}

        /// <summary>
        /// Looks in the AppData folder, AppData\language folder and the InternalAppData folder for files with the proper extension.
        /// </summary>
        private void ReadAppDataFiles() 
        {
            // Clearing the old files.
            appDataFiles.Clear() ;
			fileNames.Clear();
			titles.Clear();

			// The order gives priority, because the first file with a given title or name wins.
			// Local beats shared, and shared beats internal.
			ReadAppDataFolder(AppDataLocation.Local, null);
			ReadAppDataFolder(AppDataLocation.Shared, null);

			// Walks from the UI culture up through its parents. For "de-CH" it reads
			// Internal\de-CH, then Internal\de, then the invariant culture, whose empty name adds
			// no subfolder. The more specific culture wins.
			CultureInfo language = CultureInfo.CurrentUICulture;
			do
			{
				ReadAppDataFolder(AppDataLocation.Internal, language);
				if (language != null)
				{
					CultureInfo parent = language.Parent;
					// The invariant culture is its own parent, and that ends the walk.
					if (language.Equals(parent))
					{
						break;
					}
					else
					{
						language = parent;
					}
				}
			} 
			while (language != null);
        }

		/// <summary>
		/// Subclasses may read the title from file contents. An exception thrown here only skips
		/// that file.
		/// </summary>
		protected virtual string GetTitle(string filePath)
		{
			return Path.GetFileNameWithoutExtension(filePath);            
		}

        /// <summary>
        /// Gets the folder for the supplied appdataLocation with the supplied language.
        /// </summary>
        protected string GetAppDataFolder(AppDataLocation location, CultureInfo language)
		{
            string folder;
            switch (location)
            {
                case AppDataLocation.Local:
                    folder = LabAssistantSettings.ApplicationDataFolder;
                    break;
                case AppDataLocation.Shared:
                    folder = LabAssistantSettings.SharedApplicationDataFolder;
                    break;
                case AppDataLocation.Internal:
                    folder = LabAssistantSettings.InternalApplicationDataFolder;
                    break;
                default:
                    throw new ArgumentException("Invalid appDataLocation specified");
            }
			if (folder == null) 
			{
				throw new InvalidOperationException("Appdata folder no initialized correctly");
			}
			if( language != null)
			{
				string langStr;
				langStr = language.Name ;
				// An empty culture name (the invariant culture) adds no language subfolder.
				if( langStr != null && langStr.Length > 0)
				{
					folder = Path.Combine( folder, langStr);
				}
			}
            // The result is <location folder>[\<language>]\<this.folder>.
            folder = Path.Combine(folder, this.folder);

			return folder;
		}


		private void ReadAppDataFolder(AppDataLocation appDataLocation, CultureInfo language)
		{
			string folder = GetAppDataFolder(appDataLocation, language);
			// A missing folder is not an error; it just adds no files.
			if (!Directory.Exists(folder)) 
			{
				return;
			}
			// The pattern follows Windows matching, where a three-character extension also matches
			// longer extensions that begin with it.
			string[] fileNames = Directory.GetFiles (folder, "*." + extension);
			for (int i = 0; i < fileNames.Length; ++i) 
			{
				try 
				{					
					string filePath = fileNames [i];
					string fileName = Path.GetFileNameWithoutExtension (filePath);
					string title = GetTitle (filePath);
					if( !titles.Contains( title) && !this.fileNames.Contains( fileName))
					{
						appDataFiles.Add (new AppDataFile (title, fileName, Path.GetDirectoryName(filePath), appDataLocation, language));
						titles.Add (title);
						this.fileNames.Add (fileName);
					}
				}
				catch (Exception) 
				{
                    // Do nothing, just proceed to next file...
                }
			}
		}

        /// <summary>
        /// A file matching by name or title replaces the entry only if its location ranks at least
        /// as high. Local replaces anything, shared replaces all but local, and internal replaces
        /// only internal. The event is raised even when nothing was replaced. Only the first match
        /// is considered.
        /// </summary>
        protected void AddFile(AppDataFile newFile)
        {
            bool found = false;
            for (int i = 0; i < appDataFiles.Count; ++i)
			{
                AppDataFile file = (AppDataFile)appDataFiles[i];
                bool overwriteExisting = false;
                if( file.FileName == newFile.FileName || file.Title == newFile.Title)
				{
					found = true;
                     switch( newFile.Location )
					 {
						case AppDataLocation.Local:
							overwriteExisting = true;
							break ;
						case AppDataLocation.Shared:
							overwriteExisting = ( file.Location != AppDataLocation.Local);
							break ;
						case AppDataLocation.Internal:
							overwriteExisting = ( file.Location == AppDataLocation.Internal);
							break ;
					}
                    if (overwriteExisting)
                    {
						appDataFiles[i] = newFile;
					}
					OnFileSetChanged( EventArgs.Empty);
					break;
				}
			}
            if ( !found) 
			{
				appDataFiles.Add( newFile);
				OnFileSetChanged( EventArgs.Empty);
			}
        }

        /// <summary>
        /// Deletes the supplied appDataFile from disk.
        /// It can't delete appdatafiles in the Internal folder.
        /// (unless you're a developer).
        /// </summary>
        public void Delete(AppDataFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("Cannot supply a null AppDataFile to Delete.");
            }

            // Internal files can only be deleted at developer level or above.
            if ( file.Location == AppDataLocation.Internal && LabAssistantSettings.UserLevel < UserLevel.Developer )
            {
                throw new System.Security.SecurityException("Cannot delete an internal appdatafile, unless you're a developer.");
            }

            string filePath = file.GetFilePath(Extension);

            File.Delete(filePath);

            // Re-reads all folders, so a file with the same name or title from a lower-priority
            // location can take the deleted file's place.
            ReadAppDataFiles();

            OnFileSetChanged(EventArgs.Empty);

        }
    }

    /// <summary>
    /// Manages the data set files in the AppData, Cultures/AppData and InternalAppData folders.
    /// </summary>
    public class DataSetAppDataFileSet : AppDataFileSet
    {
        private string fileHeader;

        /// <summary>
        /// Constructs a new data set file manager. The manager reads all files from the supplied
        /// folder.
        /// </summary>
        public DataSetAppDataFileSet( string folder, string extension, string fileHeader)
            : base( folder, extension)
        {
            this.fileHeader = fileHeader ;
        }

		protected override string GetTitle(string filePath)
		{
			// Only the header is read to get the title. A non-string "title" value throws on the
			// cast, and the reader then skips the file.
			HeadedValue.ReadHeadedValue readHeadedValue = HeadedValue.readHeader(filePath, fileHeader);
			HeadedValue data = readHeadedValue.HeadedValue;

			string title;
			Value titleValue = data.GetHeaderValue("title");
			if (titleValue != null) 
			{
				title = ((StringValue)titleValue).Get();
			}
			else 
			{
				title = Path.GetFileNameWithoutExtension(filePath);
			}
			return title;
		}

        public HeadedValue GetData(AppDataFile file)
        {
            HeadedValue.ReadHeadedValue readHeadedValue = HeadedValue.readHeadedValue( file.GetFilePath( Extension), fileHeader) ;
            return readHeadedValue.HeadedValue ;
        }

        /// <summary>
        /// Stores the supplied dataset in the folder of the supplied file.
        /// </summary>
        public AppDataFile SaveData( AppDataFile file, HeadedValue data)
        {
            // The folder is rebuilt from location and language, so a file created without a folder
            // path can be saved too.
            string folder = GetAppDataFolder(file.Location, file.Language);
            folder = FileUtilities.ValidateFolderPath(folder, true, true);

            // Gives the file its folder path, so GetFilePath works on the returned file.
            file = new AppDataFile( file.Title, file.FileName, folder, file.Location, file.Language);
            string filePath = file.GetFilePath(Extension);

            if (file.Location == AppDataLocation.Internal)
            {
                // Appdata presented to the user has title set in the value.
                data.SetHeaderValue("title", new StringValue(file.Title));
            }

            // GetTitle of this class reads the "title" header back when the folder is next read.
            HeadedValue.writeHeadedValue(filePath, data, fileHeader, false);

            AddFile(file);
            return file;
        }

    }

    /// <summary>
    /// Represents a file in the common user application folder, the shared folder or in the lab assistant folder.
    /// </summary>
	public sealed class AppDataFile 
    {
		private string title;
        private string folderPath;
        private string fileName;
		private AppDataLocation location;
        private CultureInfo language;


        /// <summary>
        /// Constructs a new AppDataFile. The AppDataFile is identified with its title and fileName.
        /// </summary>
        public AppDataFile(string title, string fileName, string folderPath, AppDataLocation location, CultureInfo language)
        {
			// The title and file name together identify the file in a set.
			this.title = title;
            this.fileName = fileName;
            this.folderPath = folderPath;
            this.location = location;
            this.language = language;
        }

        /// <summary>
        /// Leaves the folder path null. GetFilePath throws until the file has been saved through
        /// SaveData.
        /// </summary>
        public AppDataFile(string title, string fileName, AppDataLocation location, CultureInfo language)
        {
			this.title = title;
            this.fileName = fileName;
            this.location = location;
            this.language = language;
        }

        /// <summary>
        /// The title of the AppDataFile. The AppDataFile is identified
        /// using its title and its fileName
        /// </summary>
        public string Title
        {
            get { return title; }
        }

        public string FileName
        {
            get { return fileName ; }
        }

        /// <summary>
        /// The full file path, using the supplied extension.
        /// </summary>
        public string GetFilePath(string extension)
        {
            if( folderPath == null )
                throw new InvalidOperationException("Cannot retrieve file path from an AddDataFile that is not persisted.");
            // The extension is passed without a dot. For example, folder C:\Data, name run1 and
            // extension dat give C:\Data\run1.dat.
            return Path.Combine( folderPath, fileName) + "." + extension ;
        }

        public AppDataLocation Location 
        {
            get { return location ; }
        }
        public CultureInfo Language 
        {
            get { return language; }
        }

        public override string ToString()
        {
            return title;
        }

 	}
}
