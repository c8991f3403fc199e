// Stand-in for Inventor's Apprentice Server (namespace Inventor). Inventor is a CAD system that
// cannot run here, so this file holds only the members that InventorUtils calls. A document and a
// project are small XML files of this stand-in's own, read whole on open and written back on save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Inventor
{
    public enum DocumentTypeEnum
    {
        kUnknownDocumentObject,
        kForeignModelDocumentObject
    }

    public enum FileReferenceTypeEnum
    {
        kInventorFileReference,
        kOLEFileReference
    }

    #region What the stand-in keeps in its files
    [XmlRoot("Document")]
    public class DocumentData
    {
        private List<ReferenceData> m_references = new List<ReferenceData>();
        private List<PropertySetData> m_propertySets = new List<PropertySetData>();
        private List<RowData> m_rows = new List<RowData>();
        private int m_savedMajor = 12;

        [XmlAttribute] public string RevisionId { get; set; }
        [XmlAttribute] public bool NeedsMigrating { get; set; }
        [XmlAttribute] public int SavedMajor { get { return m_savedMajor; } set { m_savedMajor = value; } }
        [XmlAttribute] public int SavedMinor { get; set; }
        [XmlAttribute] public int SavedServicePack { get; set; }
        /// <summary>"Part", "Assembly", or none.</summary>
        [XmlAttribute] public string Definition { get; set; }
        [XmlAttribute] public bool Member { get; set; }
        [XmlAttribute] public bool Factory { get; set; }
        [XmlElement("Reference")] public List<ReferenceData> References { get { return m_references; } }
        [XmlElement("PropertySet")] public List<PropertySetData> PropertySets { get { return m_propertySets; } }
        [XmlElement("Row")] public List<RowData> Rows { get { return m_rows; } }
        public string RedirectionInfo { get; set; }
    }

    public class ReferenceData
    {
        [XmlAttribute] public string FullFileName { get; set; }
        [XmlAttribute] public int Index { get; set; }
        [XmlAttribute] public bool Ole { get; set; }
        [XmlAttribute] public string LibraryName { get; set; }
    }

    public class PropertySetData
    {
        private List<PropertyData> m_properties = new List<PropertyData>();

        [XmlAttribute] public string InternalName { get; set; }
        [XmlElement("Property")] public List<PropertyData> Properties { get { return m_properties; } }
    }

    public class PropertyData
    {
        [XmlAttribute] public int Id { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Value { get; set; }
        /// <summary>True where Value holds a date.</summary>
        [XmlAttribute] public bool Date { get; set; }
    }

    public class RowData
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool Modifiable { get; set; }
        [XmlAttribute] public string MemberName { get; set; }
    }

    [XmlRoot("Project")]
    public class ProjectData
    {
        private List<LibraryData> m_libraries = new List<LibraryData>();

        [XmlAttribute] public string Workspace { get; set; }
        [XmlAttribute] public string VaultServer { get; set; }
        [XmlAttribute] public string VaultSubpath { get; set; }
        [XmlAttribute] public string VaultFolder { get; set; }
        [XmlAttribute] public string VaultCatalog { get; set; }
        [XmlElement("Library")] public List<LibraryData> Libraries { get { return m_libraries; } }
    }

    public class LibraryData
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Path { get; set; }
        [XmlAttribute] public string Vault { get; set; }
    }

    internal static class StandInFile
    {
        public static T Read<T>(string fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void Write(object data, string fileName)
        {
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add("", "");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new System.Text.UTF8Encoding(false);
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                new XmlSerializer(data.GetType()).Serialize(writer, data, noNamespaces);
            }
        }

        /// <summary>The part after the last backslash, as the documents hold Windows paths.</summary>
        public static string NameOf(string fullFileName)
        {
            return fullFileName.Substring(fullFileName.LastIndexOf('\\') + 1);
        }
    }
    #endregion

    #region Server
    public class ApprenticeServerComponentClass
    {
        private FileLocations m_fileLocations;

        public ApprenticeServerDocument Open(string fullFileName)
        {
            return new ApprenticeServerDocument(fullFileName, StandInFile.Read<DocumentData>(fullFileName));
        }

        /// <summary>A document keeps no file open, so there is nothing to release.</summary>
        public void Close()
        {
        }

        /// <summary>Version 12, or the major version that APPRENTICE_VERSION names.</summary>
        public SoftwareVersion SoftwareVersion
        {
            get
            {
                string major = Environment.GetEnvironmentVariable("APPRENTICE_VERSION");
                return new SoftwareVersion(string.IsNullOrEmpty(major) ? 12 : int.Parse(major), 0, 0);
            }
        }

        public FileLocations FileLocations
        {
            get
            {
                if (m_fileLocations == null)
                    m_fileLocations = new FileLocations();
                return m_fileLocations;
            }
        }

        public FileManager FileManager
        {
            get { return new FileManager(); }
        }

        public FileSaveAs FileSaveAs
        {
            get { return new FileSaveAs(); }
        }
    }

    public class SoftwareVersion
    {
        private int m_major;
        private int m_minor;
        private int m_servicePack;

        internal SoftwareVersion(int major, int minor, int servicePack)
        {
            m_major = major;
            m_minor = minor;
            m_servicePack = servicePack;
        }

        public int Major { get { return m_major; } }
        public int Minor { get { return m_minor; } }
        public int ServicePack { get { return m_servicePack; } }
    }

    public class FileManager
    {
        /// <summary>True for a .dwg file that holds a stand-in document.</summary>
        public bool IsInventorDWG(string fullFileName)
        {
            if (!string.Equals(Path.GetExtension(fullFileName), ".dwg", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(fullFileName))
                return false;
            try
            {
                StandInFile.Read<DocumentData>(fullFileName);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    public class FileSaveAs
    {
        private List<KeyValuePair<ApprenticeServerDocument, string>> m_toSave = new List<KeyValuePair<ApprenticeServerDocument, string>>();

        public void AddFileToSave(ApprenticeServerDocument document, string fullFileName)
        {
            m_toSave.Add(new KeyValuePair<ApprenticeServerDocument, string>(document, fullFileName));
        }

        public void ExecuteSave()
        {
            foreach (KeyValuePair<ApprenticeServerDocument, string> save in m_toSave)
                save.Key.WriteTo(save.Value);
            m_toSave.Clear();
        }
    }
    #endregion

    #region Document
    public class ApprenticeServerDocument
    {
        private string m_fullFileName;
        private DocumentData m_data;

        internal ApprenticeServerDocument(string fullFileName, DocumentData data)
        {
            m_fullFileName = fullFileName;
            m_data = data;
        }

        internal void WriteTo(string fullFileName)
        {
            StandInFile.Write(m_data, fullFileName);
        }

        public string FullFileName { get { return m_fullFileName; } }
        public string DisplayName { get { return Path.GetFileName(m_fullFileName); } }
        public string DatabaseRevisionId { get { return m_data.RevisionId; } }
        public bool NeedsMigrating { get { return m_data.NeedsMigrating; } }

        public SoftwareVersion SoftwareVersionSaved
        {
            get { return new SoftwareVersion(m_data.SavedMajor, m_data.SavedMinor, m_data.SavedServicePack); }
        }

        public PropertySets PropertySets
        {
            get { return new PropertySets(this, m_data.PropertySets); }
        }

        public object ComponentDefinition
        {
            get
            {
                if (m_data.Definition == "Part")
                    return new PartComponentDefinition(m_data);
                if (m_data.Definition == "Assembly")
                    return new AssemblyComponentDefinition(m_data);
                return null;
            }
        }

        public DocumentFileInfo File
        {
            get { return new DocumentFileInfo(m_fullFileName, m_data.References); }
        }

        public List<ReferencedFileDescriptor> ReferencedFileDescriptors
        {
            get { return m_data.References.ConvertAll(delegate(ReferenceData reference) { return new ReferencedFileDescriptor(reference); }); }
        }

        public ReferencedOLEFileDescriptors ReferencedOLEFileDescriptors
        {
            get { return new ReferencedOLEFileDescriptors(m_data.References); }
        }

        /// <summary>
        /// The redirection indices of the references that are not OLE ones, with their names as
        /// stored (manifests) and as found (paths); the stand-in stores full names, so both agree.
        /// </summary>
        public void _GetReferenceInfo(out string fullFileName, out string revisionId, out object indices, out object manifests, out object paths, bool missingFiles)
        {
            List<int> indexList = new List<int>();
            List<string> nameList = new List<string>();
            foreach (ReferenceData reference in m_data.References)
            {
                if (!reference.Ole)
                {
                    indexList.Add(reference.Index);
                    nameList.Add(reference.FullFileName);
                }
            }
            fullFileName = m_fullFileName;
            revisionId = m_data.RevisionId;
            indices = indexList.ToArray();
            manifests = nameList.ToArray();
            paths = nameList.ToArray();
        }

        /// <summary>Setting it writes the document's file at once.</summary>
        public string RedirectionInfo
        {
            get { return m_data.RedirectionInfo; }
            set
            {
                m_data.RedirectionInfo = value;
                WriteTo(m_fullFileName);
            }
        }
    }

    /// <summary>The file behind a document.</summary>
    public class DocumentFileInfo
    {
        private string m_fullFileName;
        private List<ReferenceData> m_references;

        internal DocumentFileInfo(string fullFileName, List<ReferenceData> references)
        {
            m_fullFileName = fullFileName;
            m_references = references;
        }

        public string FullFileName { get { return m_fullFileName; } }

        public List<FileDescriptor> ReferencedFileDescriptors
        {
            get { return m_references.ConvertAll(delegate(ReferenceData reference) { return new FileDescriptor(reference); }); }
        }
    }

    public class FileDescriptor
    {
        private ReferenceData m_reference;

        internal FileDescriptor(ReferenceData reference)
        {
            m_reference = reference;
        }

        public string FullFileName { get { return m_reference.FullFileName; } }
        public string LibraryName { get { return m_reference.LibraryName ?? string.Empty; } }

        public FileReferenceTypeEnum ReferencedFileType
        {
            get { return m_reference.Ole ? FileReferenceTypeEnum.kOLEFileReference : FileReferenceTypeEnum.kInventorFileReference; }
        }
    }

    public class ReferencedFileDescriptor
    {
        private ReferenceData m_reference;

        internal ReferencedFileDescriptor(ReferenceData reference)
        {
            m_reference = reference;
        }

        public string FullFileName { get { return m_reference.FullFileName; } }

        public DocumentTypeEnum DocumentType
        {
            // Inventor reports the referenced document's real type, such as part or assembly. This
            // stub gives only foreign model for OLE references and unknown for all others.
            get { return m_reference.Ole ? DocumentTypeEnum.kForeignModelDocumentObject : DocumentTypeEnum.kUnknownDocumentObject; }
        }
    }

    public class ReferencedOLEFileDescriptors
    {
        private List<ReferenceData> m_oleReferences = new List<ReferenceData>();

        internal ReferencedOLEFileDescriptors(List<ReferenceData> references)
        {
            foreach (ReferenceData reference in references)
                if (reference.Ole)
                    m_oleReferences.Add(reference);
        }

        public int Count { get { return m_oleReferences.Count; } }

        /// <summary>1-based.</summary>
        public ReferencedOLEFileDescriptor this[int index]
        {
            get { return new ReferencedOLEFileDescriptor(m_oleReferences[index - 1]); }
        }
    }

    public class ReferencedOLEFileDescriptor
    {
        private ReferenceData m_reference;

        internal ReferencedOLEFileDescriptor(ReferenceData reference)
        {
            m_reference = reference;
        }

        /// <summary>"index:file name".</summary>
        public string LogicalName
        {
            get { return m_reference.Index + ":" + StandInFile.NameOf(m_reference.FullFileName); }
        }

        public string FullFileName { get { return m_reference.FullFileName; } }
    }
    #endregion

    #region Properties
    public class PropertySets : IEnumerable
    {
        private ApprenticeServerDocument m_document;
        private List<PropertySetData> m_sets;

        internal PropertySets(ApprenticeServerDocument document, List<PropertySetData> sets)
        {
            m_document = document;
            m_sets = sets;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (PropertySetData set in m_sets)
                yield return new PropertySet(set);
        }

        public void FlushToFile()
        {
            m_document.WriteTo(m_document.FullFileName);
        }
    }

    public class PropertySet : IEnumerable
    {
        private PropertySetData m_set;

        internal PropertySet(PropertySetData set)
        {
            m_set = set;
        }

        public string InternalName { get { return m_set.InternalName; } }

        public IEnumerator GetEnumerator()
        {
            foreach (PropertyData property in m_set.Properties)
                yield return new Property(property);
        }

        /// <summary>Null where the set has no property with that id.</summary>
        public Property get_ItemByPropId(int propId)
        {
            foreach (PropertyData property in m_set.Properties)
                if (property.Id == propId)
                    return new Property(property);
            return null;
        }
    }

    public class Property
    {
        private PropertyData m_property;

        internal Property(PropertyData property)
        {
            m_property = property;
        }

        public string Name { get { return m_property.Name; } }

        /// <summary>A string, or a DateTime for a date.</summary>
        public object Value
        {
            get
            {
                if (m_property.Date)
                    return XmlConvert.ToDateTime(m_property.Value, XmlDateTimeSerializationMode.RoundtripKind);
                return m_property.Value;
            }
            set
            {
                m_property.Date = value is DateTime;
                if (m_property.Date)
                    m_property.Value = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
                else
                    m_property.Value = Convert.ToString(value);
            }
        }
    }
    #endregion

    #region iParts and iAssemblies
    /// <summary>What a part's and an assembly's definition share: the member link and the factory table.</summary>
    public abstract class ConfigurableComponentDefinition
    {
        protected DocumentData m_data;

        protected ConfigurableComponentDefinition(DocumentData data)
        {
            m_data = data;
        }

        /// <summary>Null where the document is not a member.</summary>
        protected FactoryMember LinkedMember
        {
            get { return m_data.Member ? new FactoryMember(m_data) : null; }
        }

        /// <summary>Null where the document is not a factory.</summary>
        protected Factory<TRow> FactoryWithRows<TRow>(Converter<RowData, TRow> toRow)
        {
            if (!m_data.Factory)
                return null;
            return new Factory<TRow>(m_data.Rows.ConvertAll(toRow));
        }
    }

    public class PartComponentDefinition : ConfigurableComponentDefinition
    {
        internal PartComponentDefinition(DocumentData data)
            : base(data)
        {
        }

        public bool IsiPartMember { get { return m_data.Member; } }
        public bool IsiPartFactory { get { return m_data.Factory; } }
        public FactoryMember iPartMember { get { return LinkedMember; } }

        public Factory<iPartTableRow> iPartFactory
        {
            get { return FactoryWithRows(delegate(RowData row) { return new iPartTableRow(row); }); }
        }
    }

    public class AssemblyComponentDefinition : ConfigurableComponentDefinition
    {
        internal AssemblyComponentDefinition(DocumentData data)
            : base(data)
        {
        }

        public bool IsiAssemblyMember { get { return m_data.Member; } }
        public bool IsiAssemblyFactory { get { return m_data.Factory; } }
        public FactoryMember iAssemblyMember { get { return LinkedMember; } }

        public Factory<iAssemblyTableRow> iAssemblyFactory
        {
            get { return FactoryWithRows(delegate(RowData row) { return new iAssemblyTableRow(row); }); }
        }
    }

    /// <summary>An iPart or iAssembly member.</summary>
    public class FactoryMember
    {
        private DocumentData m_data;

        internal FactoryMember(DocumentData data)
        {
            m_data = data;
        }

        public void BreakLinkToFactory()
        {
            m_data.Member = false;
        }
    }

    /// <summary>An iPart or iAssembly factory.</summary>
    public class Factory<TRow>
    {
        private List<TRow> m_tableRows;

        internal Factory(List<TRow> tableRows)
        {
            m_tableRows = tableRows;
        }

        public List<TRow> TableRows { get { return m_tableRows; } }
    }

    public class iPartTableRow
    {
        private RowData m_row;

        internal iPartTableRow(RowData row)
        {
            m_row = row;
        }

        public string PartName { get { return m_row.Name; } set { m_row.Name = value; } }
        public bool PartNameModifiable { get { return m_row.Modifiable; } }
    }

    public class iAssemblyTableRow
    {
        private RowData m_row;

        internal iAssemblyTableRow(RowData row)
        {
            m_row = row;
        }

        public string DocumentName { get { return m_row.Name; } set { m_row.Name = value; } }
        public bool DocumentNameModifiable { get { return m_row.Modifiable; } }
        public string MemberName { get { return m_row.MemberName; } }
    }
    #endregion

    #region Project
    /// <summary>
    /// The project settings. The active project is process-wide, as on a real machine: at first
    /// use it is the project file named by APPRENTICE_PROJECT (none where that is unset). Every
    /// change is written to the project file at once.
    /// </summary>
    public class FileLocations
    {
        private static string s_activeProjectFile = Environment.GetEnvironmentVariable("APPRENTICE_PROJECT");
        private string m_projectFile;
        private ProjectData m_project;

        internal FileLocations()
        {
            this.FileLocationsFile = s_activeProjectFile;
        }

        /// <summary>Setting it loads that project file; empty means no project.</summary>
        public string FileLocationsFile
        {
            get { return m_projectFile; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_projectFile = string.Empty;
                    m_project = new ProjectData();
                }
                else
                {
                    m_projectFile = Path.GetFullPath(value);
                    m_project = StandInFile.Read<ProjectData>(m_projectFile);
                }
            }
        }

        public void _ApplyCurrentSettings()
        {
            s_activeProjectFile = m_projectFile;
        }

        public string Workspace { get { return m_project.Workspace; } }

        public void GetVaultData(out string serverName, out string serverSubpath, out string vaultFolder, out string catalogName)
        {
            serverName = m_project.VaultServer;
            serverSubpath = m_project.VaultSubpath;
            vaultFolder = m_project.VaultFolder;
            catalogName = m_project.VaultCatalog;
        }

        public void SetVaultData(string serverName, string serverSubpath, string vaultFolder, string catalogName)
        {
            m_project.VaultServer = serverName;
            m_project.VaultSubpath = serverSubpath;
            m_project.VaultFolder = vaultFolder;
            m_project.VaultCatalog = catalogName;
            Write();
        }

        public void Libraries(out int count, ref string[] names, ref string[] paths)
        {
            count = m_project.Libraries.Count;
            names = new string[count];
            paths = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = m_project.Libraries[i].Name;
                paths[i] = m_project.Libraries[i].Path;
            }
        }

        public string _GetLibraryVault(string libraryName)
        {
            LibraryData library = FindLibrary(libraryName);
            return library == null ? string.Empty : library.Vault;
        }

        public void _SetLibraryVault(string libraryName, string vaultPath)
        {
            FindLibrary(libraryName).Vault = vaultPath;
            Write();
        }

        /// <summary>The path of the first library, which is the content center's.</summary>
        public string ContentCenterPath
        {
            set
            {
                m_project.Libraries[0].Path = value;
                Write();
            }
        }

        public void RemoveLibrary(string libraryName)
        {
            m_project.Libraries.Remove(FindLibrary(libraryName));
            Write();
        }

        public void AddLibrary(string libraryName, string path)
        {
            LibraryData library = new LibraryData();
            library.Name = libraryName;
            library.Path = path;
            m_project.Libraries.Add(library);
            Write();
        }

        private LibraryData FindLibrary(string libraryName)
        {
            foreach (LibraryData library in m_project.Libraries)
                if (string.Equals(library.Name, libraryName, StringComparison.OrdinalIgnoreCase))
                    return library;
            return null;
        }

        private void Write()
        {
            if (m_projectFile != string.Empty)
                StandInFile.Write(m_project, m_projectFile);
        }
    }
    #endregion
}
