/*
 * Provides the help text and argument parsing shared by the import and import-archive commands.
 * The three StringBuilder properties describe the fit, auto and page mappings, and the commands
 * append them to their own Options text. ParseFit, ParseAuto and ParsePage each turn the tokens
 * that follow a mapping keyword into a ShrinkToFit, Auto or ShrinkToPage mapping. Each parser
 * reads the queue until it is empty, so it must be called last. Each returns a mapping with only
 * the options it saw set, leaving the rest at the mapping's own defaults.
 */
using System.Collections.Generic;
using PdfTools.Geometry.Units;
using PdfTools.Image2Pdf;

namespace PdfTools.Shell.Commands.Image2Pdf
{
    /// <summary>
    /// Base class of the image commands; its constructor passes the group title to CommandGroup.
    /// </summary>
    class ImportCommands : CommandGroup
    {
        public ImportCommands() : base("Image to PDF Commands") { }


        #region Option Definitions

        #region FitOptions

        /// <summary>
        /// Returns a fresh builder on every get, so a caller may append to or change the result
        /// without affecting later calls.
        /// </summary>
        public System.Text.StringBuilder FitOptions
        {
            get
            {
                var fitOptions = new System.Text.StringBuilder();
                fitOptions.AppendLine("Scale Image to Fit Page:");
                fitOptions.AppendLine("  By default, oversized images are shrunk to fit the page while smaller images remain unchanged");
                fitOptions.AppendLine("  Images are always scaled proportionally");
                fitOptions.AppendLine("  Usage: fit [<mapping_options>]");
                fitOptions.AppendLine("    -ps [<w> <h>|<s>]      Page size");
                fitOptions.AppendLine("                           Values: <w>: Width of the page");
                fitOptions.AppendLine("                                   <h>: Height of the page");
                fitOptions.AppendLine("                           Example: -ps 595pt 842pt");
                fitOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");
                fitOptions.AppendLine("                                   <s>: Predefined paper size");
                fitOptions.AppendLine("                           Allowed paper sizes: a3, a4, a5, letter, legal");
                fitOptions.AppendLine("                           Default: a4");
                fitOptions.AppendLine("    -pm <l> [<b> <r> <t>]  Page margin");
                fitOptions.AppendLine("                           Values: <l>: Left margin");
                fitOptions.AppendLine("                                   <b>: Bottom margin");
                fitOptions.AppendLine("                                   <r>: Right margin");
                fitOptions.AppendLine("                                   <t>: Top margin");
                fitOptions.AppendLine("                           Default: 20mm");
                fitOptions.AppendLine("                           Examples: -pm 10mm 15mm 10mm 8mm");
                fitOptions.AppendLine("                                     -pm 8pt, margin is 8pt on all sides");
                fitOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");
                fitOptions.AppendLine("    -ff                    Scale all images to fit page size (including enlarging smaller images)");

                return fitOptions;
            }
        }

        #endregion

        #region AutoOptions

        /// <summary>
        /// Help for auto mode; its options are -mps and -dpm rather than -ps and -pm, matching the
        /// cases in ParseAuto.
        /// </summary>
        public System.Text.StringBuilder AutoOptions
        {
            get
            {
                var autoOptions = new System.Text.StringBuilder();
                autoOptions.AppendLine("Page Size Matches Image:");
                autoOptions.AppendLine("  Creates PDF pages that match each image's dimensions");
                autoOptions.AppendLine("  Oversized images are shrunk proportionally to fit maximum page limits");
                autoOptions.AppendLine("  Usage: auto [<mapping_options>]");
                autoOptions.AppendLine("    -mps [<w> <h>|<s>]     Maximum page size");
                autoOptions.AppendLine("                           Values: <w>: Width of the page");
                autoOptions.AppendLine("                                   <h>: Height of the page");
                autoOptions.AppendLine("                           Example: -mps 595pt 842pt");
                autoOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");
                autoOptions.AppendLine("                                   <s>: Predefined paper size");
                autoOptions.AppendLine("                           Allowed paper sizes: a3, a4, a5, letter, legal");
                autoOptions.AppendLine("                           Default: a4");
                autoOptions.AppendLine("    -dpm <l> [<b> <r> <t>] Default page margin");
                autoOptions.AppendLine("                           Values: <l>: Left margin");
                autoOptions.AppendLine("                                   <b>: Bottom margin");
                autoOptions.AppendLine("                                   <r>: Right margin");
                autoOptions.AppendLine("                                   <t>: Top margin");
                autoOptions.AppendLine("                           Default: 20mm");
                autoOptions.AppendLine("                           Examples: -dpm 10mm 15mm 10mm 8mm");
                autoOptions.AppendLine("                                     -dpm 8pt, margin is 8pt on all sides");
                autoOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");

                return autoOptions;
            }
        }
        #endregion

