/*
 * Redirects the file references of a parent Inventor document using a map of old to new paths.
 * RedirectReferences resolves its argument and the parent file name through Substitute, reads the
 * map's keys and values as two quoted CSV strings, and pairs them by position into a dictionary
 * keyed by upper-cased old path. UpdateReferences then opens the parent through Apprentice and
 * walks its cached reference entries. It matches each entry by full path or else by file name
 * alone, sets the new name, and saves the redirection info before closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CMPNetModule;
using Inventor;
using InventorUtils.XmlHelpers;

namespace InventorUtils
{
    /// <summary>
    /// Exposed PSP class
    /// </summary>
    [PSPClass("Exposed PSP class")]
    public class FixReferenceUtils : CCustomerNetModuleBase
    {
        #region PSP Exposed methods

        [PSPMethod("PSP Method")]
        public int RedirectReferences(string arg)
        {
            // Returns 0 only when at least one usable pair exists and UpdateReferences reports
            // success; every other outcome returns -1.
            int success = -1;
            string resolvedArg = Substitute(arg);
            string parentFileName = Substitute(@"#(DTY:CONTAINER0)");
            string oldRefsCsv = Substitute("#(Map KeysAsCsv " + resolvedArg + ")");
            string newRefsCsv = Substitute("#(Map ValuesAsCsv " + resolvedArg + ")");

            // Input like "C:\a.ipt", "C:\b.ipt" splits into C:\a.ipt and C:\b.ipt; the surrounding
            // quotes leave empty pieces, which RemoveEmptyEntries drops.
            string[] split = new string[3];
            split[0] = "\", \"";
            split[1] = "\"";
            split[2] = ", ";

            string[] oldRefs = oldRefsCsv.Split(split, StringSplitOptions.RemoveEmptyEntries);
            string[] newRefs = newRefsCsv.Split(split, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> refMap = new Dictionary<string, string>();

            // Keys and values are paired by position, so a count mismatch returns -1 before any
            // document is opened.
            if (oldRefs.Length == newRefs.Length)
            {
                for (int i = 0; i < oldRefs.Length; i++)
                {
                    string oldRef = oldRefs[i];
                    string newRef = newRefs[i];

                    if (!string.IsNullOrEmpty(oldRef) && !string.IsNullOrEmpty(newRef))
                    {
                        // Upper-casing makes the later lookups case-insensitive; a repeated old
                        // path keeps the last new path given.
                        refMap[oldRef.ToUpper()] = newRef;
                    }
                }

                if (refMap.Count > 0 && this.UpdateReferences(parentFileName, refMap))
                {
                    success = 0;
                }
            }

            return success;
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Returns false when the file is missing or any Apprentice call throws; the exception is
        /// swallowed, so the caller sees only -1, and a document left open is closed.
        /// </summary>
        private bool UpdateReferences(string strParentFullFileName, Dictionary<string, string> refMap)
        {
            bool success = false;

            if (File.Exists(strParentFullFileName))
            {
                Apprentice appr = new Apprentice();
                try
                {
                    appr.OpenDoc(strParentFullFileName);

                    // The 1-based position of the entry in the cache list; it advances for every
                    // entry, matched or not.
                    int refIndex = 1;
                    // Stops the walk once as many entries have been redirected as the map holds
                    // pairs.
                    int refCount = refMap.Count;
                    List<ReferenceFileCacheEntry> cache = appr.GetCacheReferencedEntries();

                    foreach (ReferenceFileCacheEntry entry in cache)
                    {
                        if (refCount <= 0)
                        {
                            break;
                        }

                        string newRef = string.Empty;
                        string curRefUpr = entry.OriginalFullFileName.ToUpper();

                        if (refMap.ContainsKey(curRefUpr))
                        {
                            newRef = refMap[curRefUpr];
                        }
                        else
                        {
                            //Inventor often chooses to use relative paths for library files
                            //Do a higher level look (filename only compare)
                            string filename = curRefUpr.Substring(curRefUpr.LastIndexOf("\\") + 1);
                            string filenameTest = string.Empty;

                            // Both sides are upper-cased, so this compare ignores case:
                            // "..\LIB\BOLT.IPT" and key "C:\PARTS\BOLT.IPT" both reduce to
                            // "BOLT.IPT". The first such key in dictionary order wins, and a path
                            // with no backslash is compared whole, because LastIndexOf returns -1.
                            foreach (string key in refMap.Keys)
                            {
                                filenameTest = key.Substring(key.LastIndexOf("\\") + 1);
                                if (string.Equals(filename, filenameTest))
                                {
                                    newRef = refMap[key];
                                    break;
                                }
                            }

                        }

                        if (!string.IsNullOrEmpty(newRef))
                        {
                            appr.SetCacheReferencedFileName(refIndex, entry, newRef);
                            refCount--;
                        }

                        refIndex++;
                    }

                    // Redirections are saved before the close; an exception in either leaves
                    // success false.
                    appr.SaveRedirectionInfo();
                    appr.CloseDoc();
                    
                    success = true;
                }
                catch (Exception)
                {
                    if (appr.Doc != null)
                        appr.CloseDoc();
                }
            }

            return success;
        }

        #endregion
    }
}
