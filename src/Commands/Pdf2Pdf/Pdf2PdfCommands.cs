/*
 * Base class for the PDF to PDF/A commands, which supplies the group title, a shared CSV
 * configuration and a helper that turns validator errors into CSV records. Validator_PrintError
 * writes one record per error into the StringWriter held in the tuple's second item. It uses the
 * first item as the fallback file name and the third as the phase label.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using PdfTools.Pdf;
using PdfTools.PdfA.Conversion;
using PdfTools.PdfA.Validation;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    /* 
     * PDF to PDF/A commands
     */
    class Pdf2PdfCommands : CommandGroup
    {
        public Pdf2PdfCommands() : base("PDF to PDF/A Commands")
        {
        }

        /// <summary>
        /// Prints a PDF verification error a message as a record into a csv report.
        /// </summary>
        /// <param name="sender">instance of the CSV writer for reporting purposed</param>
        /// <param name="e">error</param>
        internal static void Validator_PrintError(Tuple<string, StringWriter, string> sender, ValidatorErrorEventArgs e)
        {
            // leaveOpen keeps the StringWriter usable for later records, since each error creates
            // and disposes its own CsvWriter.
            using (CsvHelper.CsvWriter csv = new CsvHelper.CsvWriter(sender.Item2, CsvConfig, leaveOpen: true))
            {
                csv.WriteField("E");
                csv.WriteField(sender.Item3);
                csv.WriteField(e.DataPart ?? sender.Item1);
                csv.WriteField(e.Message, shouldQuote: true);
                csv.WriteField(e.Category);
                string? context = e.Context;
                if (e.PageNo > 0)
                {
                    if (String.IsNullOrEmpty(e.Context))
                    {
                        context = $"page {e.PageNo}";
                    }
                    else if (e.Context.EndsWith(" page") || e.Context == "page")
                    {
                        context += $" {e.PageNo}";
                    }
                    else
                    {
                        context += $" on page {e.PageNo}";
                    }
                }
                // Context "font" on page 2 in object 15 becomes "font on page 2 in object 15".
                // With no context and no page, the result is just "object 15".
                if (e.ObjectNo > 0)
                {
                    if (String.IsNullOrEmpty(context))
                    {
                        context = $"object {e.ObjectNo}";
                    }
                    else
                    {
                        context += $" in object {e.ObjectNo}";
                    }
                }
                csv.WriteField(context);
                csv.NextRecord();
            }
        }

        /// <summary>
        /// Fields are separated by comma and space under the invariant culture, and the
        /// configuration is shared by validator and conversion records so both use the same column
        /// layout.
        /// </summary>
        protected static CsvConfiguration CsvConfig { get; } = new CsvConfiguration(CultureInfo.InvariantCulture)
            { Encoding = Console.OutputEncoding, Delimiter = ", " };
    }
}
