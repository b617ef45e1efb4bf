using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools.Pdf;
using Xunit;

namespace Pdf.Tests
{
    public class AssembleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own temporary
        /// directory.
        /// </summary>
        readonly string dir = Cli.TempDir();
        string P(string name) => Path.Combine(dir, name);

        static PdfDocument Read(string path, string password = null) =>
            password == null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);

        static double[] Widths(string path) => Read(path).Pages.Cast<PdfPage>().Select(x => x.Width.Point).ToArray();

        static void Ok((int Code, string Out, string Err) run) => Assert.True(run.Code == 0, run.Err);

        [Fact]
        public void MergeKeepsPagesInOrderWithTheirParts()
        {
            Ok(Cli.Run(Samples.Pdf(P("a.pdf"), 3, interactive: true), Samples.Pdf(P("b.pdf"), 2), "merge", P("out.pdf")));
            // Sample page n is 200 + 10n points wide, so widths show the source page: a's pages
            // 1-3, then b's pages 1-2.
            Assert.Equal(new double[] { 210, 220, 230, 210, 220 }, Widths(P("out.pdf")));
            var pdf = Read(P("out.pdf"));
            Assert.Equal(4, pdf.Pages[0].Annotations.Count);
            Assert.Equal(3, pdf.Outlines.Count);
            Assert.Equal(2, pdf.AcroForm.Fields.Count);
            Assert.Contains("data.txt", File.ReadAllText(P("out.pdf")));
        }

        [Fact]
        public void MergeOptionsTakeEffect()
        {
            Samples.Pdf(P("a.pdf"), 3, interactive: true);
            // -cm 2 takes the document information from the second input, which is why the title
            // below is "b".
            Ok(Cli.Run(P("a.pdf"), Samples.Pdf(P("b.pdf"), 1), "merge", "-cm", "2", "-cef", "0", "-csl", "Remove", "-csf", "Flatten",
                "-csu", "Remove", "-csa", "Remove", "-rol", "-rot", "Rotate90", P("out.pdf")));
            var pdf = Read(P("out.pdf"));
            Assert.Equal("b", pdf.Info.Title);
            Assert.Null(pdf.Pages[0].Elements["/Annots"]);
            // Index 3 is the one page from b.pdf, after the three from a.pdf.
            Assert.Equal(90, pdf.Pages[3].Elements.GetInteger("/Rotate"));
            Assert.Empty(pdf.Outlines);
            Assert.DoesNotContain("data.txt", File.ReadAllText(P("out.pdf")));
            // The flattened field's appearance is drawn by the page content.
            Assert.Equal(3, pdf.Pages[0].Elements.GetArray("/Contents").Elements.Count);

            Ok(Cli.Run(P("a.pdf"), P("a.pdf"), "merge", "-rcf", "Rename", "-cl", "PDF/A-2b", P("renamed.pdf")));
            pdf = Read(P("renamed.pdf"));
            // Merging a file with itself clashes on every field name, and Rename gives the second
            // copy's fields a "_1" suffix.
            Assert.Equal(new[] { "Name", "Sig", "Name_1", "Sig_1" }, pdf.AcroForm.Fields.Names);
            Assert.NotNull(pdf.Internals.Catalog.Elements.GetArray("/OutputIntents"));
            Assert.Contains("PDF/A-2b", Cli.Run(P("renamed.pdf"), "claimed-conformance").Out);
        }

        [Fact]
        public void ResourcesAreSharedUnlessNotMerged()
        {
            Samples.Pdf(P("a.pdf"), 2);
            Ok(Cli.Run(P("a.pdf"), P("a.pdf"), "merge", P("shared.pdf")));
            Ok(Cli.Run(P("a.pdf"), P("a.pdf"), "merge", "-nm", P("apart.pdf")));
            // Counts distinct content-stream objects: merging a.pdf with itself shares its two,
            // while -nm keeps all four apart.
            int Contents(string path) => Read(path).Pages.Cast<PdfPage>().Select(x => x.Elements.GetReference("/Contents").ObjectNumber).Distinct().Count();
            Assert.Equal(2, Contents(P("shared.pdf")));
            Assert.Equal(4, Contents(P("apart.pdf")));
        }

        [Fact]
        public void SplitNamesOneOutputPerPageGroupOrChunk()
        {
            Samples.Pdf(P("a.pdf"), 5);
            Ok(Cli.Run(P("a.pdf"), "split", P("s.pdf")));
            // Without -pg every page becomes its own file, numbered from 1 before the extension.
            Assert.Equal(new[] { "s1.pdf", "s2.pdf", "s3.pdf", "s4.pdf", "s5.pdf" }, Directory.GetFiles(dir, "s*.pdf").Select(Path.GetFileName).Order());
            Assert.Equal(new double[] { 240 }, Widths(P("s4.pdf")));

            // Semicolons separate output files, commas list pages and a dash is an inclusive
            // range.
            Ok(Cli.Run(P("a.pdf"), "split", "-pg", "1,3;2-4", P("g.pdf")));
            Assert.Equal(new double[] { 210, 230 }, Widths(P("g1.pdf")));
            Assert.Equal(new double[] { 220, 230, 240 }, Widths(P("g2.pdf")));

            // "2+" cuts chunks of two pages, so five pages give 2, 2 and 1.
            Ok(Cli.Run(P("a.pdf"), "split", "-pg", "2+", P("c.pdf")));
            Assert.Equal(new[] { 2, 2, 1 }, new[] { "c1", "c2", "c3" }.Select(x => Read(P(x + ".pdf")).PageCount));
        }

        [Theory]
        [InlineData("6")]
        [InlineData("3-1")]
        [InlineData("1,x")]
        public void SplitRejectsBadPageRanges(string range)
        {
            // Exit code 4 for a page past the last of five, a descending range and a non-number.
            Assert.Equal(4, Cli.Run(Samples.Pdf(P("a.pdf"), 5), "split", "-pg", range, P("s.pdf")).Code);
        }

        [Fact]
        public void SplitTakesOneInput()
        {
            Assert.Equal(4, Cli.Run(Samples.Pdf(P("a.pdf")), Samples.Pdf(P("b.pdf")), "split", P("s.pdf")).Code);
        }

        [Fact]
        public void ClaimedConformanceIsTheHeaderVersion()
        {
            var (code, output, _) = Cli.Run(Samples.Pdf(P("a.pdf")), "claimed-conformance");
            Assert.Equal(0, code);
            Assert.Contains("Claimed conformance: PDF 1.7.", output);
        }

        [Fact]
        public void OutputOptionsEncryptAndDescribe()
        {
            Ok(Cli.Run(Samples.Pdf(P("a.pdf")), "merge", P("out.pdf"), "-upw", "u", "-opw", "o", "Print,SupportDisabilities", "-t", "T", "-a", "A",
                "-s", "S", "-k", "K", "-c", "C", "-p", "P", "-cd", "2008-05-01T08:06:32+01:00", "-md", "2009-01-02T03:04:05-02:00"));
            Assert.Throws<PasswordException>(() => Document.Open(File.OpenRead(P("out.pdf"))));
            var pdf = Read(P("out.pdf"), "o");
            Assert.Equal(new[] { "T", "A", "S", "K", "C", "P" }, new[] { pdf.Info.Title, pdf.Info.Author, pdf.Info.Subject, pdf.Info.Keywords, pdf.Info.Creator, pdf.Info.Producer });
            // The +01:00 offset is kept as written rather than turned into UTC.
            Assert.Equal("D:20080501080632+01'00'", pdf.Info.Elements.GetString("/CreationDate"));
            var xmp = System.Text.Encoding.UTF8.GetString(pdf.Internals.Catalog.Elements.GetDictionary("/Metadata").Stream.Value);
            Assert.Contains("<pdf:Producer>P</pdf:Producer>", xmp);
            Assert.Contains("<xmp:ModifyDate>2009-01-02T03:04:05-02:00</xmp:ModifyDate>", xmp);
            Assert.True(pdf.SecuritySettings.PermitPrint);
            Assert.False(pdf.SecuritySettings.PermitExtractContent);
            // -3388 = -4096 + 512 + 128 + 64 + 4: bits 13-32 set, bit 10 (SupportDisabilities),
            // bits 7 and 8, and bit 3 (Print).
            Assert.Equal(-3388, pdf.SecurityHandler.Elements.GetInteger("/P"));
            Assert.Equal(1, Read(P("out.pdf"), "u").PageCount);

            // Without SupportDisabilities bit 10 is clear, and the keys rest on that value.
            Ok(Cli.Run(P("a.pdf"), "merge", P("print.pdf"), "-opw", "o", "Print"));
            pdf = Read(P("print.pdf"), "o");
            // -3388 minus the 512 of bit 10.
            Assert.Equal(-3900, pdf.SecurityHandler.Elements.GetInteger("/P"));
            // No user password was given, so the file opens without one.
            Assert.Equal(1, Read(P("print.pdf")).PageCount);
        }

        [Fact]
        public void InputPasswordsOpenEncryptedInputs()
        {
            Samples.Pdf(P("enc.pdf"), 2, "u", "o");
            Ok(Cli.Run(P("enc.pdf"), "-pw", "u", "merge", P("out.pdf")));
            Assert.Equal(2, Read(P("out.pdf")).PageCount);
            // Exit code 5 for a wrong or missing password, whatever the command.
            Assert.Equal(5, Cli.Run(P("enc.pdf"), "-pw", "bad", "merge", P("x.pdf")).Code);
            Assert.Equal(5, Cli.Run(P("enc.pdf"), "merge", P("x.pdf")).Code);
            Assert.Equal(5, Cli.Run(P("enc.pdf"), "optimize-web", P("x.pdf")).Code);

            // An empty user password opens the file without -pw, for the commands that rewrite it too.
            Samples.Pdf(P("owner.pdf"), 1, "", "o");
            Ok(Cli.Run(P("owner.pdf"), "optimize-web", P("web.pdf")));
            Ok(Cli.Run(P("owner.pdf"), "convert", "-cl", "PDF/A-2b", P("pdfa.pdf")));
            Ok(Cli.Run(P("pdfa.pdf"), "validate", "-cl", "PDF/A-2b"));
        }

        [Fact]
        public void MissingOrBrokenInputsAreInputErrors()
        {
            // Exit code 2 for an input that doesn't exist or isn't a PDF.
            Assert.Equal(2, Cli.Run(P("missing.pdf"), "merge", P("x.pdf")).Code);
            File.WriteAllText(P("text.pdf"), "not a PDF");
            Assert.Equal(2, Cli.Run(P("text.pdf"), "merge", P("x.pdf")).Code);
            // An input that ends the arguments is still read as an input.
            Assert.DoesNotContain("<input.ext> is missing", Cli.Run("-pr", "x", Samples.Pdf(P("a.pdf"))).Err);
        }

        [Fact]
        public void ChainedStepsReadThePreviousOutput()
        {
            // ":" feeds the merged three pages to split, so s3.pdf holds b's only page.
            Ok(Cli.Run(Samples.Pdf(P("a.pdf"), 2), Samples.Pdf(P("b.pdf"), 1), "merge", ":", "split", P("s.pdf")));
            Assert.Equal(new double[] { 210 }, Widths(P("s3.pdf")));
        }

        [Fact]
        public void WildcardsExpandInputsAndNameOutputs()
        {
            Directory.CreateDirectory(P("in"));
            Samples.Pdf(P("in/a.pdf"), 2);
            Samples.Pdf(P("in/b.pdf"), 1);
            Ok(Cli.Run(P("in/*.pdf"), "merge", P("all.pdf")));
            Assert.Equal(3, Read(P("all.pdf")).PageCount);
            var cwd = Directory.GetCurrentDirectory();
            // The output pattern is relative to this directory, and the working directory is
            // process-wide, so it is restored in finally.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // "*" in the output name takes each input's base name: in/a.pdf gives out_a.pdf.
                Ok(Cli.Run("in/*.pdf", "optimize-web", "out_*.pdf"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            Assert.Equal(2, Read(P("out_a.pdf")).PageCount);
            Assert.Equal(1, Read(P("out_b.pdf")).PageCount);
        }

        [Fact]
        public void SdkOptionsVerboseTimeAndProxy()
        {
            Samples.Pdf(P("a.pdf"));
            Assert.Contains("Verbose mode set.", Cli.Run("-verbose", P("a.pdf"), "merge", P("v.pdf")).Out);
            Assert.Contains("Elapsed time [ms]", Cli.Run("-time", P("a.pdf"), "merge", P("t.pdf")).Out);
            try
            {
                Ok(Cli.Run("-proxy", "http://127.0.0.1:1", P("a.pdf"), "merge", P("p.pdf")));
                Assert.Equal(new Uri("http://127.0.0.1:1"), PdfTools.Sdk.Proxy);
            }
            finally
            {
                // Sdk.Proxy is static, so it is cleared for the tests that run after this one.
                PdfTools.Sdk.Proxy = null;
            }
        }

        /// <summary>
        /// Case is ignored, a bare version means plain PDF, and the level letter comes back
        /// lower-case.
        /// </summary>
        [Theory]
        [InlineData("PDF 1.4", "PDF 1.4")]
        [InlineData("1.7", "PDF 1.7")]
        [InlineData("pdf 2.0", "PDF 2.0")]
        [InlineData("pdf/a-1A", "PDF/A-1a")]
        [InlineData("PDF/A-3u", "PDF/A-3u")]
        public void ConformanceParses(string text, string expected)
        {
            Assert.Equal(expected, Conformance.Parse(text).ToString());
        }

        /// <summary>
        /// PDF/A-1 has only the a and b levels; version 1.8, PDF/A-4b and PDF/X are refused too,
        /// and the message names the text given.
        /// </summary>
        [Theory]
        [InlineData("PDF 1.8")]
        [InlineData("PDF/A-1u")]
        [InlineData("PDF/A-4b")]
        [InlineData("PDF/X-1a")]
        public void ConformanceRejectsOthers(string text)
        {
            Assert.Contains(text, Assert.Throws<ArgumentException>(() => Conformance.Parse(text)).Message);
        }
    }
}
