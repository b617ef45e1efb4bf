/*
 * Embeds files into a converter and keeps every stream it opens until it is disposed. EmbedFile
 * gets a local or remote stream from the StreamProvider, records it and passes it with the file's
 * metadata to the converter. Dispose must come after the conversion has read the streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfTools.Pdf;
using PdfTools.PdfA.Conversion;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{

    class EmbeddedFileManager : IDisposable
    {
        private readonly StreamProvider _streamProvider;
        private readonly List<Stream> _streams = new();

        public EmbeddedFileManager(StreamProvider streamProvider)
        {
            _streamProvider = streamProvider ?? throw new ArgumentNullException(nameof(streamProvider));
        }

        public void EmbedFile(Converter converter, EmbeddedFile embeddedFile)
        {
            // Open the stream (local or remote)
            var stream = _streamProvider.GetStream(embeddedFile);

            // The stream is recorded before AddAssociatedFile, so Dispose still closes it if that
            // call throws.
            _streams.Add(stream);
            
            // Add the associated file
            converter.AddAssociatedFile(stream, embeddedFile.Name, embeddedFile.Associate,
                embeddedFile.Relationship, embeddedFile.MimeType, embeddedFile.Description, embeddedFile.ModificationDate);
        }

        public void Dispose()
        {
            // Dispose of all streams
            foreach (var s in _streams)
            {
                s.Dispose();
            }
            // Clearing the list makes a second Dispose call do nothing instead of disposing the
            // same streams again.
            _streams.Clear();
        }
    }
}
