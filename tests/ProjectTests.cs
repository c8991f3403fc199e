/*
 * Tests how Apprentice loads a project file, reads and changes its workspace, vault folder and
 * libraries, and brings back the previously active project on Dispose. Changes are checked through
 * a second Apprentice that reads the project file again.
 */
using Xunit;

namespace InventorUtils.Tests
{
    public class ProjectTests
    {
        private const string Project =
            @"<Project Workspace='C:\Work2' VaultServer='srv' VaultFolder='$/Work'>
                <Library Name='Content Center' Path='C:\CC' Vault='$/CC' />
                <Library Name='Std' Path='C:\Lib\Std' Vault='$/Std' />
                <Library Name='Parts' Path='C:\Lib\Parts' Vault='$/Parts' />
              </Project>";

        [Fact]
        public void LoadsAndChangesAProjectThenDisposePutsBackThePreviousOne()
        {
            // The path of the project that was active before is kept so the second block can
            // expect it back once the first Apprentice is disposed.
            string previous = Files.UseProject(Files.Project);
            string projectFile = Files.Write("Other.ipj", Project);
            using (Apprentice apprentice = new Apprentice())
            {
                apprentice.ProjectFile = projectFile;
                Assert.Equal(@"C:\Work2", apprentice.WorkSpace);
                Assert.Equal("$/Work", apprentice.GetProjectVaultFolder());
                // The new vault folder has to reach the file, since the second block loads the
                // project again and expects "$/New".
                apprentice.SetProjectVaultFolder("$/New");
            }

            using (Apprentice apprentice = new Apprentice())
            {
                Assert.Equal(previous, apprentice.ProjectFile);
                apprentice.ProjectFile = projectFile;
                Assert.Equal("$/New", apprentice.GetProjectVaultFolder());
                // The source used single quotes, so finding the attribute in double quotes shows
                // the file was rewritten and still kept VaultServer.
                Assert.Contains("VaultServer=\"srv\"", System.IO.File.ReadAllText(projectFile));
            }
        }

        [Fact]
        public void SetLibraryChangesTheContentCenterPathOrReplacesAnotherLibrary()
        {
            Files.UseProject(Project);
            Apprentice apprentice = new Apprentice();

            // The lowercase name must still find the "Content Center" library, whose listed name
            // stays as it was.
            apprentice.SetLibrary("content center", @"C:\CC2", "$/CC2");
            apprentice.SetLibrary("Std", @"C:\Lib\Std2", "$/Std2");

            // The checks below go through a fresh instance rather than the one that made the
            // changes.
            apprentice = new Apprentice();
            int count;
            string[] names = new string[0];
            string[] paths = new string[0];
            apprentice.Libraries(out count, ref names, ref paths);
            // Std was listed between Content Center and Parts in the file, and after the change it
            // comes after Parts.
            Assert.Equal(new string[] { "Content Center", "Parts", "Std" }, names);
            Assert.Equal(new string[] { @"C:\CC2", @"C:\Lib\Parts", @"C:\Lib\Std2" }, paths);
            Assert.Equal("$/CC2", apprentice.GetLibraryVault("Content Center"));
            Assert.Equal("$/Std2", apprentice.GetLibraryVault("Std"));
        }
    }
}
