/*
 * Starts one server from stubs/Server, which xUnit shares across every test class in the "server"
 * collection and disposes after the last of them. ServerTest is the base for those classes. It
 * clears the credential environment variables and points HOME at the test's own folder, so each
 * test starts with no saved credentials. It also offers helpers to write random upload files and
 * to locate what the server stored.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace UploadTdpToServer.Tests
{
    // Starts the stand-in server (stubs/Server) on a free loopback port, with an empty store, and
    // waits until GET / answers.
    public class StandInServer : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// Each fixture gets a fresh temp store, passed to the server as --Store and deleted on
        /// Dispose.
        /// </summary>
        public readonly string Store = Directory.CreateTempSubdirectory("tdpstore").FullName;
        private readonly Process process;

        public StandInServer()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped at once
            // so that the server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Server.dll"), "--urls", Url, "--Store", Store })
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            // Redirected output has to be read continually, or the server could block once a pipe
            // buffer fills.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using (var http = new HttpClient())
            {
                // Polls every 200 ms. Connection errors are swallowed only while the 60 s deadline
                // has not passed and the process is still running; after that the
                // AggregateException escapes and the fixture fails to construct.
                for (var deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
                {
                    try
                    {
                        if (http.GetAsync(Url).Result.IsSuccessStatusCode)
                            break;
                    }
                    catch (AggregateException) when (DateTime.Now < deadline && !process.HasExited) { }
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree that dotnet started, not just the host.
            process.Kill(true);
            Directory.Delete(Store, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer> { }

    // A test against the stand-in, with its own empty credential store (HOME) and no credential
    // environment variables.
    [Collection("server")]
    public abstract class ServerTest : ToolTest
    {
        protected const string Alice = "alice@example.com", AlicePassword = "alice-pass";
        /// <summary>
        /// HOME is included because, on Unix, .NET takes the user profile folder, and so the
        /// credential file's location, from it.
        /// </summary>
        private static readonly string[] credentialVariables = { "HOME", "TS_TDP_UserEmail", "TS_TDP_UserPassword", "TS_DR_UserEmail", "TS_DR_UserPassword" };
        /// <summary>
        /// This snapshot is taken as a field initializer, before the constructor body clears the
        /// variables, so Dispose can restore the values from before the test.
        /// </summary>
        private readonly Dictionary<string, string> oldVariables = credentialVariables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        protected readonly StandInServer Server;
        // A file name that no other test uses, since all tests share the server's store.
        protected readonly string UniqueName;

        protected ServerTest(StandInServer server)
        {
            Server = server;
            // Dir's temp name is unique per test, which keeps uploads from different tests apart
            // in the shared store.
            UniqueName = Path.GetFileName(Dir);
            foreach (var variable in credentialVariables)
                Environment.SetEnvironmentVariable(variable, null);
            Environment.SetEnvironmentVariable("HOME", Dir);
        }

        protected byte[] WriteRandom(string relativePath, int length)
        {
            var bytes = new byte[length];
            // Random content makes the byte comparison with the stored file meaningful.
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(Dir, relativePath), bytes);
            return bytes;
        }

        protected string Stored(string folder, string name) => Path.Combine(Server.Store, folder, name);

        /// <summary>
        /// The server writes this file only when an upload is complete, so it is absent after a
        /// failed or partial upload.
        /// </summary>
        protected JObject StoredInfo(string folder, string name) => JObject.Parse(File.ReadAllText(Path.Combine(Server.Store, folder, ".info", name + ".json")));

        public override void Dispose()
        {
            // The variables are restored before base.Dispose deletes Dir, which HOME pointed to.
            foreach (var variable in oldVariables)
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            base.Dispose();
        }
    }
}
