/*
 * Prints a report of the signature fields in every input PDF. Execute rejects any argument, fills
 * one text block per document in parallel, then writes the blocks to the console in input order,
 * each followed by a blank line. The Print overloads add a heading for each field kind and
 * delegate to layered PrintFields overloads. These print common field data first, then name, date
 * and revision for signed fields, then location, reason and contact info for signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTools.Pdf;

namespace PdfTools.Shell.Commands.Security
{
    class ListSignatureFields : SecurityCommands, ICommand
    {
        public string Name { get { return "list-signature-fields"; } }
        public string Description { get { return "List signature fields of a PDF document"; } }
        public string Options { get { return ""; } }
        public List<string> Usages => new() { "" };

        public int Execute(string cmdName, Queue<string> args, State state)
        {
            // Any leftover argument is an error, and the message lists all of them separated by
            // commas.
            if (args.Any())
                throw new ArgumentException($"There are too many arguments for command 'list-signature-fields': {String.Join(", ", args)}.");

            StateUpdater.SetInputPdfs(state);
            StateUpdater.CreateOutputPdfs(state, state.InputPdfs.Count);

            // Each document gets its own builder so parallel iterations never write to shared
            // text; the array keeps the documents in input order.
            var signatureFieldInfoList = new StringBuilder[state.InputPdfs.Count];
            Parallel.For(0, state.InputPdfs.Count, i =>
            {
                var sb = new StringBuilder();
                signatureFieldInfoList[i] = sb;

                // A missing document or field collection leaves the builder empty, so that
                // document produces just a blank line.
                var sigs = state.InputPdfs[i].Document?.SignatureFields;
                if (sigs != null)
                {
                    foreach (var field in sigs)
                    {
                        switch(field)
                        {
                            case DocumentSignature signature:
                                Print(signature, sb);
                                break;
                            case CertificationSignature signature:
                                Print(signature, sb);
                                break;
                            case DocumentTimestamp signature:
                                Print(signature, sb);
                                break;
                            case UnsignedSignatureField signature:
                                Print(signature, sb);
                                break;
                            // Fields of any other type add nothing to the report.
                            default:
                                break;
                        }
                    }
                }
            });

            // Printing starts only after Parallel.For has returned, so every builder is complete
            // and one thread writes to the console.
            foreach (var item in signatureFieldInfoList)
            {
                Console.Write(item.ToString());
                Console.WriteLine();
            }

            return (int)ReturnCode.Success;
        }

        private static void PrintFields(SignatureField field, StringBuilder sb)
        {
            sb.AppendLine($"  - Field name   : {field.FieldName}");
            sb.AppendLine($"  - Page no      : {field.PageNumber}");
            // Coordinates print as [left bottom right top]; a field without a bounding box shows
            // none.
            string box = field.BoundingBox != null ?
                $"[{field.BoundingBox.Value.Left} {field.BoundingBox.Value.Bottom} {field.BoundingBox.Value.Right} {field.BoundingBox.Value.Top}]" : "none";
            sb.AppendLine($"  - Bounding Box : {box}");
        }

        private static void Print(UnsignedSignatureField field, StringBuilder sb)
        {
            sb.AppendLine("Signature Field:");
            PrintFields(field, sb);
        }

        private static void Print(DocumentSignature signature, StringBuilder sb)
        {
            sb.AppendLine("Document Signature:");
            PrintFields(signature, sb);
        }

        private static void PrintFields(SignedSignatureField signature, StringBuilder sb)
        {
            // The cast selects the SignatureField overload; without it, the call would resolve to
            // this same method and recurse.
            PrintFields((SignatureField)signature, sb);
            sb.AppendLine($"  - Name         : {signature.Name}");
            // The "u" format gives the universal sortable pattern yyyy-MM-dd HH:mm:ssZ; a missing
            // date prints as an empty value.
            string date = signature.Date != null ? signature.Date.Value.ToString("u") : "";
            sb.AppendLine($"  - Date         : {date}");

            // REVISION
            var revision = signature.Revision;
            long eofOffset = 0;
            // The revision is written to a memory stream only to measure it: the number of bytes
            // written is reported as that revision's end-of-file offset.
            using (var memStream = new System.IO.MemoryStream())
            {
                revision.Write(memStream);
                eofOffset = memStream.Length;
            }
            string revisionStatus = revision.IsLatest ? "latest" : "intermediate";
            sb.AppendLine($"  - Revision     : {revisionStatus}, end of file={eofOffset}");
        }

        private static void PrintFields(Signature signature, StringBuilder sb)
        {
            // The cast avoids recursing into this overload and adds the signed-field lines before
            // the signature-only ones.
            PrintFields((SignedSignatureField)signature, sb);
            sb.AppendLine($"  - Location     : {signature.Location}");
            sb.AppendLine($"  - Reason       : {signature.Reason}");
            sb.AppendLine($"  - Contact info : {signature.ContactInfo}");
        }

        private static void Print(CertificationSignature signature, StringBuilder sb)
        {
            sb.AppendLine("Certification Signature:");
            // Overload resolution picks the most specific PrintFields overload the argument
            // converts to; the permissions line comes after all the field lines.
            PrintFields(signature, sb);
            sb.AppendLine($"  - Permissions  : {signature.Permissions}");
        }

        private static void Print(DocumentTimestamp signature, StringBuilder sb)
        {
            sb.AppendLine("Document Timestamp Signature:");
            // The cast chooses the signed-field overload, so a timestamp shows name, date and
            // revision but no location, reason or contact lines.
            PrintFields((SignedSignatureField)signature, sb);
        }
    }
}
