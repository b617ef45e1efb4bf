using PdfTools.Pdf;
using PdfTools.Shell.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;

namespace PdfTools.Shell
{
    class Program
    {
        [RequiresAssemblyFiles("Calls System.Reflection.Assembly.Location")]
        static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unspecified";
            var cmdRoot = new Commands.Commands("pdf", $"Pdf Tools SDK Shell Tool. \nVersion: {version} (based on Pdf Tools SDK version: {Sdk.Version}).")
            {
                new Commands.Image2Pdf.ImportCommands()
                {
                    new Commands.Image2Pdf.Import(),
                    new Commands.Image2Pdf.ImportArchive()
                },
                new Commands.Pdf2Pdf.Pdf2PdfCommands()
                {
                    new Commands.Pdf2Pdf.Validate(),
                    new Commands.Pdf2Pdf.ClaimedConformance(),
                    new Commands.Pdf2Pdf.Convert()
                },
                new Commands.Optimization.OptimizationCommands()
                {
                    new Commands.Optimization.OptimizeWeb(),
                    new Commands.Optimization.OptimizeArchive(),
                    new Commands.Optimization.OptimizePrint(),
                    new Commands.Optimization.OptimizeMinimal(),
                    new Commands.Optimization.OptimizeMrc(),
                },
                new Commands.Security.SecurityCommands()
                {
                     new Commands.Security.ValidateSignatures(),
                     new Commands.Security.SignBuiltin(),
                     new Commands.Security.SignPkcs11(),
                     new Commands.Security.TimestampBuiltin(),
                     new Commands.Security.TimestampPkcs11(),
                     new Commands.Security.CertifyBuiltin(),
                     new Commands.Security.CertifyPkcs11(),
                     new Commands.Security.ListSignatureFields(),
                     new Commands.Security.AddSignatureField(),
                     new Commands.Security.ProcessSignatures()
                },
                new Commands.Renderer.RendererCommands()
                {
                    new Commands.Renderer.RenderFax(),
                    new Commands.Renderer.RenderArchive(),
                    new Commands.Renderer.RenderViewing()
                },
                new Commands.Assemble.AssembleCommands()
                {
                    new Commands.Assemble.Merge(),
                    new Commands.Assemble.Split()
                }
            };

            try
            {
                var queue = new Queue<string>(args);

                System.Diagnostics.Stopwatch stopwatch = null;
                // Only a leading "-time" is recognised; the same flag placed later stays in the
                // queue and reaches the argument parser.
                if (queue.TryPeek(out string arg) && string.Equals(arg, "-time", StringComparison.OrdinalIgnoreCase))
                {
                    queue.Dequeue();
                    stopwatch = System.Diagnostics.Stopwatch.StartNew();
                }

                // The State is disposed when Main returns, and this also covers every exception
                // caught below, so each open input and output document and stream is closed.
                using var state = new State();
                
                // Execute takes the root name and the remaining queue; any leading "-time" flag
                // has already been removed from the queue.
                int result = cmdRoot.Execute(cmdRoot.Name, queue, state);

                if (stopwatch != null)
                {
                    stopwatch.Stop();
                    Console.WriteLine($"Elapsed time [ms] for conversion: {stopwatch.ElapsedMilliseconds}");
                }
                return result;
            }
            catch (CorruptException ce)
            {
                WriteException(ce);
                return (int)ReturnCode.InputError;
            }
            catch (FileNotFoundException fe)
            {
                WriteException(fe);
                return (int)ReturnCode.InputError;
            }
            catch (ArgumentException ae)
            {
                WriteException(ae);
                Console.Error.Write(Commands.Help.GetUsage(cmdRoot));
                return (int)ReturnCode.ArgsError;
            }
            catch (FormatException fe)
            {
                WriteException(fe);
                return (int)ReturnCode.ArgsError;
            }
            catch (Pdf.PasswordException pwe)
            {
                WriteException(pwe);
                return (int)ReturnCode.PasswordError;
            }
            catch(LicenseException le)
            {
                WriteException(le);
                return (int)ReturnCode.LicenseError;
            }
            catch (ProcessingException pe)
            {
                WriteException(pe);
                return (int)ReturnCode.ProcessingError;
            }
            catch (Exception e)
            {
                WriteException(e);
                return (int)ReturnCode.ProcessingError;
            }
        }

        /// <summary>
        /// Writes the message of the exception and of each inner exception on a single line,
        /// separated by spaces, so the root cause is visible as well.
        /// </summary>
        static void WriteException(Exception ex)
        {         
            var e = ex;
            do
            {
                Console.Error.Write(e.Message);
                e = e.InnerException;
                if (e != null)
                {
                    Console.Error.Write(" ");
                }
                else
                {
                    Console.Error.WriteLine();
                    return;
                }
            } while (e != null);
        }
    }
}
