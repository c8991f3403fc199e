/*
 * Wraps one Inventor Apprentice server and at most one open document, reading and writing document
 * properties, iPart and iAssembly factory rows, project file locations and the redirection XML
 * stored with the document. The server is created on first use of the Server property, which also
 * records the active project file so that ReleaseServer can put it back. A caller opens a document
 * with OpenDoc, then works on its references through a cache that is filled lazily from the
 * document's file descriptors and sorted by redirection index. New reference names go into that
 * cache through SetCacheReferencedFileName and are written back as XML by SaveRedirectionInfo.
 * CloseDoc or Dispose ends the session.
 */
using System;
using System.Collections.Generic;
using Inventor;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using InventorUtils;
using InventorUtils.XmlHelpers;

namespace InventorUtils
{
    /// <summary>
    /// Interface to Inventor's Apprentice Server functionality.
    /// Provides access to references, redirection information, document properties and project settings
    /// for the Rename and ReplaceReference utilities.
    /// </summary>
    public class Apprentice : System.IDisposable
    {
        #region Enumerations
        public enum UpdatePropertyResult
        {
            FAILED_UPDATE_VALUE = 0,
            FAILED_ADD_PROP = 1,
            FAILED_WRITE_FILE = 2,
            SUCCESS = 3
        }
        #endregion
        /// <summary>
        /// Project file that was active when the server was created; ReleaseServer writes it back
        /// through ProjectFile.
        /// </summary>
        private string m_prevIPJFile;
        /// <summary>
        /// Created lazily by Server and dropped by ReleaseServer; other members reach it only
        /// through Server.
        /// </summary>
        private ApprenticeServerComponentClass m_apprenticeServer;
        /// <summary>
        /// The single open document; OpenDoc refuses to open another until CloseDoc sets this back
        /// to null.
        /// </summary>
        private ApprenticeServerDocument m_openDoc;
        /// <summary>
        /// Reference cache for the open document, sorted by CompareReferenceFileCacheEntry. Null
        /// means not yet built, and OpenDoc resets it to null so the next reader rebuilds it for
        /// the new document.
        /// </summary>
        private List<ReferenceFileCacheEntry> m_rfCache;

        #region Construction
        public Apprentice()
        {
        }
        #endregion

