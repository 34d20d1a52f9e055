/*
 * Runs getconfigs, getprojects and getformats against the local server in stubs/Server and
 * compares what is printed with the data that server serves, and also with the XML saved through
 * /SaveAsFile. The three tests take credentials in three ways: from environment variables, from
 * arguments, and from the saved credential store. Model counts are compared before and after
 * uploads, because every test shares the server's store.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UploadTdpToServer.Tests
{
    public class ListingTests : ServerTest
    {
        public ListingTests(StandInServer server) : base(server) { }

        /// <summary>
        /// Finds the printed block whose Name line is projectName and reads the ModelCount two
        /// lines below it. projectName is used as a regex as it stands. If there is no match, the
        /// group's value is "" and long.Parse throws.
        /// </summary>
        private static long ModelCount(string output, string projectName) =>
            long.Parse(Regex.Match(output, @" Name: " + projectName + @"\r?\n Desc: .*\r?\n ModelCount: (\d+)").Groups[1].Value);

        [Fact]
        public void GetConfigsListsEachConfigurationAndSavesTheServersXml()
        {
            Environment.SetEnvironmentVariable("TS_TDP_UserEmail", Alice);
            Environment.SetEnvironmentVariable("TS_TDP_UserPassword", AlicePassword);

            // No email or password is given on the command line, so the tool must read them from
            // the variables that ServerTest cleared and this test set.
            var (code, output) = Run("getconfigs", Server.Url, "/SaveAsFile", "configs.xml");

            Assert.Equal(0, code);
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.Contains(" 2\n Name: Preview\n Desc: Fast low-detail conversion\n Options: -quality low -fast", output.Replace("\r", ""));
            Assert.Equal(2, XDocument.Load("configs.xml").Root.Elements("TpmProcessConfiguration").Count());
        }

        [Fact]
        public void GetProjectsShowsTheWritableProjectsAndFoldersWithTheirModelCounts()
        {
            // Counts are taken first, since other tests may already have stored files in the same
            // folders.
            var before = Run("getprojects", Server.Url, Alice, AlicePassword).Output;
            WriteRandom(UniqueName + ".tdp", 100);
            Run("uploadtdp", UniqueName + ".tdp", Server.Url, Alice, AlicePassword, "Project", "10");
            Run("uploadtdp", UniqueName + ".tdp", Server.Url, Alice, AlicePassword, "Common");

            var (code, after) = Run("getprojects", Server.Url, Alice, AlicePassword, "/SaveAsFile", "projects.xml");

            Assert.Equal(0, code);
            // This expects project 10, the one uploaded to above, to be listed as Bridge.
            Assert.Equal(ModelCount(before, "Bridge") + 1, ModelCount(after, "Bridge"));
            Assert.Equal(ModelCount(before, "Common") + 1, ModelCount(after, "Common"));
            Assert.Contains("FolderType: User", after);
            // Tunnel is one Alice may only read, and the default listing leaves it out.
            Assert.DoesNotContain("Tunnel", after);
            // The order is the Common folder first, then the user's own folder named by email,
            // then the projects.
            Assert.Equal(new[] { "Common", Alice, "Bridge" }, XDocument.Load("projects.xml").Root.Elements("Project").Select(p => (string)p.Element("Name")));
        }

        [Fact]
        public void GetProjectsOptionsListReadOnlyProjectsAndLeaveOutTheCommonAndUserFolders()
        {
            var (code, output) = Run("getprojects", Server.Url, Alice, AlicePassword, "/CanWriteOnly", "false", "/IncludeCommonAndUserFolders", "false");

            Assert.Equal(0, code);
            // With /CanWriteOnly false, read-only Tunnel is listed with Permission Read.
            Assert.Contains(" 11\n Name: Tunnel\n Desc: Tunnel scans\n ModelCount: 0\n Permission: Read\n FolderType: Project", output.Replace("\r", ""));
            Assert.Contains("Permission: ReadWrite", output);
            Assert.DoesNotContain("FolderType: Common", output);
            Assert.DoesNotContain("FolderType: User", output);
        }

        [Theory]
        [InlineData(new string[0], false, true)]
        [InlineData(new[] { "/GetInputFormats", "true" }, true, false)]
        [InlineData(new[] { "/GetInputFormats", "true", "/GetOutputFormats", "true" }, true, true)]
        public void GetFormatsListsOutputFormatsUnlessAskedForInputFormatsOrBoth(string[] options, bool input, bool output)
        {
            // This saves into the credential file under HOME, which ServerTest set to this test's
            // own folder, so getformats needs no credential arguments.
            Program.SaveTesLoginToWindowsCredentialManagement(Alice, AlicePassword, Server.Url);

            var (code, printed) = Run(new[] { "getformats", Server.Url }.Concat(options).ToArray());

            Assert.Equal(0, code);
            Assert.Contains("Retrieved credentials from Windows Credential Manager", printed);
            // Each flag is proved by both the heading and one known format name, fbx for input and
            // glb for output.
            Assert.Equal(input, printed.Contains("Input formats:") && printed.Contains(" Name: fbx"));
            Assert.Equal(output, printed.Contains("Output formats:") && printed.Contains(" Name: glb"));
        }
    }
}
