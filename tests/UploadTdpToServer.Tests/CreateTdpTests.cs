/*
 * Runs the tool's createtdp command on a small tree built in the constructor and opens the
 * resulting zip to check four things: the order and names of its entries, the FileEntry elements
 * and RootFlag values in its manifest.xml, and which sources the delete options remove. Failing
 * argument sets are also checked for exit code 1, the printed message and the absence of an
 * archive. Relative paths such as "out.tdp" and "root" resolve against Dir, because ToolTest makes
 * Dir the working folder.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace UploadTdpToServer.Tests
{
    public class CreateTdpTests : ToolTest
    {
        /// <summary>
        /// The tree holds a top-level file, a file in a subfolder, model.exp (so a root file from
        /// elsewhere can clash with it) and an empty folder, which should still appear as an
        /// "empty/" directory entry.
        /// </summary>
        public CreateTdpTests()
        {
            Write("root/a.txt", "a");
            Write("root/sub/b.txt", "b");
            Write("root/model.exp", "inner");
            Directory.CreateDirectory(Path.Combine(Dir, "root/empty"));
        }

        /// <summary>
        /// Names come back in archive order, so index 0 is the first entry packed.
        /// </summary>
        private static string[] Entries(string tdp)
        {
            using (var zip = ZipFile.OpenRead(tdp))
                return zip.Entries.Select(e => e.FullName).ToArray();
        }

        /// <summary>
        /// GetEntry gives null when the archive has no manifest.xml, so the test then fails with an
        /// exception instead of an assertion.
        /// </summary>
        private static XElement[] ManifestEntries(string tdp)
        {
            using (var zip = ZipFile.OpenRead(tdp))
            using (var stream = zip.GetEntry("manifest.xml").Open())
                return XDocument.Load(stream).Root.Elements("FileEntry").ToArray();
        }

        [Fact]
        public void ManifestModePacksTheManifestFirstAndNamesEntriesRelativeToRoot()
        {
            var manifest = Write("my.xml", "<TDP_Contents><FileEntry Name=\"a.txt\" RootFlag=\"true\" /></TDP_Contents>");

            // The root is given as an absolute path with a trailing slash; entry names must still
            // come out relative to it, with no leading folder.
            var (code, _) = Run("createtdp", Path.Combine(Dir, "out.tdp"), Path.Combine(Dir, "root") + "/", "manifest", manifest, "deletemanifest");

            Assert.Equal(0, code);
            var entries = Entries(Path.Combine(Dir, "out.tdp"));
            Assert.Equal("manifest.xml", entries[0]);
            // Only the first entry's position matters, so the rest are sorted ordinally; folders
            // appear as their own entries ending in "/", and the user's my.xml is packed under the
            // name manifest.xml.
            Assert.Equal(new[] { "a.txt", "empty/", "manifest.xml", "model.exp", "sub/", "sub/b.txt" }, entries.OrderBy(e => e, StringComparer.Ordinal));
            // The manifest is packed as written, with its single FileEntry, not regenerated from
            // the folder's files.
            Assert.Equal("a.txt", ManifestEntries(Path.Combine(Dir, "out.tdp")).Single().Attribute("Name").Value);
            Assert.False(File.Exists(manifest));
            // Only the manifest is deleted, because deleterootfolder was not passed.
            Assert.True(Directory.Exists(Path.Combine(Dir, "root")));
        }

        [Fact]
        public void RootFileModeWritesAManifestFlaggingTheRootFileFoundByItsBareName()
        {
            // The root file is named bare, so the tool must look for it inside the root folder.
            var (code, _) = Run("createtdp", "out.tdp", "root", "rootfile", "model.exp");

            Assert.Equal(0, code);
            var manifest = ManifestEntries("out.tdp").ToDictionary(e => e.Attribute("Name").Value, e => e.Attribute("RootFlag").Value);
            // The generated manifest lists every file under the root but no folder entries, and
            // only the named root file is flagged true.
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "false", ["sub/b.txt"] = "false", ["model.exp"] = "true" }, manifest);
            Assert.Contains("empty/", Entries("out.tdp"));
            // Whatever manifest the tool writes must not be left behind in the root folder.
            Assert.False(File.Exists("root/Manifest.xml"));
        }

        [Fact]
        public void RootFileOutsideRootIsRenamedOnAClashAndTheDeleteFlagsRemoveTheSources()
        {
            var outside = Write("elsewhere/model.exp", "outer");

            // root/model.exp already exists, so the outside file cannot be packed under the same
            // name.
            var (code, _) = Run("createtdp", "out.tdp", "root", "rootfile", outside, "deleterootfolder", "deleterootfile");

            Assert.Equal(0, code);
            var rootEntry = ManifestEntries("out.tdp").Single(e => e.Attribute("RootFlag").Value == "true");
            Assert.Equal("model_1.exp", rootEntry.Attribute("Name").Value);
            using (var zip = ZipFile.OpenRead("out.tdp"))
            using (var reader = new StreamReader(zip.GetEntry("model_1.exp").Open()))
                Assert.Equal("outer", reader.ReadToEnd());
            Assert.False(Directory.Exists("root"));
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public void MissingRootFileFailsAndLeavesNoArchive()
        {
            var (code, output) = Run("createtdp", "out.tdp", "root", "rootfile", "absent.exp");

            Assert.Equal(1, code);
            Assert.Contains("Root file 'absent.exp' not found in root folder 'root'", output);
            // The check fails before anything is written, so no partial archive is left.
            Assert.False(File.Exists("out.tdp"));
        }

        /// <summary>
        /// The first case uses an unknown mode word and the second an unknown command; both end in
        /// the usage text.
        /// </summary>
        [Theory]
        [InlineData("createtdp", "out.tdp", "root", "zipfile", "x")]
        [InlineData("unknown")]
        public void WrongArgumentsPrintTheUsageAndExitWithOne(params string[] args)
        {
            var (code, output) = Run(args);

            Assert.Equal(1, code);
            Assert.Contains("This application expects one of the following sets of input arguments", output);
        }
    }
}
