/*
 * Holds one immutable row of a remote folder listing and turns it into display text for the
 * browser grid. The grid columns bind to Name, SizeStr, TypeStr and DateStr, and an absent size or
 * date shows as empty text.
 */
using System;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
    class DirectoryEntry {
        string m_name;
        int? m_size;
        bool m_isFolder;
        DateTime? m_date;

        public DirectoryEntry(string name, int? size, bool isFolder, DateTime? date) {
            m_name = name;
            m_size = size;
            m_isFolder = isFolder;
            m_date = date;
        }

        public string Name {
            get { return m_name; }
        }

        public string SizeStr {
            get {
                if (m_size.HasValue)
                    return m_size.ToString();
                return "";
            }
        }

        public bool IsFolder {
            get { return m_isFolder; }
        }

        /// <summary>
        /// Folders always read Folder. Files use the text after the last dot, so log.txt gives "txt
        /// File". A name with no dot, or an extension longer than five characters such as
        /// archive.backup, gives empty text.
        /// </summary>
        public string TypeStr {
            get {
                if (m_isFolder)
                    return "Folder";

                int pos = m_name.LastIndexOf('.');
                if (pos == -1)
                    return "";

                string ext = m_name.Substring(pos + 1);
                if (ext.Length > 5)
                    return "";

                return ext + " File";
            }
        }

        public string DateStr {
            get {
                if (!m_date.HasValue)
                    return "";
                return m_date.ToString();
            }
        }
    }
}
