/*
 * Runs uploadtdp and uploadexp against the local server and checks what it stored: the uploaded
 * bytes, and the form fields the server saves in .info. The tests cover the three sources of
 * credentials and their order of precedence. These are arguments, the saved store (via
 * rememberme), and environment variables, where a TS_DR name is used when the TS_TDP one is
 * missing. Failures must exit with 1 and print the server's message. Each file is named from
 * UniqueName because the store is shared.
 */
namespace UploadTdpToServer.Tests
{
    public class UploadTests : ServerTest
    {
        public UploadTests(StandInServer server) : base(server) { }

        /// <summary>
        /// The folder words differ in case because the server matches them ignoring case. The test
        /// expects Self to resolve to Alice's own folder users/1.
        /// </summary>
        [Theory]
        [InlineData("Self", null, "users/1")]
        [InlineData("user", "2", "users/2")]
        [InlineData("Project", "10", "projects/10")]
        public void UploadTdpStoresTheFileAndWhatItWasSentWithInTheFolderNamed(string folder, string id, string storedIn)
        {
            var name = UniqueName + ".tdp";
            var bytes = WriteRandom(name, 1000);
            var args = new List<string> { "uploadtdp", name, Server.Url, Alice, AlicePassword, folder };
            if (id != null)
                args.Add(id);
            // Repeated /Output values arrive joined by commas as AdditionalOutput. Each /PropName
            // and /PropValue pair becomes RendererRecommendation_Name_0 and
            // RendererRecommendation_Value_0. deletetdp removes the local file after the upload.
            args.AddRange(new[] { "deletetdp", "/Output", "glb", "/Output", "fbx", "/PropName", "quality", "/PropValue", "high",
                                  "/FormDataName", "note", "/FormDataValue", "hi", "/Config", "Preview" });

            var (code, output) = Run(args.ToArray());

            Assert.Equal(0, code);
            Assert.Contains("Uploaded file info:", output);
            Assert.Equal(bytes, File.ReadAllBytes(Stored(storedIn, name)));
            var info = StoredInfo(storedIn, name);
            Assert.Equal("glb,fbx", (string)info["AdditionalOutput"]);
            Assert.Equal("quality", (string)info["RendererRecommendation_Name_0"]);
            Assert.Equal("high", (string)info["RendererRecommendation_Value_0"]);
            Assert.Equal("hi", (string)info["note"]);
            Assert.Equal("Preview", (string)info["Config"]);
            Assert.False(File.Exists(name));
        }

        [Fact]
        public void TdpLargerThanTheChunkSizeArrivesWholeInChunks()
        {
            var name = UniqueName + ".tdp";
            // 10000 bytes in 3 chunks means the tool's chunk size lies between 3334 and 4999
            // bytes: ceil(10000 / 3334) = 3, while 5000 would give 2.
            var bytes = WriteRandom(name, 10000);

            var (code, output) = Run("uploadtdp", name, Server.Url, Alice, AlicePassword, "Project", "10");

            Assert.Equal(0, code);
            Assert.Contains("Will send file to server in 3 chunks", output);
            // The server writes each chunk at its Content-Range offset and renames the .part file
            // only after the last byte, so equal bytes prove the chunks were reassembled in place.
            Assert.Equal(bytes, File.ReadAllBytes(Stored("projects/10", name)));
            Assert.Equal("10", (string)StoredInfo("projects/10", name)["UploadToProject"]);
        }

        [Fact]
        public void RememberedCredentialsAreFoundLaterAndComeBeforeTheEnvironment()
        {
            var name = UniqueName + ".tdp";
            WriteRandom(name, 100);
            // rememberme saves Alice's credentials in the credential file under this test's HOME.
            Assert.Equal(0, Run("uploadtdp", name, Server.Url, Alice, AlicePassword, "Common", "rememberme").Code);
            Environment.SetEnvironmentVariable("TS_TDP_UserEmail", "bob@example.com");
            Environment.SetEnvironmentVariable("TS_TDP_UserPassword", "bob-pass");

            // The file lands in users/1, Alice's folder, not bob's, which shows the saved
            // credentials won over the variables.
            var (code, output) = Run("uploadtdp", name, Server.Url, "Self");

            Assert.Equal(0, code);
            Assert.Contains("Retrieved credentials from Windows Credential Manager", output);
            Assert.True(File.Exists(Stored("users/1", name)));
        }

