/*
 * Tests that FixReferenceUtils.RedirectReferences, given a document path and a named map of old to
 * new paths, writes redirections into the document's file and returns 0, or returns -1 and leaves
 * the file as it was. Each test first makes Files.Project active, so C:\Work is the workspace and
 * Std points at C:\Lib\Std, then writes a fresh assembly with three references. The result is read
 * back through a new Apprentice.
 */
using System.Collections.Generic;
using InventorUtils.XmlHelpers;
using Xunit;

namespace InventorUtils.Tests
{
    public class FixReferenceUtilsTests
    {
        /// <summary>Does the host's part: the current document and one map of old to new paths.</summary>
        private static int Redirect(string documentFile, Dictionary<string, string> references)
        {
            FixReferenceUtils module = new FixReferenceUtils();
            // RedirectReferences gets only the map's name, so the key "Refs" here must match the
            // one passed on the last line, and the document path must sit under "DTY:CONTAINER0".
            module.Values["DTY:CONTAINER0"] = documentFile;
            module.Maps["Refs"] = references;
            return module.RedirectReferences("Refs");
        }

        [Fact]
        public void RecordsNewPathsMatchedByFullPathAndByFileName()
        {
            Files.UseProject(Files.Project);
            string document = Files.Write("Asm.iam", Files.Assembly);
            Dictionary<string, string> references = new Dictionary<string, string>();
            // The lowercase key still has to hit C:\Work\Plate.ipt, so the test expects paths to
            // match without regard to case.
            references[@"c:\work\plate.ipt"] = @"C:\Work\New\Plate.ipt";
            // No reference lies under D:\Elsewhere, so the test expects Screw.ipt to be matched by
            // its file name alone.
            references[@"D:\Elsewhere\Screw.ipt"] = @"C:\Lib\Std\M8\Screw.ipt";

            Assert.Equal(0, Redirect(document, references));

            RedirectionsOuterTag redirections = Files.ReadRedirections(document);
            Redirection plate = redirections.FindRedirectionByIndex(2, true);
            Assert.Equal(@"C:\Work\New\Plate.ipt", plate.NewLoc.FullPath);
            // "New" is the new folder taken relative to the workspace C:\Work.
            Assert.Equal("New", plate.NewLoc.RelativePath);
            Redirection screw = redirections.FindRedirectionByIndex(1, true);
            Assert.Equal(@"C:\Lib\Std\Screw.ipt", screw.OldLoc.FullPath);
            Assert.Equal(@"C:\Lib\Std\M8\Screw.ipt", screw.NewLoc.FullPath);
            Assert.Equal("Std", screw.NewLoc.LibraryName);
            // C:\Lib\Std\M8\Screw.ipt lies under library Std's path C:\Lib\Std, giving library
            // name Std and relative path M8.
            Assert.Equal("M8", screw.NewLoc.RelativePath);
            // Sheet.xls had no entry in the map, so only the plate and the screw are recorded.
            Assert.Equal(2, redirections.DatabaseRedirections.Count);
        }

        [Fact]
        public void ReturnsMinusOneForAnEmptyOrMismatchedMapOrAMissingDocument()
        {
            Files.UseProject(Files.Project);
            string document = Files.Write("Asm.iam", Files.Assembly);
            Dictionary<string, string> split = new Dictionary<string, string>();
            split[@"C:\Work\Plate, Copy.ipt"] = @"C:\Work\Plate.ipt";
            Dictionary<string, string> good = new Dictionary<string, string>();
            good[@"C:\Work\Plate.ipt"] = @"C:\Work\New\Plate.ipt";

            Assert.Equal(-1, Redirect(document, new Dictionary<string, string>()));
            // The map's only key holds a comma, and the test expects -1 for it.
            Assert.Equal(-1, Redirect(document, split));
            Assert.Equal(-1, Redirect(document + ".missing", good));
            // None of the three failing calls may change the document's file.
            Assert.Equal(Files.Assembly, System.IO.File.ReadAllText(document));
        }
    }
}