        #region PageOptions

        /// <summary>
        /// Help for page mode; the option text matches fit except that there is no -ff.
        /// </summary>
        public System.Text.StringBuilder PageOptions
        {
            get
            {
                var pageOptions = new System.Text.StringBuilder();
                pageOptions.AppendLine("Automatic Page Orientation:");
                pageOptions.AppendLine("  Selects portrait or landscape based on image proportions");
                pageOptions.AppendLine("  Oversized images are scaled down proportionally");
                pageOptions.AppendLine("  Usage: page [<mapping_options>]");
                pageOptions.AppendLine("    -ps [<w> <h>|<s>]      Page size");
                pageOptions.AppendLine("                           Values: <w>: Width of the page");
                pageOptions.AppendLine("                                   <h>: Height of the page");
                pageOptions.AppendLine("                           Example: -ps 595pt 842pt");
                pageOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");
                pageOptions.AppendLine("                                   <s>: Predefined paper size");
                pageOptions.AppendLine("                           Allowed paper sizes: a3, a4, a5, letter, legal");
                pageOptions.AppendLine("                           Default: a4");
                pageOptions.AppendLine("    -pm <l> [<b> <r> <t>]  Page margin");
                pageOptions.AppendLine("                           Values: <l>: Left margin");
                pageOptions.AppendLine("                                   <b>: Bottom margin");
                pageOptions.AppendLine("                                   <r>: Right margin");
                pageOptions.AppendLine("                                   <t>: Top margin");
                pageOptions.AppendLine("                           Default: 20mm");
                pageOptions.AppendLine("                           Examples: -pm 10mm 15mm 10mm 8mm");
                pageOptions.AppendLine("                                     -pm 8pt, margin is 8pt on all sides");
                pageOptions.AppendLine("                           Allowed units: pt, in, mm, cm, m");

                return pageOptions;
            }
        }
        #endregion

        #endregion


        /// <summary>
        /// Consumes every token left in the queue. Recognised options are -ps, -pm and -ff; any
        /// other token falls through the switch and is discarded without error, and a repeated
        /// option overwrites the earlier value.
        /// </summary>
        public ShrinkToFit ParseFit(Queue<string> args)
        {
            ShrinkToFit fit = new ShrinkToFit();
            while (args.TryDequeue(out string arg))
            {
                switch (arg)
                {
                    case "-ps":
                        if (!args.TryDequeue(out string s))
                        {
                            throw new System.ArgumentException("Required parameter for page size is missing.");
                        }
                        // A second size value is taken only when a next token exists and does not
                        // start with '-'; otherwise s alone is given to Size.Parse. Example: -ps
                        // 595pt 842pt gives width 595pt and height 842pt, while -ps a4 -ff parses
                        // "a4" and leaves -ff for the next iteration.
                        if (args.TryPeek(out string s2) && !s2.StartsWith('-'))
                        {
                            // Removes the peeked height from the queue; s2 already holds its text.
                            _ = args.Dequeue();
                            fit.PageSize = Size.FromLengths(Length.Parse(s), Length.Parse(s2));
                        }
                        else
                        {
                            fit.PageSize = Size.Parse(s);
                        }
                        break;

                    case "-pm":
                        if (!args.TryDequeue(out string l))
                        {
                            throw new System.ArgumentException("Required left page margin parameter <l> is missing.");
                        }
                        // Same rule as -ps: a non-dash token after <l> selects the four-value
                        // form, which then requires <r> and <t>; those two are dequeued without
                        // the dash test. So -pm 10mm 5mm at the end of the queue throws for the
                        // missing <r>.
                        if (args.TryPeek(out string _) && !args.Peek().StartsWith("-"))
                        {
                            var b = args.Dequeue();
                            if (!args.TryDequeue(out string r))
                            {
                                throw new System.ArgumentException("Required right page margin parameter <r> is missing.");
                            }
                            if (!args.TryDequeue(out string t))
                            {
                                throw new System.ArgumentException("Required top page margin parameter <t> is missing.");
                            }
                            // The four values are rejoined with spaces in the order left, bottom,
                            // right, top; e.g. -pm 10mm 15mm 10mm 8mm becomes "10mm 15mm 10mm 8mm"
                            // for Margin.Parse.
                            fit.PageMargin = Margin.Parse($"{l} {b} {r} {t}");
                        }
                        else
                        {
                            // A single length, e.g. -pm 8pt, is passed to Margin.FromLength; the
                            // help text describes this as the same margin on every side.
                            fit.PageMargin = Margin.FromLength(Length.Parse(l));
                        }
                        break;

                    case "-ff":
                        // A flag with no value; it can only set ForceFit to true, never back to
                        // false.
                        fit.ForceFit = true;
                        break;
                }    
            }
            return fit;
        }
        

