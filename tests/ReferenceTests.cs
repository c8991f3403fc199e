using System.Collections.Generic;
using Xunit;

namespace InventorUtils.Tests
{
    public class ReferenceTests
    {
        [Fact]
        public void ListsReferencesByRedirectionIndexWithOleAndLibraryReferences()
        {
            Files.UseProject(Files.Project);
            Apprentice apprentice = new Apprentice();
            apprentice.OpenDoc(Files.Write("Asm.iam", Files.Assembly));

            Assert.Equal(new string[] { @"C:\Lib\Std\Screw.ipt", @"C:\Work\Plate.ipt", @"C:\Work\Sheet.xls" }, apprentice.GetCacheReferencedFiles());
            List<ReferenceFileCacheEntry> entries = apprentice.GetCacheReferencedEntries();
            Assert.Equal(new int[] { 1, 2, 3 }, entries.ConvertAll(e => e.RedirectionIndex));
            Assert.Equal(new bool[] { true, true, false }, entries.ConvertAll(e => e.IsDatabaseRedirection));
            Assert.Equal("Std", entries[0].OriginalLibraryName);
            Assert.Equal(@"C:\Lib\Std", entries[0].OriginalLibraryPath);
            Assert.True(string.IsNullOrEmpty(entries[1].OriginalLibraryName));
        }
    }
}
