/*
 * Runs the tool's entry point inside the test process and returns its exit code and everything it
 * printed to Console.Out, each test in a new temp folder that serves as the working directory. The
 * current directory, Console.Out and environment variables are all process-wide, which is why the
 * assembly attribute turns off parallel test runs.
 */
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploadTdpToServer.Tests
{
    // Runs the tool's Main in this process, in a fresh working folder, and captures what it prints.
    public abstract class ToolTest : IDisposable
    {
        protected readonly string Dir = Directory.CreateTempSubdirectory("tdptest").FullName;
        private readonly string oldDir = Environment.CurrentDirectory;

        protected ToolTest()
        {
            Environment.CurrentDirectory = Dir;
        }

        protected (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            var oldOut = Console.Out;
            Console.SetOut(output);
            try
            {
                // The entry point must return int and take the string array. An exception thrown
                // in Main reaches the test wrapped in TargetInvocationException.
                var code = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString());
            }
            finally
            {
                // Console.Out is put back even when Main throws, so later tests still print
                // normally.
                Console.SetOut(oldOut);
            }
        }

        protected string Write(string relativePath, string text)
        {
            var path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public virtual void Dispose()
        {
            // The old working folder is restored before Dir is deleted, since deleting the current
            // directory can fail.
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(Dir, true);
        }
    }
}
