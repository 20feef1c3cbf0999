/*
 * Checks the Mivavia.Archive and Mivavia.Workspace behavior that jalvabex packaging relies on:
 * archive round trips, failure on bad input, and which folders Cleanup removes. xUnit creates a
 * new instance for each test, so each test gets a fresh temp folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivavia.Archive;
using Mivavia.Workspace;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The rules of Mivavia.Workspace and Mivavia.Archive that the packaging jobs rest on.
    /// </summary>
    public class WorkspaceTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("jalvabex-workspace-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void AnArchiveUnpacksWithTheSameNamesAndBytes()
        {
            string a = Path.Combine(folder, "a.yaml");
            File.WriteAllText(a, "name: a\n");
            // 0 and 255 make sure binary bytes survive unchanged, not only text.
            byte[] bytes = { 0, 1, 2, 255 };
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), bytes);
            string archive = Path.Combine(folder, "package.jalvabex");
            // Keys are entry names in the archive and values are source files; "sub/b.bin" must
            // come back as a subfolder.
            Tgz.Compress(archive, new Dictionary<string, string> { { "a.yaml", a }, { "sub/b.bin", Path.Combine(folder, "b.bin") } });

            Info unpacked = new Manager(Path.Combine(folder, "root"), true).CreateAndExtractTgz("package", File.OpenRead(archive));
            Assert.Equal(Path.Combine(folder, "root"), Path.GetDirectoryName(unpacked.Path));
            Assert.Equal("name: a\n", File.ReadAllText(Path.Combine(unpacked.Path, "a.yaml")));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(unpacked.Path, "sub", "b.bin")));
            File.Delete(archive);
        }

        [Fact]
        public void AStreamThatIsNoArchiveThrows()
        {
            Manager manager = new Manager(folder, true);
            Assert.ThrowsAny<Exception>(() => manager.CreateAndExtractTgz("package", new MemoryStream(new byte[] { 1, 2, 3, 4 })));
        }

        [Fact]
        public void CleanupRemovesTheFoldersOnlyWithHousekeeping()
        {
            Manager manager = new Manager(folder, false);
            Info first = manager.Create("build");
            // Two Create calls with the same name still give two distinct folders.
            Assert.NotEqual(first.Path, manager.Create("build").Path);
            manager.Cleanup();
            Assert.True(Directory.Exists(first.Path));

            Manager housekeeping = new Manager(folder, true);
            Info removed = housekeeping.Create("build");
            housekeeping.Cleanup();
            Assert.False(Directory.Exists(removed.Path));
            // Both managers share the folder, yet Cleanup removes only the folder its own manager
            // created.
            Assert.True(Directory.Exists(first.Path));
        }
    }
}