        #region Initialization and disposal of the ApprenticeServer object
        private ApprenticeServerComponentClass Server
        {
            get
            {
                if (m_apprenticeServer != null)
                    return m_apprenticeServer;

                // The field must be set before ProjectFile is read, because the ProjectFile getter
                // goes through this property; reading it first would re-enter this getter while
                // the field is still null and never finish.
                m_apprenticeServer = new ApprenticeServerComponentClass();

                m_prevIPJFile = this.ProjectFile;

                return m_apprenticeServer;
            }
        }
        /// <summary>
        /// Closes any open document first, then restores the recorded project file. The restore has
        /// to happen before the field is cleared: the ProjectFile setter goes through Server, and
        /// with the field already null it would create a new server.
        /// </summary>
        private void ReleaseServer()
        {
            if (this.Doc != null)
                CloseDoc();

            if (m_apprenticeServer != null)
            {
                this.ProjectFile = m_prevIPJFile;
                m_apprenticeServer = null;
            }
        }
        public ApprenticeServerDocument Doc
        {
            get { return m_openDoc; }
        }
        /// <summary>
        /// Revision id of the open document, or an empty string when none is open;
        /// SaveRedirectionInfo stamps it into the LastSave element.
        /// </summary>
        public string DatabaseRevisionId
        {
            get
            {
                if (m_openDoc != null)
                    return m_openDoc.DatabaseRevisionId;
                else
                    return string.Empty;
            }
        }
        #endregion
        #region Data Methods
        public void DumpProps()
        {
            foreach (PropertySet propSetEntry in m_openDoc.PropertySets)
            {
                System.Collections.IEnumerator enumerator = propSetEntry.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Property propValue = enumerator.Current as Property;
                    if (propValue != null && propValue.Name == "Thumbnail")
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Maps a property given by name to its numeric id within one property set. Only when
        /// propSetId equals the constant set id, ignoring case, does "Creation Date" become "4";
        /// every other name, and every name in any other set, comes back unchanged.
        /// </summary>
        private string ConvertPropId(string propSetId, string propId)
        {
            //Some file properties which are now part of the General property set were
            //listed in the "Inventor Part" property set (prior to 2008) or the "Inventor Assembly"
            //property set (2008+)
            const string invPartPropSetGuid = "32853f0f-3444-11d1-9e93-0060b03c1ca6";
            if (String.Compare(propSetId, invPartPropSetGuid, true) == 0)
            {
                switch (propId)
                {
                    case "Creation Date":
                        return "4";
                    default:
                        break;
                }
            }

            return propId;
        }
        /// <summary>
        /// Clears property id 5 to an empty string in the set whose internal name matches ignoring
        /// case, then flushes the property sets to the file. A missing set or property leaves the
        /// file untouched. Requires an open document.
        /// </summary>
        public void ResetPartNumber(string newName)
        {
            foreach (PropertySet propSetEntry in m_openDoc.PropertySets)
            {
                if (String.Compare(propSetEntry.InternalName, "{32853F0F-3444-11D1-9E93-0060B03C1CA6}", true) == 0)
                {
                    Property prop             = propSetEntry.get_ItemByPropId(5);
                    if (prop == null)
                        break;
                    prop.Value                = string.Empty;
                    this.Doc.PropertySets.FlushToFile();
                    break;
                }
            }
        }

        /// <summary>
        /// Writes newPartNumber into property id 5 of the set whose internal name matches exactly,
        /// since this String.Compare is case-sensitive, and flushes to the file at once. Returns
        /// true only when the property was found and written; a missing set or property returns
        /// false without touching the file.
        /// </summary>
        public bool UpdatePartNumber(string newPartNumber)
        {
            bool returnValue = false;
            foreach (PropertySet propSetEntry in m_openDoc.PropertySets)
            {
                if (String.Compare(propSetEntry.InternalName, "{32853F0F-3444-11D1-9E93-0060B03C1CA6}") == 0)
                {
                    Property partNumberProp       = propSetEntry.get_ItemByPropId(5);
                    if (partNumberProp == null)
                        break;
                    partNumberProp.Value          = newPartNumber;
                    this.Doc.PropertySets.FlushToFile();
                    returnValue                   = true;
                    break;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Same search as UpdatePartNumber, but writes newDate into property id 4, the id
        /// ConvertPropId gives "Creation Date". Returns false, without flushing, when the set or
        /// the property is missing.
        /// </summary>
        public bool UpdateCreationDate(DateTime newDate)
        {
            bool returnValue = false;
            foreach (PropertySet propSetEntry in m_openDoc.PropertySets)
            {
                if (String.Compare(propSetEntry.InternalName, "{32853F0F-3444-11D1-9E93-0060B03C1CA6}") == 0)
                {
                    Property creationDateProp     = propSetEntry.get_ItemByPropId(4);
                    if (creationDateProp == null)
                        break;
                    creationDateProp.Value        = newDate;
                    this.Doc.PropertySets.FlushToFile();
                    returnValue                   = true;
                    break;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Breaks the document's link to its iAssembly or iPart factory and returns whether a link
        /// was broken. A document that needs migrating throws before anything changes.
        /// </summary>
        public bool BreakConfigMemberLink()
        {
            if (this.Doc.NeedsMigrating)
            {
                throw new Exception("fileNeedsToBeMigrated");
            }

            bool iPartOrAssyBroken = false;

            // The definition is tried as an assembly first and as a part only when that cast
            // fails, so each document is handled as one kind.
            AssemblyComponentDefinition asmCompDef = m_openDoc.ComponentDefinition as AssemblyComponentDefinition;
            if (asmCompDef != null)
            {
                if (asmCompDef.IsiAssemblyMember && asmCompDef.iAssemblyMember != null)
                {
                    asmCompDef.iAssemblyMember.BreakLinkToFactory();
                    iPartOrAssyBroken = true;
                }
            }
            else
            {
                PartComponentDefinition partCompDef = m_openDoc.ComponentDefinition as PartComponentDefinition;
                if (partCompDef != null)
                {
                    if (partCompDef.IsiPartMember && partCompDef.iPartMember != null)
                    {
                        partCompDef.iPartMember.BreakLinkToFactory();
                        iPartOrAssyBroken = true;
                    }
                }
            }

            // The save runs whether or not a link was broken, rewriting the file at its own path.
            SaveDoc();

            return iPartOrAssyBroken;
        }

        /// <summary>
        /// Modifies the member name in the iPart or iAssembly factory table to a new member
        /// filename, if the table row allows its name to be modified.
        /// </summary>
        /// <param name="oldMemberName"></param>
        /// <param name="newMemberName"></param>
        public string UpdateMemberName(string oldMemberName, string newMemberName)
        {
            // The migration check comes first, so no factory row is edited in a document that
            // would need migrating.
            if (this.Doc.NeedsMigrating)
            {
                throw new Exception(String.Format("fileNeedsToBeMigrated", System.IO.Path.GetFileName(this.Doc.File.FullFileName)));
            }

            // Stays empty only when a row is renamed; every other outcome ends with a non-empty
            // string, so callers can test for empty to detect success.
            string returnValue = string.Empty;
            bool memberNameUpdated = false;
            AssemblyComponentDefinition asmCompDef = m_openDoc.ComponentDefinition as AssemblyComponentDefinition;
            if (asmCompDef != null)
            {
                if (asmCompDef.IsiAssemblyFactory && asmCompDef.iAssemblyFactory != null)
                {
                    foreach (iAssemblyTableRow row in asmCompDef.iAssemblyFactory.TableRows)
                    {
                        // The first row whose name equals oldMemberName ignoring case decides the
                        // outcome; later rows are not looked at.
                        if (String.Compare(row.DocumentName, oldMemberName, true) == 0)
                        {
                            if (row.DocumentNameModifiable)
                            {
                                row.DocumentName = newMemberName;
                                memberNameUpdated = true;
                                break;
                            }
                            else
                            {
                                returnValue = String.Format("RowNameNotModifiable", row.MemberName);
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                PartComponentDefinition partCompDef = m_openDoc.ComponentDefinition as PartComponentDefinition;
                if (partCompDef != null)
                {
                    if (partCompDef.IsiPartFactory && partCompDef.iPartFactory != null)
                    {
                        foreach (iPartTableRow row in partCompDef.iPartFactory.TableRows)
                        {
                            if (String.Compare(row.PartName, oldMemberName, true) == 0)
                            {
                                if (row.PartNameModifiable)
                                {
                                    row.PartName = newMemberName;
                                    memberNameUpdated = true;
                                    break;
                                }
                                else
                                {
                                    returnValue = String.Format("RowNameNotModifiable", row.PartName);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when nothing was renamed, whether there is no factory, no matching row or a
            // row that cannot be renamed; this replaces any message set in the loop.
            if (!memberNameUpdated)
            {
                returnValue = String.Format("RowNameNotModifiable", oldMemberName);
            }

            // Saved in every case that did not throw, including when no row changed.
            SaveDoc();

            return returnValue;
        }
        public string DocDisplayName
        {
            get { return m_openDoc.DisplayName; }
        }
        public bool DocNeedsMigrating
        {
            get
            {
                bool iPartOrAssy = false;
                // Any exception while reading the component definition counts as neither factory
                // nor member, so such documents still go through the version test below.
                try
                {
                    AssemblyComponentDefinition asmCompDef = m_openDoc.ComponentDefinition as AssemblyComponentDefinition;
                    if (asmCompDef != null)
                    {
                        if (asmCompDef.IsiAssemblyMember || asmCompDef.IsiAssemblyFactory)
                        {
                            iPartOrAssy = true;
                        }
                    }
                    else
                    {
                        PartComponentDefinition partCompDef = m_openDoc.ComponentDefinition as PartComponentDefinition;
                        if (partCompDef != null)
                        {
                            if (partCompDef.IsiPartFactory || partCompDef.IsiPartMember)
                            {
                                iPartOrAssy = true;
                            }
                        }
                    }
                }
                catch
                {
                    iPartOrAssy = false;
                }
                // Only plain documents take this shortcut; factories and members always ask the
                // document. Example: a server with major version 11 and a document saved at 5.1
                // returns false here, while a document saved at 5.0 SP2 fails the inner test
                // (minor 0, service pack 2 below 3) and falls through to Doc.NeedsMigrating.
                if (!iPartOrAssy)
                {
                    if (this.InventorVersion > 10 || (this.InventorVersion == 10 && this.Server.SoftwareVersion.ServicePack >= 2 /*SP2*/))
                    {
                        if (this.Doc.SoftwareVersionSaved.Major > 5 || (this.Doc.SoftwareVersionSaved.Major == 5 && (this.Doc.SoftwareVersionSaved.Minor > 0 || this.Doc.SoftwareVersionSaved.ServicePack >= 3/*SP3*/)))
                        {
                            return false;
                        }
                    }
                }
                return this.Doc.NeedsMigrating;
            }
        }
        /// <summary>
        /// Full path of the open document, or null when none is open.
        /// </summary>
        public string DocFileName
        {
            get
            {
                if (this.Doc != null)
                    return this.Doc.FullFileName;
                else
                    return null;
            }
        }
        /// <summary>
        /// Workspace folder from the current project's file locations; when non-empty it is the
        /// preferred base for relative paths in SaveRedirectionInfo and
        /// MakeRelativePathForRfcEntry.
        /// </summary>
        public string WorkSpace
        {
            get { return this.Server.FileLocations.Workspace; }
        }
        /// <summary>
        /// Servers with major version below 12 get false without the file manager being asked.
        /// </summary>
        public bool IsInventorDWG(string fullFileName)
        { 
            if(this.InventorVersion >= 12 )
                return this.Server.FileManager.IsInventorDWG(fullFileName);
            return false;
        }
        public void OpenDoc(string docName)
        {
            if (m_openDoc != null)
                throw new Exception("renameOpenTwoApprenticeDocs");

            m_openDoc      = this.Server.Open(docName);
            // Dropping the cache makes the next cache reader rebuild it from this document's
            // references rather than the previous document's.
            m_rfCache      = null;
        }
        /// <summary>
        /// Closes the server's document and releases the COM reference before clearing the field so
        /// OpenDoc can open another. ReleaseServer only calls this when a document is open. The
        /// cache is left in place and is cleared by the next OpenDoc.
        /// </summary>
        public void CloseDoc()
        {
            this.Server.Close();
            if (Marshal.IsComObject(m_openDoc)) Marshal.ReleaseComObject(m_openDoc);
            m_openDoc      = null;
        }
        /// <summary>
        /// Returns the folder of toUri relative to fromUri's folder, with backslashes and no file
        /// name, or an empty string when the target is not at or below that folder. fromUri names a
        /// file, so its last segment is dropped when the relative Uri is made; that is why callers
        /// append "\test.txt" to a folder. Example: from C:\Work\test.txt to C:\Work\Parts\a.ipt
        /// gives "Parts/a.ipt" and then "Parts"; to C:\Work\a.ipt gives ".\"; to C:\Other\a.ipt
        /// gives "../Other/a.ipt" and so an empty string.
        /// </summary>
        string MakeRelativePathWithoutBackingUp(Uri fromUri, Uri toUri) 
        {
            Uri relativeUri = fromUri.MakeRelativeUri(toUri);
            if (relativeUri.OriginalString == toUri.AbsolutePath)
                return string.Empty;

            // Unescaping turns Uri escapes such as %20 back into path characters before the checks
            // below.
            string relPath = Uri.UnescapeDataString(relativeUri.OriginalString);
            if (relPath.StartsWith(".."))
                return string.Empty;

            // No slash means the target sits directly in the base folder, which is reported as
            // ".\" rather than as an empty string, so it still counts as relative.
            if (relPath.IndexOf('/') == -1)
                return ".\\"; //redirecting a file to be created new at the workspace
            relPath = relPath.Replace('/', '\\');
            // Cutting at the last backslash drops the file name: "Parts\Sub\a.ipt" becomes
            // "Parts\Sub".
            relPath = relPath.Substring(0, relPath.LastIndexOf('\\'));
            return relPath;
        }

        /// <summary>
        /// Writes every cache entry that has a new name into the document's redirection XML. When
        /// no entry has one, it returns before reading or writing anything.
        /// </summary>
        public void SaveRedirectionInfo()
        {
            List<ReferenceFileCacheEntry> refFileList = new List<ReferenceFileCacheEntry>();

            //add new Redirection entries only if the NewFullFileName property is non-null
            if (m_rfCache != null)
                foreach (ReferenceFileCacheEntry rfcEntry in m_rfCache)
                    if (rfcEntry.NewFullFileName != null)
                        refFileList.Add(rfcEntry);

            //If no reference files have been redirected, don't write out the RedirectionInfo
            if (refFileList.Count == 0)
                return;

            // Existing XML is parsed and extended so redirections already stored with the document
            // are kept; an empty string starts a fresh outer tag.
            string redirectionsXml = this.RedirectionInfo;

            RedirectionsOuterTag redirTag;
            if (redirectionsXml != string.Empty)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(RedirectionsOuterTag));
                StringReader stringReader = new StringReader(redirectionsXml);
                redirTag  = (RedirectionsOuterTag)xmlSerializer.Deserialize(stringReader);
            }
            else
            {
                redirTag = new RedirectionsOuterTag();
            }

            // LastSave and OldLoc are replaced on every call, recording the open document's
            // current revision id and path.
            redirTag.LastSave          = new LastSave();
            redirTag.LastSave.RevisionID = this.DatabaseRevisionId;

            redirTag.OldLoc            = new Location();
            redirTag.OldLoc.FullPath   = this.Doc.FullFileName;
            string redirRelativeName;
            // The base for the document's relative path is the workspace when one is set,
            // otherwise the folder holding the project file; an empty result leaves RelativePath
            // unset.
            if (this.WorkSpace != null && this.WorkSpace != string.Empty)
                redirRelativeName          = MakeRelativePathWithoutBackingUp(new Uri(this.WorkSpace + "\\test.txt"), new Uri(redirTag.OldLoc.FullPath));
            else
                redirRelativeName          = MakeRelativePathWithoutBackingUp(new Uri(this.ProjectFile), new Uri(redirTag.OldLoc.FullPath));

            if (redirRelativeName != string.Empty)
                redirTag.OldLoc.RelativePath = redirRelativeName;

            // The document itself keeps its location, so the new location is set to the old one.
            redirTag.NewLoc            = redirTag.OldLoc;

            // Both arrays are made non-null so the List constructors below, which throw on a null
            // collection, can copy them.
            if (redirTag.DatabaseRedirections == null)
            {
                redirTag.DatabaseRedirections = new Redirections();
                redirTag.DatabaseRedirections.RedirectionArray = new Redirection[0];
            }
            else if(redirTag.DatabaseRedirections.RedirectionArray == null)
            {
                redirTag.DatabaseRedirections.RedirectionArray = new Redirection[0];
            }

            if (redirTag.DocumentRedirections == null)
            {
                redirTag.DocumentRedirections = new Redirections();
                redirTag.DocumentRedirections.RedirectionArray = new Redirection[0];
            }
            else if (redirTag.DocumentRedirections.RedirectionArray == null)
            {
                redirTag.DocumentRedirections.RedirectionArray = new Redirection[0];
            }

            //Now alter/add redirection entries
            foreach (ReferenceFileCacheEntry rfcEntry in refFileList)
            {
                // When a redirection already exists for this entry's index and kind, only its new
                // location is rewritten; its old location keeps what an earlier save recorded.
                Redirection existingRedirection = redirTag.FindRedirectionByIndex(rfcEntry.RedirectionIndex, rfcEntry.IsDatabaseRedirection);
                if (existingRedirection != null)
                {
                    existingRedirection.NewLoc.FullPath = rfcEntry.NewFullFileName;
                    string relativeName;
                    relativeName = MakeRelativePathForRfcEntry(rfcEntry, true);
                    if (relativeName != string.Empty)
                        existingRedirection.NewLoc.RelativePath = relativeName;

                    existingRedirection.NewLoc.LibraryName = rfcEntry.NewLibraryName;
                }
                else
                {
                    // Otherwise a full redirection is built with old and new locations, each with
                    // its relative path from MakeRelativePathForRfcEntry and its library name.
                    Redirection newRedirection = new Redirection();
                    newRedirection.Index       = rfcEntry.RedirectionIndex;
                    newRedirection.OldLoc      = new Location();
                    newRedirection.OldLoc.FullPath = rfcEntry.OriginalFullFileName;
                    string relativeName;
                    relativeName = MakeRelativePathForRfcEntry(rfcEntry, false);
                    if (relativeName != string.Empty)
                        newRedirection.OldLoc.RelativePath = relativeName;

                    newRedirection.OldLoc.LibraryName = rfcEntry.OriginalLibraryName;

                    newRedirection.NewLoc      = new Location();
                    newRedirection.NewLoc.FullPath = rfcEntry.NewFullFileName;
                    relativeName = MakeRelativePathForRfcEntry(rfcEntry, true);
                    if (relativeName != string.Empty)
                        newRedirection.NewLoc.RelativePath = relativeName;
                    newRedirection.NewLoc.LibraryName = rfcEntry.NewLibraryName;

                    List<Redirection> redirList = null;
                    // Arrays cannot grow, so each addition copies the array into a list, appends
                    // and stores a new array. Database and document redirections go to separate
                    // lists according to IsDatabaseRedirection.
                    if (rfcEntry.IsDatabaseRedirection)
                    {
                        redirList = new List<Redirection>(redirTag.DatabaseRedirections.RedirectionArray);
                        redirList.Add(newRedirection);
                        redirTag.DatabaseRedirections.RedirectionArray = redirList.ToArray();
                    }
                    else
                    {
                        redirList = new List<Redirection>(redirTag.DocumentRedirections.RedirectionArray);
                        redirList.Add(newRedirection);
                        redirTag.DocumentRedirections.RedirectionArray = redirList.ToArray();
                    }
                }
            }
            // Assigning RedirectionInfo puts the XML on the open document; this method does not
            // save the file.
            string serializedString = CustomXmlSerialization.SerializeToString(redirTag);
            this.RedirectionInfo = serializedString;
        }
        /// <summary>
        /// Chooses the base folder for an entry's relative path: the entry's library path when it
        /// has one, else the workspace, else the project file's folder. bForNewName picks the new
        /// or the original name and library path. Example: with no library and workspace C:\Work,
        /// new name C:\Work\Parts\a.ipt gives "Parts".
        /// </summary>
        string MakeRelativePathForRfcEntry(ReferenceFileCacheEntry rfcEntry, bool bForNewName)
        {
            string relativeName = string.Empty;
            if (bForNewName)
            {
                if (rfcEntry.NewLibraryPath != null && rfcEntry.NewLibraryPath != string.Empty)
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(rfcEntry.NewLibraryPath + "\\test.txt"), new Uri(rfcEntry.NewFullFileName));
                else if (this.WorkSpace != null && this.WorkSpace != string.Empty)
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(this.WorkSpace + "\\test.txt"), new Uri(rfcEntry.NewFullFileName));
                else
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(this.ProjectFile), new Uri(rfcEntry.NewFullFileName));
            }
            else //!bForNewName
            {
                if (rfcEntry.OriginalLibraryPath != null && rfcEntry.OriginalLibraryPath != string.Empty)
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(rfcEntry.OriginalLibraryPath + "\\test.txt"), new Uri(rfcEntry.OriginalFullFileName));
                else if (this.WorkSpace != null && this.WorkSpace != string.Empty)
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(this.WorkSpace + "\\test.txt"), new Uri(rfcEntry.OriginalFullFileName));
                else
                    relativeName = MakeRelativePathWithoutBackingUp(new Uri(this.ProjectFile), new Uri(rfcEntry.OriginalFullFileName));
            }
            return relativeName;
        }
        /// <summary>
        /// Saves the open document to its own full path through the server's FileSaveAs, with no
        /// other file added, and throws when no document is open.
        /// </summary>
        private void SaveDoc()
        {
            if (m_openDoc == null)
                throw new Exception("renameNoDocToSave");

            FileSaveAs saveAs = this.Server.FileSaveAs;
            string fileName = m_openDoc.FullFileName;
            saveAs.AddFileToSave(m_openDoc, fileName);
            saveAs.ExecuteSave();
        }
        /// <summary>
        /// Does nothing when no document is open.
        /// </summary>
        public void FlushDocProperties()
        {
            if (m_openDoc != null)
            {
                m_openDoc.PropertySets.FlushToFile();
            }
        }
        public string ProjectFile
        {
            get
            {
                FileLocations apprenticeLocs = this.Server.FileLocations;
                return apprenticeLocs.FileLocationsFile;
            }
            set
            {
                FileLocations apprenticeLocs = this.Server.FileLocations;
                // Applying the settings at once makes later file location reads, such as WorkSpace
                // and Libraries, reflect the new project.
                apprenticeLocs.FileLocationsFile = value;
                apprenticeLocs._ApplyCurrentSettings();
            }
        }

        //project file Vault-data methods
        public string GetProjectVaultFolder()
        {
            // Only the folder part of the project's vault data is returned; the other three values
            // are read and dropped.
            FileLocations fileLocs = this.Server.FileLocations;
            string serverName      = string.Empty;
            string serverSubpath   = string.Empty;
            string vaultFolder     = string.Empty;
            string catalogName     = string.Empty;
            fileLocs.GetVaultData(out serverName, out serverSubpath, out vaultFolder, out catalogName);
            return vaultFolder;
        }
        public void SetProjectVaultFolder(string vaultFolder)
        {
            FileLocations fileLocs = this.Server.FileLocations;
            string serverName      = string.Empty;
            string serverSubpath   = string.Empty;
            string dummyFolder     = string.Empty;
            string catalogName     = string.Empty;
            // The current vault data is read first so the server name, subpath and catalog name
            // are written back unchanged and only the folder is replaced.
            fileLocs.GetVaultData(out serverName, out serverSubpath, out dummyFolder, out catalogName);
            fileLocs.SetVaultData(serverName, serverSubpath, vaultFolder, catalogName);
        }

        /// <summary>
        /// Fills the caller's arrays with the project's library names and paths; numLibs gives how
        /// many entries are valid.
        /// </summary>
        public void Libraries(out int numLibs, ref string[] libNames, ref string[] libPaths)
        {
            FileLocations fileLocs = this.Server.FileLocations;
            fileLocs.Libraries(out numLibs, ref libNames, ref libPaths);
        }

        public string GetLibraryVault(string libName)
        {
            FileLocations fileLocs = this.Server.FileLocations;
            return fileLocs._GetLibraryVault(libName);
        }

        public void SetLibrary(string label, string physPath, string vaultPath)
        {
            // A label equal to the content center library name, ignoring case, sets the content
            // center path and its vault instead of adding an ordinary library.
            string ccLib = this.ContentCenterLibraryName;
            //Add the content center lib if that's what the caller is trying to add
            if (label.ToLower() == ccLib.ToLower())
            {
                FileLocations fileLocs = this.Server.FileLocations;
                fileLocs.ContentCenterPath = physPath;
                fileLocs._SetLibraryVault(ccLib, vaultPath);
                fileLocs._ApplyCurrentSettings();
            }
            else
            {
                FileLocations fileLocs = this.Server.FileLocations;
                // The label is removed before it is added, then its vault path is set and the
                // settings applied.
                fileLocs.RemoveLibrary(label);
                fileLocs.AddLibrary(label, physPath);
                fileLocs._SetLibraryVault(label, vaultPath);
                fileLocs._ApplyCurrentSettings();
            }
        }
        /// <summary>
        /// Takes the first name returned by Libraries as the content center library; an empty name
        /// list makes GetValue(0) throw.
        /// </summary>
        private string ContentCenterLibraryName
        {
            get
            {
                int numLibs            = 0;
                string[] libNames      = new string[0];
                string[] libPaths      = new string[0];
                FileLocations fileLocs = this.Server.FileLocations;
                fileLocs.Libraries(out numLibs, ref libNames, ref libPaths);
                return libNames.GetValue(0).ToString();
            }
        }

        /// <summary>
        /// Servers up to major version 10 expose descriptors on the document, later ones on its
        /// File; FillCachedRefFiles makes the same split.
        /// </summary>
        int GetReferencedFileCount()
        {
            if (InventorVersion > 10)
                return this.Doc.File.ReferencedFileDescriptors.Count;
            else
                return this.Doc.ReferencedFileDescriptors.Count;
        }
        /// <summary>
        /// index is 1-based into the sorted cache. The result is the entry's current name, which is
        /// the new name once one has been set.
        /// </summary>
        string GetCacheReferencedFileName(int index)
        {
            if (m_rfCache == null)
            {
                FillCachedRefFiles();
            }
            return m_rfCache[index - 1].FullFileName;
        }
        /// <summary>
        /// Names come in cache order, sorted by redirection index; an entry with a new name gives
        /// that name instead of the original.
        /// </summary>
        public List<string> GetCacheReferencedFiles()
        {
            if (m_rfCache == null)
            {
                FillCachedRefFiles();
            }
            List<string> cacheFiles = new List<string>(m_rfCache.Count);
            foreach (ReferenceFileCacheEntry entry in m_rfCache)
            {
                cacheFiles.Add(entry.FullFileName);
            }
            return cacheFiles;
        }
        public List<ReferenceFileCacheEntry> GetCacheReferencedEntries()
        {
            if (m_rfCache == null)
            {
                FillCachedRefFiles();
            }
            // The list is new, but it holds the cache's own entry objects, so changes made to them
            // show up in the cache and in SaveRedirectionInfo.
            List<ReferenceFileCacheEntry> cacheFiles = new List<ReferenceFileCacheEntry>(m_rfCache.Count);
            foreach (ReferenceFileCacheEntry entry in m_rfCache)
            {
                cacheFiles.Add(entry);
            }
            return cacheFiles;
        }
        /// <summary>
        /// Pairs redirection indices with reference paths for one document, so FillCachedRefFiles
        /// can look up each descriptor's index by full path.
        /// </summary>
        private class ReferenceInfo
        {
            /// <summary>
            /// Parallel arrays: position i of m_indices belongs to position i of m_currentPaths.
            /// </summary>
            int[] m_indices;
            string[] m_currentPaths;
            
            public ReferenceInfo(ApprenticeServerComponentClass serverCompClass, ApprenticeServerDocument apprenticeServerDocument) 
            {
                string unused1      = string.Empty;
                string unused2      = string.Empty;
                object objIndices   = new object();
                object objManifests = new object();
                object objPaths     = new object();
                bool   missingFiles = true;
                //PRIVATE CALL
                apprenticeServerDocument._GetReferenceInfo(out unused1, out unused2, out objIndices, out objManifests, out objPaths, missingFiles);
                // The three results come back as plain objects and are cast to typed arrays.
                int[] paramIndices     = objIndices as int[];
                string[] paramManifests = objManifests as string[];
                string[] paramPaths    = objPaths as string[];
                ReferencedOLEFileDescriptors oleRefs = apprenticeServerDocument.ReferencedOLEFileDescriptors;
                // A reference with no current path falls back to the manifest entry at the same
                // position, so every position has a name to compare against.
                for (int i = 0; i < paramPaths.Length; ++i)
                {
                    if (paramPaths[i] == null || paramPaths[i] == string.Empty)
                        paramPaths[i]      = paramManifests[i];
                }
                // Without OLE references the document's arrays are used as they are.
                if (oleRefs.Count == 0)
                {
                    m_indices              = paramIndices;
                    m_currentPaths         = paramPaths;
                    return;
                }
                // OLE references are appended after the document's own references, so the combined
                // arrays are sized for both.
                int allRefsCount          = paramIndices.GetLength(0) + oleRefs.Count;
                m_indices                 = new int[allRefsCount];
                m_currentPaths            = new string[allRefsCount];
                int paramRefsCount;
                for (paramRefsCount = 0; paramRefsCount < paramIndices.GetLength(0); ++paramRefsCount)
                {
                    m_indices[paramRefsCount]      = paramIndices[paramRefsCount];
                    m_currentPaths[paramRefsCount] = paramPaths[paramRefsCount];
                }
                // The OLE collection is 1-based, hence i + 1. Each OLE index is the number before
                // the first ':' of its logical name; for example, "12:..." gives 12, and an empty
                // logical name gives -1. A non-empty name with no ':' makes IndexOf return -1 and
                // Substring throw.
                for (int i = 0; i < oleRefs.Count; ++i)
                {
                    string oleNameFromApprentice = oleRefs[i + 1].LogicalName;
                    int redirIndex             = -1;
                    if (oleNameFromApprentice != null && oleNameFromApprentice != string.Empty)
                        redirIndex = Convert.ToInt32(oleNameFromApprentice.Substring(startIndex: 0, length: oleNameFromApprentice.IndexOf(':', 0)));
                    m_indices[paramRefsCount + i]      = redirIndex;
                    m_currentPaths[paramRefsCount + i] = oleRefs[i + 1].FullFileName;
                }
            }
            /// <summary>
            /// Returns the index at the first position whose path equals fullFileName ignoring
            /// case, or -1 when none does; -1 is the value the rest of the class treats as
            /// unindexed.
            /// </summary>
            public int RedirectionIndexFromFullFileName(string fullFileName)
            {
                for (int i = 0; i < m_indices.GetLength(0); ++i)
                {
                    if (String.Compare(fullFileName, m_currentPaths[i], true) == 0)
                        return m_indices[i];
                }
                return -1;
            }
        }
        /// <summary>
        /// Rebuilds the cache from scratch: one entry per referenced file descriptor, holding its
        /// path, kind, library and the index ReferenceInfo pairs with that path.
        /// </summary>
        void FillCachedRefFiles()
        {
            m_rfCache           = new List<ReferenceFileCacheEntry>();
            ReferenceInfo refInfo  = new ReferenceInfo(this.Server, this.Doc);
            foreach (object fileSelected in (this.InventorVersion <= 10 ? (System.Collections.IEnumerable)this.Doc.ReferencedFileDescriptors : this.Doc.File.ReferencedFileDescriptors))
            {
                bool isDatabaseRedirection = true;
                string fullFileName     = null;
                string libraryName      = null;
                string libraryPath      = null;
                if (this.InventorVersion <= 10)
                {
                    ReferencedFileDescriptor refFileDesc        = fileSelected as ReferencedFileDescriptor;
                    // Up to version 10, only foreign model documents count as document
                    // redirections; from 11 on, only OLE references do. Every other reference is a
                    // database redirection.
                    isDatabaseRedirection = refFileDesc.DocumentType != Inventor.DocumentTypeEnum.kForeignModelDocumentObject;
                    fullFileName        = refFileDesc.FullFileName;
                }
                else
                {
                    FileDescriptor refFileDesc  = fileSelected as FileDescriptor;
                    isDatabaseRedirection = refFileDesc.ReferencedFileType != FileReferenceTypeEnum.kOLEFileReference;
                    fullFileName        = refFileDesc.FullFileName;
                    // Library names are read only from major version 12; below that libraryName
                    // stays null and no library path is looked up.
                    if (this.InventorVersion >= 12)
                        libraryName = refFileDesc.LibraryName;

                    if (libraryName != null && libraryName != string.Empty)
                    {
                        int libCount = 0;
                        string[] libNames = new string[0];
                        string[] libPaths = new string[0];
                        Libraries(out libCount, ref libNames, ref libPaths);
                        // The library path is that of the library whose name matches ignoring
                        // case; if several match, the last one wins.
                        for (int index = 0; index < libCount; ++index)
                        {
                            string libName = libNames.GetValue(index).ToString();
                            string libPath = libPaths.GetValue(index).ToString();
                            if (string.Compare(libName, libraryName, true) == 0)
                                libraryPath = libPath;
                        }
                    }

                }
                // A path ReferenceInfo does not know gets index -1.
                int redirectionIndex = refInfo.RedirectionIndexFromFullFileName(fullFileName);
                m_rfCache.Add(new ReferenceFileCacheEntry(fullFileName, isDatabaseRedirection, redirectionIndex, libraryName, libraryPath));
            }
            // Sorting puts entries in ascending redirection index, so -1 entries come first.
            // GetCacheReferencedFileName and the index overload of SetCacheReferencedFileName rely
            // on positions in this sorted order.
            m_rfCache.Sort(CompareReferenceFileCacheEntry);
        }
        /// <summary>
        /// Orders null before non-null, then by redirection index, current full name, kind (false
        /// before true) and each remaining name and library field in turn. String.Compare here is
        /// culture-aware and case-sensitive, and a null string sorts before any other. Returns 0
        /// only when every field is equal.
        /// </summary>
        static private int CompareReferenceFileCacheEntry(ReferenceFileCacheEntry x, ReferenceFileCacheEntry y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (y == null)
                    return 1;
            }
            if (x.RedirectionIndex != y.RedirectionIndex)
                return x.RedirectionIndex.CompareTo(y.RedirectionIndex);
            int retval = String.Compare(x.FullFileName, y.FullFileName);
            if (retval != 0) return retval;
            if (x.IsDatabaseRedirection != y.IsDatabaseRedirection)
                return x.IsDatabaseRedirection.CompareTo(y.IsDatabaseRedirection);
            retval = String.Compare(x.OriginalFullFileName, y.OriginalFullFileName);
            if (retval != 0) return retval;
            retval = String.Compare(x.NewFullFileName, y.NewFullFileName);
            if (retval != 0) return retval;
            retval = String.Compare(x.OriginalLibraryPath, y.OriginalLibraryPath);
            if (retval != 0) return retval;
            retval = String.Compare(x.OriginalLibraryName, y.OriginalLibraryName);
            if (retval != 0) return retval;
            retval = String.Compare(x.NewLibraryPath, y.NewLibraryPath);
            if (retval != 0) return retval;
            retval = String.Compare(x.NewLibraryName, y.NewLibraryName);
            if (retval != 0) return retval;
            return 0;
        }
        /// <summary>
        /// Counts how many trailing path segments two names share, comparing ignoring case from the
        /// last segment back and stopping at the first difference. Example: "C:\Lib\Bolts\b.ipt"
        /// and "D:\Old\Bolts\b.ipt" match on "b.ipt" and "Bolts", then stop at "Lib" against "Old",
        /// giving 2.
        /// </summary>
        public int GetMatchingPathSegsCount(string newOriginalName, string oldOriginalName)
        {
            char[] tokens = { '\\' };
            // Trailing backslashes are trimmed so "C:\A\" and "C:\A" split into the same segments.
            string newNameTrimmed = newOriginalName.TrimEnd('\\');
            string oldNameTrimmed = oldOriginalName.TrimEnd('\\');
            List<string> newNameTokens = new List<string>(newNameTrimmed.Split(tokens));
            List<string> oldNameTokens = new List<string>(oldNameTrimmed.Split(tokens));
            int matchCount = 0;
            int iOld = oldNameTokens.Count - 1;
            for (int iNew = newNameTokens.Count - 1; iNew >= 0 && iOld >= 0; --iNew)
            {
                string newToken = newNameTokens[iNew];
                string oldToken = oldNameTokens[iOld];
                if (String.Compare(newToken, oldToken, true) != 0)
                {
                    break;
                }
                ++matchCount;
                --iOld;
            }
            return matchCount;
        } 
        /// <summary>
        /// Sets the new name on the first entry whose original name matches ignoring case. Nothing
        /// changes when either name is null or empty or no entry matches, and the entry's library
        /// fields are left as they are.
        /// </summary>
        public void SetCacheReferencedFileName(string oldRefFullFileName, string newRefFullFileName)
        {
            if (m_rfCache == null)
                FillCachedRefFiles();
            if (!string.IsNullOrEmpty(oldRefFullFileName) && !string.IsNullOrEmpty(newRefFullFileName))
            {
                foreach (ReferenceFileCacheEntry rfcEntry in m_rfCache)
                {
                    if (String.Compare(rfcEntry.OriginalFullFileName, oldRefFullFileName, true) == 0)
                    {
                        rfcEntry.NewFullFileName = newRefFullFileName;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Records a new name for one cached reference. Matching is tried in this order: the entry
        /// at the 1-based index whose original name equals the old entry's name, then any entry
        /// with that original name, then any entry whose original name already equals the new name.
        /// Last, for library references only, an entry with index -1 is taken when at least its
        /// last two path segments match. An old entry that matches none leaves the cache unchanged.
        /// </summary>
        public void SetCacheReferencedFileName(int index, ReferenceFileCacheEntry oldRefEntry, string newName)
        {
            if (m_rfCache == null)
            {
                FillCachedRefFiles();
            }
            ReferenceFileCacheEntry rfcEntry = null;
            // index is 1-based. An index at or past the end leaves rfcEntry null so the name
            // searches below decide; an index below 1 makes m_rfCache[index - 1] throw.
            if (index - 1 < m_rfCache.Count)
                rfcEntry = m_rfCache[index - 1];
            bool   entryFound      = false;
            //First compare with rfcEntry found by index
            if (rfcEntry != null && String.Compare(rfcEntry.OriginalFullFileName, oldRefEntry.FullFileName, true) == 0)
            {
                // The entry at the given position is used directly only when its original name is
                // the old entry's current name.
                rfcEntry.NewFullFileName = newName;
                entryFound      = true;
            }
            else
            {
                //Search for an entry with a matching name
                foreach (ReferenceFileCacheEntry entry in m_rfCache)
                {
                    if (String.Compare(entry.OriginalFullFileName, oldRefEntry.FullFileName, true) == 0)
                    {
                        rfcEntry = entry;
                        rfcEntry.NewFullFileName = newName;
                        entryFound = true;
                        break;
                    }
                }
            }
            //Third compare with new name
            if (!entryFound)
            {
                //Search for an rfcEntry with a matching name
                foreach (ReferenceFileCacheEntry entry in m_rfCache)
                {
                    // Covers an entry whose original name already equals the new name; setting
                    // NewFullFileName to that value leaves its FullFileName unchanged.
                    if (String.Compare(entry.OriginalFullFileName, newName, true) == 0)
                    {
                        rfcEntry = entry;
                        rfcEntry.NewFullFileName = newName;
                        entryFound = true;
                        break;
                    }
                }
                //Search for an unindexed rfcEntry whose path ends like the old name
                if (!entryFound && !string.IsNullOrEmpty(oldRefEntry.OriginalLibraryName))
                {
                    // Tried only when the old entry came from a library. The unindexed entry found
                    // here takes over the old entry's index, original name and library name, so
                    // SaveRedirectionInfo treats it as the old reference.
                    foreach (ReferenceFileCacheEntry entry in m_rfCache)
                    {
                        if (entry.RedirectionIndex == -1 && this.GetMatchingPathSegsCount(entry.OriginalFullFileName, oldRefEntry.FullFileName) >= 2)
                        {
                            rfcEntry = entry;
                            rfcEntry.RedirectionIndex = oldRefEntry.RedirectionIndex;
                            rfcEntry.OriginalFullFileName = oldRefEntry.FullFileName;
                            rfcEntry.OriginalLibraryName = oldRefEntry.OriginalLibraryName;
                            rfcEntry.NewFullFileName = newName;
                            entryFound = true;
                            break;
                        }
                    }
                }
            }
            // For library references, the new library is chosen by path prefix, ignoring case. If
            // several library paths prefix newName, the last one listed wins; if none does, the
            // new library fields stay as they were.
            if (entryFound && !string.IsNullOrEmpty(rfcEntry.OriginalLibraryName))
            {
                int libCount       = 0;
                string[] libNames  = new string[0];
                string[] libPaths  = new string[0];
                Libraries(out libCount, ref libNames, ref libPaths);
                for (int libIndex = 0; libIndex < libCount; ++libIndex)
                {
                    string libName = libNames.GetValue(libIndex).ToString();
                    string libPath = libPaths.GetValue(libIndex).ToString();
                    if (newName.StartsWith(libPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        rfcEntry.NewLibraryName = libName;
                        rfcEntry.NewLibraryPath = libPath;
                    }
                }
            }
        }

        /// <summary>
        /// Null from the document is read as an empty string, which SaveRedirectionInfo takes to
        /// mean no existing XML. Without an open document the getter returns empty and the setter
        /// does nothing.
        /// </summary>
        public string RedirectionInfo
        {
            get
            {
                if (m_openDoc == null)
                    return string.Empty;
                string redirectionString = m_openDoc.RedirectionInfo;
                if (redirectionString == null)
                    redirectionString = string.Empty;
                return redirectionString;
            }
            set
            {
                if (m_openDoc == null)
                    return;
                string redirectionString = value;
                if (redirectionString == null)
                    redirectionString = string.Empty;
                m_openDoc.RedirectionInfo = redirectionString;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Major version of the running server; reading it creates the server if needed. Checks
        /// across this class split on it: up to 10, above 10 and from 12.
        /// </summary>
        public long InventorVersion
        {
            get
            {
                SoftwareVersion version = this.Server.SoftwareVersion;
                return version.Major;
            }
        }
        #endregion
        #region IDisposable implementation
        /// <summary>
        /// Closes any open document and restores the recorded project file through ReleaseServer.
        /// </summary>
        public void Dispose()
        {
            this.ReleaseServer();
        }
        #endregion
    }
    /// <summary>
    /// One referenced file of the open document, with its original and new names, kind, redirection
    /// index and libraries. FillCachedRefFiles sets only the original values; the new fields stay
    /// null until SetCacheReferencedFileName fills them, and SaveRedirectionInfo writes only
    /// entries whose new name is non-null.
    /// </summary>
    public class ReferenceFileCacheEntry
    {
        string m_origFullFileName;
        string m_newFullFileName;
        bool m_isDatabaseRedirection;
        int  m_redirectionIndex;
        string m_origLibraryName;
        string m_newLibraryName;
        string m_origLibraryPath;
        string m_newLibraryPath;

        public ReferenceFileCacheEntry(string origFullFileName, bool isDatabaseRedirection, int redirectionIndex, string origLibraryName, string origLibraryPath)
        {
            m_origFullFileName = origFullFileName;
            m_isDatabaseRedirection = isDatabaseRedirection;
            m_redirectionIndex = redirectionIndex;
            m_origLibraryName = origLibraryName;
            m_origLibraryPath = origLibraryPath;
        }

        /// <summary>
        /// Current name: the new name once one is set, else the original; sorting and cache lookups
        /// use it.
        /// </summary>
        public string FullFileName
        {
            get {
                    if (m_newFullFileName != null)
                        return m_newFullFileName;
                    else
                        return this.OriginalFullFileName;
                }
        }

        public string OriginalFullFileName
        {
            get { return m_origFullFileName; }
            set { m_origFullFileName = value; }
        }

        public string NewFullFileName
        {
            get { return m_newFullFileName; }
            set { m_newFullFileName = value; }
        }
        /// <summary>
        /// Fixed at construction: false only for foreign model references (up to version 10) or OLE
        /// references (later versions).
        /// </summary>
        public bool IsDatabaseRedirection
        {
            get { return m_isDatabaseRedirection; }
        }

        /// <summary>
        /// -1 marks a reference ReferenceInfo could not pair with an index;
        /// SetCacheReferencedFileName may assign one later.
        /// </summary>
        public int RedirectionIndex
        {
            get { return m_redirectionIndex; }
            set { m_redirectionIndex = value; }
        }

        public string OriginalLibraryName
        {
            get { return m_origLibraryName; }
            set { m_origLibraryName = value; }
        }
        public string OriginalLibraryPath
        {
            get { return m_origLibraryPath; }
            set { m_origLibraryPath = value; }
        }
        public string NewLibraryName
        {
            get { return m_newLibraryName; }
            set { m_newLibraryName = value; }
        }
        public string NewLibraryPath
        {
            get { return m_newLibraryPath; }
            set { m_newLibraryPath = value; }
        }
    }

}
