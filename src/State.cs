using PdfTools.Image;
using PdfTools.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfTools.Shell
{
    /// <summary>
    /// Holds everything one chained run passes between commands. Outputs of one command become the
    /// inputs of the next, and Dispose releases whatever is still open at the end.
    /// </summary>
    public class State : IDisposable
    {
        public string OutPath { get; set; }
        public string Pattern { get; set; }
        public List<PdfDocument> InputPdfs { get; set; } = new List<PdfDocument>();
        public List<ImageDocument> InputImages { get; set; } = new List<ImageDocument>();
        /// <summary>
        /// A fresh DocumentList is built on each access, and image entries whose Document is null
        /// are skipped.
        /// </summary>
        public DocumentList InImages
        {
            get
            {
                var documentList = new DocumentList();
                foreach (var inputImage in InputImages.Where(x => x.Document != null).Select(x => x.Document))
                {
                    documentList.Add(inputImage);
                }
                return documentList;
            }
        }
        /// <summary>
        /// Item1 is the input path and Item2 is the password, which stays null when none is needed.
        /// </summary>
        public List<Tuple<string, string>> InPathsPwd { get; set; } = new List<Tuple<string, string>>();  // <path, upw>
        /// <summary>
        /// The key is the output index, which matches the input index for one-to-one commands.
        /// </summary>
        public ConcurrentDictionary<int, PdfDocument> OutputPdfs { get; set; } = new ConcurrentDictionary<int, PdfDocument>();
        /// <summary>
        /// The outer key is the document index and the inner key is the zero-based page index. TIFF
        /// output always uses inner key 0 only.
        /// </summary>
        public ConcurrentDictionary<int, ConcurrentDictionary<int, ImageDocument>> OutputImages { get; set; } = new ConcurrentDictionary<int, ConcurrentDictionary<int, ImageDocument>>();
        public OutputOptions OutputOptions { get; set; } = null;
        public bool IsVerbose { get; set; } = false;

        public void Dispose()
        {
            InputPdfs.ForEach(x => x?.Dispose());
            InputImages.ForEach(x => x?.Dispose());
            foreach (var outputPdf in OutputPdfs)
            {
                outputPdf.Value?.Dispose();
            }
            foreach (var outputImage in OutputImages.SelectMany(x => x.Value))
            {
                outputImage.Value?.Dispose();
            }
        }

        public class GenericDocument<T> : IDisposable where T : IDisposable
        {
            public Stream Stream { get; set; }
            public T Document { get; set; }

            public bool KeepAlive { get; set; } = false;

            /// <summary>
            /// FileMode.Create truncates any existing file at this path.
            /// </summary>
            protected void CreateBase(string path)
            {
                Stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
            }
            public GenericDocument(Stream str, T doc = default)
            {
                Stream = str;
                Document = doc;
            }
            public GenericDocument(string path, T doc = default)
            {
                Stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                Document = doc;
            }
            public GenericDocument() { }

            /// <summary>
            /// With KeepAlive set, the first Dispose only clears the flag and returns, and a second
            /// Dispose really releases the document. This lets an object appear in two lists
            /// without being disposed twice.
            /// </summary>
            public void Dispose()
            {
                if (KeepAlive)
                {
                    // Some documents are still in use and need to be kept alive
                    KeepAlive = false;
                    return;
                }
                // The document is disposed before its stream because it reads from or writes to
                // that stream.
                Document?.Dispose();
                Stream?.Dispose();
            }
        }

        public sealed class PdfDocument : GenericDocument<Pdf.Document>
        {
            private PdfDocument(string path) : base(path) { }
            private PdfDocument(Stream str) : base(str) { }
            /// <summary>
            /// Stream.Null is only a placeholder. Create then replaces it through CreateBase with a
            /// real file stream.
            /// </summary>
            private PdfDocument() : base(Stream.Null) { }
            public static PdfDocument Create(string path)
            {               
                var doc = new PdfDocument();
                doc.CreateBase(path);
                return doc;
            }
            public static PdfDocument Open(string path, string password)
            {
                var doc = new PdfDocument(path);
                try
                {
                    doc.Document = Pdf.Document.Open(doc.Stream, password);
                }
                catch
                {
                    // The stream opened above is released when the open fails.
                    doc.Dispose();
                    throw;
                }
                return doc;
            }
            public static PdfDocument CreateInMemory()
            {
                return new PdfDocument(new MemoryStream());
            }
        }

        public sealed class ImageDocument : GenericDocument<Image.Document>
        {
            private ImageDocument(string path) : base(path) { }
            private ImageDocument(Stream str) : base(str) { }
            private ImageDocument() : base(Stream.Null) { }
            public static ImageDocument Open(string path)
            {
                var doc = new ImageDocument(path);
                try
                {
                    doc.Document = Image.Document.Open(doc.Stream);
                }
                catch
                {
                    // The stream opened above is released when the open fails.
                    doc.Dispose();
                    throw;
                }
                return doc;
            }
            public static ImageDocument Create(string path)
            {
                var doc = new ImageDocument();
                doc.CreateBase(path);
                return doc;
            }
            public static ImageDocument CreateInMemory()
            {
                return new ImageDocument(new MemoryStream());
            }


        }
    }
}
