/*
 * Classes that XmlSerializer maps to and from a redirection XML document. RedirectionsOuterTag is
 * the root element, named Redirections, with a SchemaVersion attribute defaulting to "1.0" and
 * child elements LastSave, OldLoc, NewLoc, DatabaseRedirections and DocumentRedirections. Each
 * Redirections list holds Redirection elements. Each of these carries an Index attribute plus old
 * and new Location elements, whose paths and library name are attributes. FindRedirectionByIndex
 * looks up one entry in either list by its Index.
 */
using System;
using System.Xml.Serialization;

namespace InventorUtils.XmlHelpers
{
    public class LastSave
    {
        private String m_revisionID;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor on each of these classes.
        /// </summary>
        public LastSave()
        {
        }
        [XmlAttribute(AttributeName = "revisionID")]
        public String RevisionID
        {
            get { return m_revisionID; }
            set { m_revisionID = value; }
        }
    }

    public class Location
    {
        private string m_fullPath;
        private string m_relativePath;
        private string m_libraryName;

        public Location()
        {
        }
        
        [XmlAttribute(AttributeName = "FullPath")]
        public string FullPath
        {
            get { return m_fullPath; }
            set { m_fullPath = value; }
        }

        [XmlAttribute(AttributeName = "RelPath")]
        public string RelativePath
        {
            get { return m_relativePath; }
            set { m_relativePath = value; }
        }

        [XmlAttribute(AttributeName = "LibraryName")]
        public string LibraryName
        {
            get { return m_libraryName; }
            set { m_libraryName = value; }
        }
    }

    public class Redirection
    {
        private int m_index;
        private Location m_oldLoc;
        private Location m_newLoc;

        public Redirection()
        {
        }

        [XmlAttribute(AttributeName = "Index")]
        public int Index
        {
            get { return m_index; }
            set { m_index = value; }
        }
        
        public Location OldLoc
        {
            get { return m_oldLoc; }
            set { m_oldLoc = value; }
        }
        
        public Location NewLoc
        {
            get { return m_newLoc; }
            set { m_newLoc = value; }
        }
    }

    public class Redirections
    {
        private Redirection[] m_redirections;

        public Redirections()
        {
        }
        
        /// <summary>
        /// Each array item is written as a Redirection element directly under the list element,
        /// with no wrapping array element.
        /// </summary>
        [XmlElement("Redirection")]
        public Redirection[] RedirectionArray
        {
            get { return m_redirections; }
            set { m_redirections = value; }
        }

        /// <summary>
        /// Count comes from the array length, so the written attribute always matches the items,
        /// and a null array gives 0. The empty setter keeps the property read-write, which
        /// XmlSerializer requires before it will write the attribute; on reading, the incoming
        /// value is discarded.
        /// </summary>
        [XmlAttribute]
        public int Count
        {
            get
            {
                if (m_redirections != null)
                {
                    return m_redirections.Length;
                }
                return 0;
            }
            set { return; }
        }
    }

    [XmlRoot(ElementName="Redirections")]
    public class RedirectionsOuterTag
    {
        private LastSave m_lastSave;
        private Location m_oldLoc;
        private Location m_newLoc;
        private Redirections m_databaseRedirections;
        private Redirections m_documentRedirections;
        /// <summary>
        /// This default is written when SchemaVersion is not set; a deserialized attribute replaces
        /// it.
        /// </summary>
        private String m_schemaVersion = "1.0";

        public RedirectionsOuterTag()
        {
        }

        [XmlAttribute]
        public string SchemaVersion
        {
            get { return m_schemaVersion; }
            set { m_schemaVersion = value; }
        }

        public LastSave LastSave
        {
            get { return m_lastSave; }
            set { m_lastSave = value; }
        }

        public Location OldLoc
        {
            get { return m_oldLoc; }
            set { m_oldLoc = value; }
        }

        public Location NewLoc
        {
            get { return m_newLoc; }
            set { m_newLoc = value; }
        }

        public Redirections DatabaseRedirections
        {
            get { return m_databaseRedirections; }
            set { m_databaseRedirections = value; }
        }

        public Redirections DocumentRedirections
        {
            get { return m_documentRedirections; }
            set { m_documentRedirections = value; }
        }

        /// <summary>
        /// Chooses the database or document list by the flag and returns the first Redirection
        /// whose Index matches. Returns null when that list or its array is null, or when nothing
        /// matches.
        /// </summary>
        public Redirection FindRedirectionByIndex(int redirectionIndex, bool isDatabaseRedirection)
        {
            Redirections redirections;

            if (isDatabaseRedirection)
            {
                redirections = m_databaseRedirections;
            }
            else
            {
                redirections = m_documentRedirections;
            }

            if (redirections == null || redirections.RedirectionArray == null)
            {
                return null;
            }

            foreach (Redirection redirection in redirections.RedirectionArray)
            {
                if (redirection.Index == redirectionIndex)
                {
                    return redirection;
                }
            }

            return null;
        }
    }
}
