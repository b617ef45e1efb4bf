using Xunit;

namespace Pdf.Tests
{
    /// <summary>
    /// These tests check only exit codes and text on stdout and stderr. Exit 4 means a parameter
    /// error and 10 means a license error.
    /// </summary>
    public class ShellTests
    {
        static readonly string[] CommandNames =
        {
            "import", "import-archive", "validate", "claimed-conformance", "convert", "optimize-web",
            "optimize-archive", "optimize-print", "optimize-minimal", "optimize-mrc", "validate-signatures",
            "sign-builtin", "sign-pkcs11", "timestamp-builtin", "timestamp-pkcs11", "certify-builtin",
            "certify-pkcs11", "list-signature-fields", "add-signature-field", "process-signatures",
            "render-fax", "render-archive", "render-viewing", "merge", "split",
        };

        [Fact]
        public void UsageListsEveryCommand()
        {
            // Passing no arguments at all, or "help" alone, prints the general usage to stderr and
            // exits with 4.
            foreach (var args in new[] { new string[0], new[] { "help" } })
            {
                var (code, _, err) = Cli.Run(args);
                Assert.Equal(4, code);
                Assert.Contains("Usage: pdf", err);
                // The four-space indent and trailing space mean each name matches only its own
                // entry, so "import" is not found inside the "import-archive" line.
                Assert.All(CommandNames, name => Assert.Contains("    " + name + " ", err));
            }
        }

        [Fact]
        public void HelpOfEachCommandPrintsItsUsage()
        {
            foreach (var name in CommandNames)
            {
                var (code, output, _) = Cli.Run("help", name);
                Assert.Equal(0, code);
                Assert.Contains("Usage: " + name + " ", output);
            }
            // A command given with no further arguments prints its own usage to stdout and exits
            // 0, the same as "help <command>".
            var (alone, mergeUsage, _) = Cli.Run("merge");
            Assert.Equal(0, alone);
            Assert.Contains("Usage: merge ", mergeUsage);
        }

        [Fact]
        public void UnknownCommandIsAParameterError()
        {
            Assert.Equal(4, Cli.Run("help", "no-such-command").Code);
        }

        [Fact]
        public void NoLicenseKeyIsValid()
        {
            var dir = Cli.TempDir();
            // in.pdf is never written here, so exit 10 shows the license is checked before the
            // input file is opened.
            var (code, _, err) = Cli.Run("-lk", "anything", Path.Combine(dir, "in.pdf"), "merge", Path.Combine(dir, "out.pdf"));
            Assert.Equal(10, code);
            Assert.Contains("license", err, StringComparison.OrdinalIgnoreCase);

            Environment.SetEnvironmentVariable("PDFTOOLS_SDK_LICENSE", "anything");
            try
            {
                Assert.Equal(10, Cli.Run(Path.Combine(dir, "in.pdf"), "merge", Path.Combine(dir, "out.pdf")).Code);
            }
            finally
            {
                // Clearing the variable in finally keeps the license value from reaching tests
                // that run later in the same process.
                Environment.SetEnvironmentVariable("PDFTOOLS_SDK_LICENSE", null);
            }
        }
    }
}