        [Fact]
        public void EnvironmentVariablesAreUsedWhenNothingIsSavedEachFallingBackToItsDrName()
        {
            var name = UniqueName + ".tdp";
            WriteRandom(name, 100);
            // The email comes from the TS_DR name and the password from the TS_TDP name, and the
            // test expects them to sign bob in (users/2).
            Environment.SetEnvironmentVariable("TS_DR_UserEmail", "bob@example.com");
            Environment.SetEnvironmentVariable("TS_TDP_UserPassword", "bob-pass");

            var (code, output) = Run("uploadtdp", name, Server.Url, "Self");

            Assert.Equal(0, code);
            Assert.Contains("Retrieved credentials from Environment Variables", output);
            Assert.True(File.Exists(Stored("users/2", name)));
        }

        [Fact]
        public void WithoutAnyCredentialsNothingIsSentAndTheExitCodeIsOne()
        {
            Environment.SetEnvironmentVariable("TS_TDP_UserEmail", "bob@example.com");

            // walk.exp does not exist, so only the credential check can produce the output
            // asserted below; the password variables were cleared by ServerTest.
            var (code, output) = Run("uploadexp", "walk.exp", Server.Url);

            Assert.Equal(1, code);
            Assert.Contains("Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found", output);
            Assert.Contains("Could not obtain credentials", output);
        }

        [Fact]
        public void UploadExpStoresTheExperienceWithItsNameDescriptionTypeOutputsAndProperties()
        {
            var name = UniqueName + ".exp";
            var bytes = WriteRandom(name, 500);

            var (code, _) = Run("uploadexp", name, Server.Url, Alice, AlicePassword, "/Name", "Walk", "/Desc", "A walk-through",
                                "/Type", "Tour", "/Output", "glb", "/PropName", "speed", "/PropValue", "2", "deleteexp");

            Assert.Equal(0, code);
            Assert.Equal(bytes, File.ReadAllBytes(Stored("experiences", name)));
            var info = StoredInfo("experiences", name);
            Assert.Equal(new[] { "Walk", "A walk-through", "Tour", "glb", "2" },
                         new[] { "Name", "Description", "Type", "AdditionalOutput", "speed" }.Select(k => (string)info[k]));
            Assert.False(File.Exists(name));
        }

        [Fact]
        public void WrongPasswordFailsTheSignInWithTheServersMessage()
        {
            // A shared name is fine here, because sign-in fails before anything is uploaded.
            WriteRandom("a.tdp", 100);

            var (code, output) = Run("uploadtdp", "a.tdp", Server.Url, Alice, "wrong", "Self");

            Assert.Equal(1, code);
            Assert.Contains("Signing to server ... Fail", output);
            Assert.Contains("wrong email or password", output);
        }

        [Fact]
        public void UploadToAProjectTheUserMayNotWritePrintsTheServerErrorMessage()
        {
            var name = UniqueName + ".tdp";
            WriteRandom(name, 100);

            // Alice can only read project 11 (Tunnel), so the server answers 403 with its error
            // message and stores nothing.
            var (code, output) = Run("uploadtdp", name, Server.Url, Alice, AlicePassword, "Project", "11");

            Assert.Equal(1, code);
            Assert.Contains("Server Error Message: You may not write to project 'Tunnel'", output);
            Assert.False(File.Exists(Stored("projects/11", name)));
        }

        [Fact]
        public void SetCookieSplitRejoinsExpiryDatesAndSeparatesCookies()
        {
            // The comma inside the expires date must not split a cookie; only a comma followed by
            // a new name=value does, as in the second case.
            Assert.Equal(new[] { "sid=abc; expires=Wed, 01 Jan 2031 00:00:00 GMT; path=/" },
                         Program.SplitSetCookieString("sid=abc; expires=Wed, 01 Jan 2031 00:00:00 GMT; path=/"));
            Assert.Equal(new[] { "a=1; expires=Wed, 01 Jan 2031 00:00:00 GMT; path=/", "b=2; path=/" },
                         Program.SplitSetCookieString("a=1; expires=Wed, 01 Jan 2031 00:00:00 GMT; path=/,b=2; path=/"));
            Assert.Equal(new[] { "a=1; path=/", "b=2" }, Program.SplitSetCookieString("a=1; path=/,b=2"));
            // A null header gives an empty sequence, not an exception.
            Assert.Empty(Program.SplitSetCookieString(null));
        }
    }
}
