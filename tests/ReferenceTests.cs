/*
 * Tests how Apprentice lists an opened document's references and records renamed ones as
 * redirection XML in the document's file. Each test makes a project active, then writes and opens
 * a document. It renames references by path or by index and cache entry, calls
 * SaveRedirectionInfo, and reads the stored XML back through Files.ReadRedirections. The cases
 * cover merging into an existing RedirectionInfo, the fallbacks for entries that match no
 * reference, and a save with nothing renamed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InventorUtils.XmlHelpers;
using Xunit;

namespace InventorUtils.Tests
{
    public class ReferenceTests
    {
        [Fact]
        public void ListsReferencesByRedirectionIndexWithOleAndLibraryReferences()
        {
            Files.UseProject(Files.Project);
            string document = Files.Write("Asm.iam", Files.Assembly);
            Apprentice apprentice = new Apprentice();
            apprentice.OpenDoc(document);
            // The order follows the Index attributes, 1 Screw, 2 Plate, 3 Sheet, and not the order
            // of the Reference elements.
            string[] files = { @"C:\Lib\Std\Screw.ipt", @"C:\Work\Plate.ipt", @"C:\Work\Sheet.xls" };

            Assert.Equal(files, apprentice.GetCacheReferencedFiles());
            List<ReferenceFileCacheEntry> entries = apprentice.GetCacheReferencedEntries();
            Assert.Equal(new int[] { 1, 2, 3 }, entries.ConvertAll(e => e.RedirectionIndex));
            // The Ole reference is not a database redirection, and a rename of it is later
            // expected under DocumentRedirections.
            Assert.Equal(new bool[] { true, true, false }, entries.ConvertAll(e => e.IsDatabaseRedirection));
            Assert.Equal("Std", entries[0].OriginalLibraryName);
            // The library path comes from the active project's Std entry, not from the document.
            Assert.Equal(@"C:\Lib\Std", entries[0].OriginalLibraryPath);
            Assert.True(string.IsNullOrEmpty(entries[1].OriginalLibraryName));

            // Version 10 and earlier read the document's own descriptors, which carry no library names.
            Environment.SetEnvironmentVariable("APPRENTICE_VERSION", "10");
            try
            {
                Apprentice older = new Apprentice();
                older.OpenDoc(document);
                Assert.Equal(files, older.GetCacheReferencedFiles());
                entries = older.GetCacheReferencedEntries();
                Assert.Equal(new bool[] { true, true, false }, entries.ConvertAll(e => e.IsDatabaseRedirection));
                // Here the name must be null, whereas the current version may leave a plain
                // reference's name null or empty.
                Assert.Null(entries[0].OriginalLibraryName);
            }
            finally
            {
                // The variable is cleared in finally so that a failed assertion does not leave
                // version 10 set for the tests that run after this one in the same process.
                Environment.SetEnvironmentVariable("APPRENTICE_VERSION", null);
            }
        }

        [Fact]
        public void MergesRenamesIntoTheExistingRedirectionXml()
        {
            Files.UseProject(Files.Project);
            string document;
            // The document already holds a redirection of index 2 from C:\Old\Plate.ipt, which the
            // renames below must merge with.
            Apprentice apprentice = Files.Open("Asm.iam", Files.Assembly.Replace("</Document>",
                @"<RedirectionInfo><![CDATA[<Redirections><DatabaseRedirections><Redirection Index='2'>
                    <OldLoc FullPath='C:\Old\Plate.ipt' /><NewLoc FullPath='C:\Work\A\Plate.ipt' />
                  </Redirection></DatabaseRedirections></Redirections>]]></RedirectionInfo></Document>"), out document);

            apprentice.SetCacheReferencedFileName(@"c:\work\sheet.xls", @"C:\Work\Docs\Sheet.xls");
            List<ReferenceFileCacheEntry> entries = apprentice.GetCacheReferencedEntries();
            // Entries are in index order, so entries[1] is the plate with index 2 and entries[0]
            // is the screw with index 1.
            apprentice.SetCacheReferencedFileName(2, entries[1], @"C:\Work\B\Plate.ipt");
            apprentice.SetCacheReferencedFileName(1, entries[0], @"C:\Lib\Std\M8\Screw.ipt");
            apprentice.SaveRedirectionInfo();
            string xml = apprentice.RedirectionInfo;

            // The stored XML carries no declaration and no namespace attributes.
            Assert.DoesNotContain("<?xml", xml);
            Assert.DoesNotContain("xmlns", xml);
            RedirectionsOuterTag redirections = Files.ReadRedirections(document);
            Assert.Equal("{R1}", redirections.LastSave.RevisionID);
            Assert.Equal(document, redirections.OldLoc.FullPath);
            // The existing index 2 keeps its first place and its original OldLoc, and only its
            // NewLoc changes; the screw, which was new, follows it.
            Redirection plate = redirections.DatabaseRedirections.RedirectionArray[0];
            Assert.Equal(2, plate.Index);
            Assert.Equal(@"C:\Old\Plate.ipt", plate.OldLoc.FullPath);
            Assert.Equal(@"C:\Work\B\Plate.ipt", plate.NewLoc.FullPath);
            Assert.Equal("B", plate.NewLoc.RelativePath);
            Redirection screw = redirections.DatabaseRedirections.RedirectionArray[1];
            Assert.Equal(1, screw.Index);
            Assert.Equal("M8", screw.NewLoc.RelativePath);
            Assert.Equal("Std", screw.NewLoc.LibraryName);
            Redirection sheet = redirections.DocumentRedirections.RedirectionArray[0];
            Assert.Equal(3, sheet.Index);
            Assert.Equal("Docs", sheet.NewLoc.RelativePath);
            Assert.Equal(2, redirections.DatabaseRedirections.Count);
            Assert.Equal(1, redirections.DocumentRedirections.Count);
        }

        [Fact]
        public void FallsBackToAnUnindexedLibraryReferenceAndToTheProjectFolder()
        {
            // This project has no Workspace, so the plate's relative path is expected to be taken
            // from the project file's folder ("Sub").
            string projectFile = Files.UseProject("<Project><Library Name='Std' Path='C:\\Lib\\Std' /></Project>");
            string newPlate = Path.Combine(Path.GetDirectoryName(projectFile), "Sub", "Plate.ipt");
            string document;
            Apprentice apprentice = Files.Open("Asm.iam",
                @"<Document RevisionId='{R2}'>
                    <Reference FullFileName='C:\Work\Plate.ipt' Index='1' />
                    <Reference FullFileName='C:\Lib\Std\Screw.ipt' Index='-1' LibraryName='Std' />
                  </Document>", out document);
            // Index 5 and the old path D:\Old\Std belong to this entry alone, and neither matches
            // the document.
            ReferenceFileCacheEntry oldScrew = new ReferenceFileCacheEntry(@"D:\Old\Std\Screw.ipt", true, 5, "Std", @"D:\Old\Std");

            // Index 9 is past both references, so the test expects the rename to fall back to the
            // Std reference whose Index is -1, and to be recorded under the entry's index 5 with
            // the entry's old path.
            apprentice.SetCacheReferencedFileName(9, oldScrew, @"C:\Lib\Std\M8\Screw.ipt");
            apprentice.SetCacheReferencedFileName(@"C:\Work\Plate.ipt", newPlate);
            apprentice.SaveRedirectionInfo();

            RedirectionsOuterTag redirections = Files.ReadRedirections(document);
            Assert.Equal("Sub", redirections.FindRedirectionByIndex(1, true).NewLoc.RelativePath);
            Redirection screw = redirections.FindRedirectionByIndex(5, true);
            Assert.Equal(@"D:\Old\Std\Screw.ipt", screw.OldLoc.FullPath);
            Assert.Equal("Std", screw.OldLoc.LibraryName);
            Assert.Equal("M8", screw.NewLoc.RelativePath);
            // The last two segments, Std and Screw.ipt, are the same in both paths, which gives 2.
            Assert.Equal(2, apprentice.GetMatchingPathSegsCount(@"C:\Lib\Std\Screw.ipt", @"Std\Screw.ipt"));
        }

        [Fact]
        public void WritesNothingWhenNoReferenceWasRenamed()
        {
            Files.UseProject(Files.Project);
            string document;
            Apprentice apprentice = Files.Open("Asm.iam", Files.Assembly, out document);
            List<ReferenceFileCacheEntry> entries = apprentice.GetCacheReferencedEntries();
            // An old entry that matches no reference, addressed by an index in the cache and past its end.
            ReferenceFileCacheEntry nut = new ReferenceFileCacheEntry(@"D:\Old\Nut.ipt", true, 6, "Std", @"D:\Old");
            apprentice.SetCacheReferencedFileName(1, nut, @"C:\Lib\Std\M8\Nut.ipt");
            apprentice.SetCacheReferencedFileName(9, nut, @"C:\Lib\Std\M8\Nut.ipt");

            apprentice.SaveRedirectionInfo();

            // The screw's cached entry is left untouched by renames aimed at another file.
            Assert.Null(entries[0].NewLibraryName);
            // The file must be byte for byte the same, so a save with no matched rename writes
            // nothing.
            Assert.Equal(Files.Assembly, File.ReadAllText(document));
        }
    }
}