        /// <summary>
        /// Same pattern as ParseFit for the auto mapping: it empties the queue, ignores unknown
        /// tokens, and sets MaxPageSize from -mps and DefaultPageMargin from -dpm; there is no
        /// force flag.
        /// </summary>
        public Auto ParseAuto(Queue<string> args)
        {
            var auto = new Auto();
            while (args.TryDequeue(out string arg))
            {
                switch (arg)
                {
                    case "-mps":
                        if (!args.TryDequeue(out string s))
                        {
                            throw new System.ArgumentException("Required parameter for maximum page size is missing.");
                        }
                        // The next token is dequeued inline as the height only when it does not
                        // start with '-'; e.g. -mps 210mm 297mm sets both lengths, while -mps a3
                        // goes through Size.Parse.
                        if (args.TryPeek(out string _) && !args.Peek().StartsWith('-'))
                        {
                            auto.MaxPageSize = Size.FromLengths(Length.Parse(s), Length.Parse(args.Dequeue()));
                        }
                        else
                        {
                            auto.MaxPageSize = Size.Parse(s);
                        }
                        break;

                    case "-dpm":
                        if (!args.TryDequeue(out string l))
                        {
                            throw new System.ArgumentException("Required language parameter <l> is missing.");
                        }
                        // Four-value form as in ParseFit's -pm: the next non-dash token is <b>,
                        // and <r> and <t> must then follow.
                        if (args.TryPeek(out string _) && !args.Peek().StartsWith("-"))
                        {
                            var b = args.Dequeue();
                            if (!args.TryDequeue(out string r))
                            {
                                throw new System.ArgumentException("Required default right page margin parameter <r> is missing.");
                            }
                            if (!args.TryDequeue(out string t))
                            {
                                throw new System.ArgumentException("Required default top page margin parameter <t> is missing.");
                            }
                            auto.DefaultPageMargin = Margin.Parse($"{l} {b} {r} {t}");
                        }
                        else
                        {
                            // Single value: passed to Margin.FromLength just as a single -pm value
                            // is.
                            auto.DefaultPageMargin = Margin.FromLength(Length.Parse(l));
                        }
                        break;
                }
            }
            return auto;
        }

        /// <summary>
        /// Same parsing as ParseFit without -ff, producing a ShrinkToPage mapping; it empties the
        /// queue and discards unrecognised tokens.
        /// </summary>
        public ShrinkToPage ParsePage(Queue<string> args)
        {
            var page = new ShrinkToPage();
            while (args.TryDequeue(out string arg))
            {
                switch (arg)
                {
                    case "-ps":
                        if (!args.TryDequeue(out string s))
                        {
                            throw new System.ArgumentException("Required parameter for page size is missing.");
                        }
                        // A token that starts with '-' is never taken as the height, so it is left
                        // in the queue to be read as the next option.
                        if (args.TryPeek(out string _) && !args.Peek().StartsWith('-'))
                        {
                            page.PageSize = Size.FromLengths(Length.Parse(s), Length.Parse(args.Dequeue()));
                        }
                        else
                        {
                            page.PageSize = Size.Parse(s);
                        }
                        break;

                    case "-pm":
                        if (!args.TryDequeue(out string l))
                        {
                            throw new System.ArgumentException("Required language parameter <l> is missing.");
                        }
                        // Four-value margin as in ParseFit; a missing <r> or <t> throws after <l>
                        // and <b> have already been removed from the queue.
                        if (args.TryPeek(out string _) && !args.Peek().StartsWith("-"))
                        {
                            var b = args.Dequeue();
                            if (!args.TryDequeue(out string r))
                            {
                                throw new System.ArgumentException("Required right page margin parameter <r> is missing.");
                            }
                            if (!args.TryDequeue(out string t))
                            {
                                throw new System.ArgumentException("Required top page margin parameter <t> is missing.");
                            }
                            page.PageMargin = Margin.Parse($"{l} {b} {r} {t}");
                        }
                        else
                        {
                            page.PageMargin = Margin.FromLength(Length.Parse(l));
                        }
                        break;
                }
            }
            return page;
        }


    }
}
