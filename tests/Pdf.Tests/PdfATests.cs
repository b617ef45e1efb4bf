using System.Net;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools.PdfA.Validation;
using Xunit;

namespace Pdf.Tests
{
    public class PdfATests
    {
        /// <summary>
        /// One page with a box, title "Sample", changed as given. With a claim ("2b") PDFsharp writes
        /// it as its PDF/A-1a (XMP, sRGB output intent, structure, language), then the XMP
        /// identification is set to the claim in place.
        /// </summary>
        static string Sample(string path, string claim = null, Action<PdfDocument> change = null)
        {
            using var pdf = new PdfDocument();
            pdf.Info.Title = "Sample";
            var page = pdf.AddPage();
            using (var gfx = XGraphics.FromPdfPage(page))
                gfx.DrawRectangle(XBrushes.SteelBlue, 20, 20, 100, 50);
            // The change comes before SetPdfA, so the breach sits in a file that claims
            // conformance.
            change?.Invoke(pdf);
            if (claim != null)
                pdf.SetPdfA();
            var buffer = new MemoryStream();
            pdf.Save(buffer);
            // Latin-1 maps every byte to one char and back, so binary streams survive the round
            // trip.
            var text = Encoding.Latin1.GetString(buffer.ToArray());
            if (claim != null)
                text = text.Replace("<pdfaid:part>1</pdfaid:part>", $"<pdfaid:part>{claim[0]}</pdfaid:part>")
                    .Replace("<pdfaid:conformance>A<", $"<pdfaid:conformance>{char.ToUpper(claim[1])}<");
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(text));
            return path;
        }

        static PdfDictionary Add(PdfDocument pdf, PdfDictionary owner, string key, params (string Key, PdfItem Value)[] entries)
        {
            var dict = new PdfDictionary(pdf);
            foreach (var (k, v) in entries)
                dict.Elements[k] = v;
            pdf.Internals.AddObject(dict);
            // Without an owner the dictionary is only registered; callers attach it by reference.
            owner?.Elements.SetReference(key, dict);
            return dict;
        }

        static PdfDictionary Resources(PdfDocument pdf, string kind) =>
            pdf.Pages[0].Elements.GetDictionary("/Resources").Elements.GetDictionary(kind) ?? Add(pdf, pdf.Pages[0].Elements.GetDictionary("/Resources"), kind);

        // A Type1 font that is neither embedded nor has a ToUnicode map.
        static readonly Func<PdfDocument, PdfDictionary> UnembeddedFont = pdf =>
            Add(pdf, Resources(pdf, "/Font"), "/F9", ("/Type", new PdfName("/Font")), ("/Subtype", new PdfName("/Type1")), ("/BaseFont", new PdfName("/Helvetica")));

        // A symbolic TrueType font with an (empty) embedded program but no encoding or ToUnicode map.
        static readonly Action<PdfDocument> NoToUnicode = pdf =>
        {
            var program = Add(pdf, null, null);
            program.CreateStream(new byte[] { 0 });
            // Flags 4 is the symbolic bit. The Unicode test switches it to 32, the non-symbolic
            // bit.
            var descriptor = Add(pdf, null, null, ("/Type", new PdfName("/FontDescriptor")), ("/FontName", new PdfName("/Sans")), ("/Flags", new PdfInteger(4)));
            descriptor.Elements.SetReference("/FontFile2", program);
            Add(pdf, Resources(pdf, "/Font"), "/F9", ("/Type", new PdfName("/Font")), ("/Subtype", new PdfName("/TrueType")), ("/BaseFont", new PdfName("/Sans")))
                .Elements.SetReference("/FontDescriptor", descriptor);
        };

