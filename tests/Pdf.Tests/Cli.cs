using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pdf.Tests
{
    /// <summary>
    /// Runs the program's own Main with the given arguments and captures what it prints.
    /// </summary>
    public static class Cli
    {
        public static (int Code, string Out, string Err) Run(params string[] args)
        {
            var main = typeof(PdfTools.Shell.State).Assembly.EntryPoint;
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            var oldOut = Console.Out;
            var oldErr = Console.Error;
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                var code = (int)main.Invoke(null, new object[] { args });
                return (code, stdout.ToString(), stderr.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
        }

        /// <summary>
        /// A new empty folder for one test's files.
        /// </summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pdf-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