        // A 2x2 RGB image with a soft mask.
        static readonly Action<PdfDocument> MaskedImage = pdf =>
        {
            (string, PdfItem)[] Image(string colorSpace) => new (string, PdfItem)[] { ("/Type", new PdfName("/XObject")), ("/Subtype", new PdfName("/Image")),
                ("/Width", new PdfInteger(2)), ("/Height", new PdfInteger(2)), ("/ColorSpace", new PdfName(colorSpace)), ("/BitsPerComponent", new PdfInteger(8)) };
            var mask = Add(pdf, null, null, Image("/DeviceGray"));
            // Four alpha values, from clear to opaque, for the 2x2 image.
            mask.CreateStream(new byte[] { 0, 85, 170, 255 });
            var image = Add(pdf, Resources(pdf, "/XObject"), "/Im9", Image("/DeviceRGB"));
            // 12 bytes: red, green, blue and black pixels.
            image.CreateStream(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0 });
            // A soft mask is transparency, which PDF/A-1 forbids.
            image.Elements.SetReference("/SMask", mask);
        };

        static readonly Action<PdfDocument> JavaScript = pdf =>
            Add(pdf, pdf.Internals.Catalog, "/OpenAction", ("/S", new PdfName("/JavaScript")), ("/JS", new PdfString("app.alert(1)")));

        static List<ValidatorErrorEventArgs> Errors(string path, string conformance, bool? strict = null)
        {
            using var stream = File.OpenRead(path);
            using var document = PdfTools.Pdf.Document.Open(stream);
            var errors = new List<ValidatorErrorEventArgs>();
            var validator = new Validator();
            validator.Error += (_, e) => errors.Add(e);
            var target = PdfTools.Pdf.Conformance.Parse(conformance);
            // No strictness given means plain validation; otherwise the analysis runs with
            // StrictMode as given.
            if (strict == null)
                validator.Validate(document, new ValidationOptions { Conformance = target });
            else
                validator.Analyze(document, new AnalysisOptions { Conformance = target, StrictMode = strict.Value });
            return errors;
        }

        [Fact]
        public void ValidateJob()
        {
            var dir = Cli.TempDir();
            var plain = Samples.Pdf(Path.Combine(dir, "plain.pdf"));
            var (code, output, _) = Cli.Run(plain, "validate");
            Assert.Equal(0, code);
            Assert.Contains("Document conforms to PDF 1.7.", output);

            var log = Path.Combine(dir, "log.csv");
            (code, output, _) = Cli.Run(plain, "validate", "-cl", "PDF/A-2b", "-log", log);
            // Exit code 7 means the document does not conform. The log lists two errors, one of
            // them for the missing output intent.
            Assert.Equal(7, code);
            Assert.Contains("Document does not conform to PDF/A-2b.", output);
            var rows = File.ReadAllLines(log);
            Assert.Equal(2, rows.Count(r => r.StartsWith("E, Validation, ")));
            Assert.Contains(rows, r => r.Contains("OutputIntent, document catalog"));

            Assert.Equal(0, Cli.Run(Sample(Path.Combine(dir, "a.pdf"), "2b"), "validate").Code);
        }

        [Theory]
        [InlineData(null, "PDF/A-1b")]
        [InlineData(null, "PDF/A-2u")]
        [InlineData(null, "PDF/A-3b")]
        [InlineData("2b", "PDF/A-1a")]
        [InlineData("2b", "PDF/A-2a")]
        [InlineData("2b", "PDF/A-3a")]
        public void ConvertJobPassesValidate(string claim, string target)
        {
            var dir = Cli.TempDir();
            var output = Path.Combine(dir, "out.pdf");
            // A file without a claim is converted from scratch; one claiming 2b is raised to level
            // a.
            var (code, text, _) = Cli.Run(Sample(Path.Combine(dir, "in.pdf"), claim), "convert", "-cl", target, output);
            Assert.Equal(0, code);
            Assert.Contains($"to a {target} conforming PDF", text);
            // The output must pass both against the target and with default settings.
            Assert.Equal(0, Cli.Run(output, "validate", "-cl", target).Code);
            Assert.Equal(0, Cli.Run(output, "validate").Code);
        }

        [Fact]
        public void ConvertOptionsJob()
        {
            var dir = Cli.TempDir();
            var conforming = Sample(Path.Combine(dir, "a.pdf"), "2b");
            var output = Path.Combine(dir, "out.pdf");
            // The 2b sample is left alone. -fc converts it anyway, and -rm removes the title.
            Assert.Contains("already conforms", Cli.Run(conforming, "convert", output).Out);
            var (code, text, _) = Cli.Run(conforming, "convert", "-fc", "-rm", output);
            Assert.Equal(0, code);
            Assert.Contains("Converted file", text);
            using (var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import))
                Assert.Equal("", pdf.Info.Title);

            // The information and XMP titles disagree: only the strict analysis converts.
            var disagreeing = Path.Combine(dir, "b.pdf");
            // "Simple" has the length of "Sample", so offsets stay valid.
            File.WriteAllBytes(disagreeing, Encoding.Latin1.GetBytes(File.ReadAllText(conforming, Encoding.Latin1).Replace("\">Sample</rdf:li>", "\">Simple</rdf:li>")));
            Assert.Contains("already conforms", Cli.Run(disagreeing, "convert", "-lm", output).Out);
            Assert.Contains("Converted file", Cli.Run(disagreeing, "convert", output).Out);

            var log = Path.Combine(dir, "log.csv");
            var encrypted = Samples.Pdf(Path.Combine(dir, "enc.pdf"), userPassword: "u", ownerPassword: "o");
            // The password comes before the job and opens the input.
            Assert.Equal(0, Cli.Run(encrypted, "-pw", "u", "convert", "-ll", "info", "-log", log, output).Code);
            Assert.Contains(File.ReadAllLines(log), r => r.StartsWith("I, Conversion, ") && r.Contains("Removed the encryption."));
            Assert.Equal(0, Cli.Run(output, "validate", "-cl", "PDF/A-2b").Code);

            // PDF/A-1 flattens the soft mask and recompresses the image: a warning.
            (code, _, _) = Cli.Run(Sample(Path.Combine(dir, "m.pdf"), null, MaskedImage), "convert", "-cl", "PDF/A-1b", "-q", "0.5", "-log", log, output);
            // Exit code 8: converted with warnings.
            Assert.Equal(8, code);
            Assert.Contains("W, Conversion, ", File.ReadAllText(log));
            Assert.Contains("/DCTDecode", File.ReadAllText(output, Encoding.Latin1));

            // Helvetica is embedded from its installed clone, with a ToUnicode map from its encoding.
            (code, _, _) = Cli.Run(Sample(Path.Combine(dir, "f.pdf"), null, pdf => UnembeddedFont(pdf)), "convert", "-cl", "PDF/A-2u", "-ll", "info", "-log", log, output);
            Assert.Equal(0, code);
            Assert.Contains(File.ReadAllLines(log), r => r.StartsWith("I, Conversion, ") && r.Contains("Embedded the font NimbusSans-Regular for Helvetica.\", Font"));
            Assert.Contains(File.ReadAllLines(log), r => r.StartsWith("I, Conversion, ") && r.Contains("ToUnicode"));
            Assert.Equal(0, Cli.Run(output, "validate", "-cl", "PDF/A-2u").Code);
            using (var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                var font = pdf.Pages[0].Elements.GetDictionary("/Resources").Elements.GetDictionary("/Font").Elements.GetDictionary("/F9");
                // 278 is the width of the space, code 32, counted from FirstChar.
                Assert.Equal(278, font.Elements.GetArray("/Widths").Elements.GetInteger(32 - font.Elements.GetInteger("/FirstChar")));
                var program = font.Elements.GetDictionary("/FontDescriptor").Elements.GetDictionary("/FontFile");
                // Length1 to Length3 are the Type 1 program's three parts and must add up to the
                // stream length.
                Assert.Equal(program.Stream.UnfilteredValue.Length, new[] { "/Length1", "/Length2", "/Length3" }.Sum(program.Elements.GetInteger));
            }

            (code, text, _) = Cli.Run(Sample(Path.Combine(dir, "n.pdf"), null, pdf => UnembeddedFont(pdf).Elements.SetName("/BaseFont", "/NoSuchFont")), "convert", "-log", log, output);
            // Exit code 9: the font cannot be found, so no conversion is possible.
            Assert.Equal(9, code);
            Assert.Contains("Not possible to convert", text);
            Assert.Contains(File.ReadAllLines(log), r => r.StartsWith("E, Conversion, ") && r.Contains("The font NoSuchFont is not embedded."));
        }

        [Fact]
        public void ConvertEmbedsInvoiceAndFiles()
        {
            var dir = Cli.TempDir();
            var invoice = Path.Combine(dir, "invoice.xml");
            File.WriteAllText(invoice, "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\" xmlns:ram=\"ram\">"
                + "<rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017</ram:ID>"
                + "</ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext></rsm:CrossIndustryInvoice>");
            var data = Path.Combine(dir, "data.xml");
            File.WriteAllText(data, "<data/>");

            // Binding port 0 yields a free port, which is then released for HttpListener to take.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Only one request is answered, so the remote file can be fetched once.
            server.BeginGetContext(result =>
            {
                var context = server.EndGetContext(result);
                context.Response.OutputStream.Write("remote"u8);
                context.Response.Close();
            }, null);

            var output = Path.Combine(dir, "out.pdf");
            var (code, _, err) = Cli.Run(Samples.Pdf(Path.Combine(dir, "in.pdf")), "convert", "-cl", "PDF/A-3b", "-xml", invoice, "-ixt", "FacturX", "-af", "Source",
                "-ef", data, "-efp", "assoc=1;rel=Data;mime=application/xml;desc=Data file", "-ef", url + "notes.txt", output);
            Assert.True(code == 0, err);
            var text = File.ReadAllText(output, Encoding.Latin1);
            Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", text);
            Assert.Contains("/AFRelationship/Source", text);
            // #2F is the escaped "/" inside a PDF name.
            Assert.Contains("/Subtype/application#2Fxml", text);
            Assert.Contains("/Subtype/text#2Fplain", text);
            using (var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, pdf.Internals.Catalog.Elements.GetArray("/AF").Elements.Count);
                Assert.Single(pdf.Pages[0].Elements.GetArray("/AF").Elements);
            }
            Assert.Equal(0, Cli.Run(output, "validate", "-cl", "PDF/A-3b").Code);

            // Exit code 4 for -efp with no -ef before it, for an unknown property, and for a MIME
            // type without a slash.
            Assert.Equal(4, Cli.Run(invoice, "convert", "-efp", "desc=x", output).Code);
            Assert.Equal(4, Cli.Run(invoice, "convert", "-ef", data, "-efp", "colour=red", output).Code);
            Assert.Equal(4, Cli.Run(invoice, "convert", "-ef", data, "-efp", "mime=xml", output).Code);
        }

        [Theory]
        [InlineData(null, "PDF 1.4", null, ErrorCategory.Format)]
        [InlineData("2b", "PDF/A-3b", null, ErrorCategory.Metadata)]
        [InlineData("2b", "PDF/A-2u", null, ErrorCategory.Metadata)]
        [InlineData(null, "PDF/A-2b", null, ErrorCategory.OutputIntent)]
        [InlineData("2b", "PDF/A-2b", nameof(UnembeddedFont), ErrorCategory.Font)]
        [InlineData("2u", "PDF/A-2u", nameof(NoToUnicode), ErrorCategory.Unicode)]
        [InlineData("2b", "PDF/A-2b", nameof(JavaScript), ErrorCategory.Action)]
        [InlineData("1b", "PDF/A-1b", nameof(MaskedImage), ErrorCategory.Transparency)]
        [InlineData("1b", "PDF/A-1b", "EmbeddedFile", ErrorCategory.EmbeddedFile)]
        [InlineData(null, "PDF/A-2a", null, ErrorCategory.Structure)]
        public void EachRuleReportsItsBreach(string claim, string conformance, string breach, ErrorCategory category)
        {
            // Only UnembeddedFont returns a value, so it is wrapped. The cast on the last arm
            // gives the switch its type.
            var change = breach switch
            {
                nameof(UnembeddedFont) => pdf => UnembeddedFont(pdf),
                nameof(NoToUnicode) => NoToUnicode,
                nameof(JavaScript) => JavaScript,
                nameof(MaskedImage) => MaskedImage,
                "EmbeddedFile" => pdf => pdf.AddEmbeddedFile("a.txt", new MemoryStream("a"u8.ToArray())),
                _ => (Action<PdfDocument>)null,
            };
            var path = Sample(Path.Combine(Cli.TempDir(), "in.pdf"), claim, change);
            Assert.Contains(Errors(path, conformance), e => e.Category == category);
            if (claim != null && breach != null)
                Assert.Empty(Errors(Sample(path, claim), conformance));
        }

        [Fact]
        public void UnicodeRuleExemptsWhatPdfAExempts()
        {
            var dir = Cli.TempDir();
            List<ValidatorErrorEventArgs> UnicodeErrors(Action<PdfDictionary> change) => Errors(Sample(Path.Combine(dir, "u.pdf"), "2u", pdf =>
            {
                NoToUnicode(pdf);
                change(Resources(pdf, "/Font").Elements.GetDictionary("/F9"));
            }), "PDF/A-2u").Where(e => e.Category == ErrorCategory.Unicode).ToList();
            // A Differences array from code 65: the first name maps code 65, the next 66.
            PdfArray Differences(params string[] names) => new(null, new PdfItem[] { new PdfInteger(65) }.Concat(names.Select(n => new PdfName(n))).ToArray());

            // Each call rebuilds u.pdf. WinAnsi encoding, the non-symbolic flag and known glyph
            // names are exempt. An unknown name like /g123 and StandardEncoding are not.
            Assert.Empty(UnicodeErrors(font => font.Elements.SetName("/Encoding", "/WinAnsiEncoding")));
            Assert.Empty(UnicodeErrors(font => font.Elements.GetDictionary("/FontDescriptor").Elements.SetInteger("/Flags", 32)));
            Assert.Empty(UnicodeErrors(font => font.Elements["/Encoding"] = new PdfDictionary { Elements = { ["/Differences"] = Differences("/eacute", "/A") } }));
            Assert.NotEmpty(UnicodeErrors(font => font.Elements["/Encoding"] = new PdfDictionary { Elements = { ["/Differences"] = Differences("/eacute", "/g123") } }));
            Assert.NotEmpty(UnicodeErrors(font => font.Elements.SetName("/Encoding", "/StandardEncoding")));

            // A WinAnsi font embedded by its maker converts to level u as it is.
            var output = Path.Combine(dir, "out.pdf");
            Assert.Equal(0, Cli.Run(Sample(Path.Combine(dir, "w.pdf"), null, pdf => { NoToUnicode(pdf); Resources(pdf, "/Font").Elements.GetDictionary("/F9").Elements.SetName("/Encoding", "/WinAnsiEncoding"); }),
                "convert", "-cl", "PDF/A-2u", output).Code);
            Assert.Equal(0, Cli.Run(output, "validate", "-cl", "PDF/A-2u").Code);
        }

        [Fact]
        public void EncryptionAndStrictRules()
        {
            var dir = Cli.TempDir();
            var encrypted = Samples.Pdf(Path.Combine(dir, "enc.pdf"), userPassword: "", ownerPassword: "o");
            // An empty user password still counts as encryption.
            Assert.Contains(Errors(encrypted, "PDF/A-2b"), e => e.Category == ErrorCategory.Encryption);

            var path = Sample(Path.Combine(dir, "a.pdf"), "2b");
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(File.ReadAllText(path, Encoding.Latin1).Replace("\">Sample</rdf:li>", "\">Simple</rdf:li>")));
            // The XMP title differs from the information title. The default validation and the
            // non-strict analysis accept this; only the strict analysis reports the title.
            Assert.Empty(Errors(path, "PDF/A-2b"));
            Assert.Empty(Errors(path, "PDF/A-2b", strict: false));
            Assert.Contains(Errors(path, "PDF/A-2b", strict: true), e => e.Message.Contains("Title"));
        }
    }
}
