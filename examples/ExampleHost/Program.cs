/*
 * Loads the exports of NetCdfMSDataReader.dll beside the host through a MEF AssemblyCatalog, one
 * export for each name in ContractNames, and prints each export's metadata. It takes the files
 * from the command-line paths or, when there are none, from the first export's file dialog. Each
 * file is then read in-process through every export: its scans are post-processed and printed,
 * then its conversion details and stream sizes. After that the same file is read through the
 * out-of-process reader server. Every export value is used inside the container's using block, so
 * the container must outlive all reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using WcfRawDataReaderClient;

namespace ExampleHost
{
    /// <summary>
    /// Does the host application's part: loads the plug-in beside it through MEF and runs its jobs
    /// on the files named on the command line, or on those chosen in its file dialog.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The order matters: exports[0], built from the first name, supplies the file dialog when
        /// no paths are given.
        /// </summary>
        public static readonly string[] ContractNames =
        {
            "Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod",
            "Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod"
        };

        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static CompositionContainer Compose()
        {
            return new CompositionContainer(new AssemblyCatalog(Path.Combine(Folder, "NetCdfMSDataReader.dll")));
        }

        /// <summary>
        /// The exports carry their own class as type identity, so they are asked for by contract
        /// name alone.
        /// </summary>
        public static Lazy<object, IDictionary<string, object>> Export(CompositionContainer container, string contractName)
        {
            // Single throws when a contract has no export or more than one. A missing or
            // duplicated plug-in export therefore stops the host before any file is read.
            return container.GetExports<object, IDictionary<string, object>>(contractName).Single();
        }

        [STAThread]
        private static void Main(string[] args)
        {
            using (var container = Compose())
            {
                // ToList resolves both contracts up front. Each Lazy then creates its value once
                // and reuses it for every file.
                var exports = ContractNames.Select(name => Export(container, name)).ToList();
                foreach (var export in exports)
                {
                    // MEF adds ExportTypeIdentity to every export's metadata. It is left out so
                    // that only the plug-in's own keys print.
                    Console.WriteLine("Export: " + string.Join(", ", export.Metadata.Where(m => m.Key != "ExportTypeIdentity").Select(m => m.Key + " = " + m.Value)));
                }

                // Command-line paths get an empty name and empty parameters in the same dictionary
                // shape as the dialog's result. Both sources are then read by the "path" and
                // "parameters" keys. The dialog gets no parent window.
                var files = args.Length > 0
                    ? args.Select(path => ImportExportHelper.ImportedFile(path, string.Empty, new byte[0])).ToList()
                    : ((IGenericDataReader)exports[0].Value).OpenFiles(null).ToList();
                // An empty choice only prints this message; the loop below then has nothing to do.
                if (files.Count == 0)
                {
                    Console.WriteLine("No file was chosen.");
                }

                foreach (var file in files)
                {
                    var path = file.Get<string>("path");
                    var parameters = file.Get<byte[]>("parameters");
                    foreach (var export in exports)
                    {
                        Console.WriteLine("{0} through {1}:", path, export.Metadata["MethodIdentifier"]);
                        // Only InvalidOperationException is caught, so one export failing on a
                        // file still lets the other exports and the remote read run. Any other
                        // exception ends the program.
                        try
                        {
                            Read((IGenericDataReader)export.Value, path, parameters);
                        }
                        catch (InvalidOperationException ex)
                        {
                            Console.WriteLine("  " + ex.Message);
                        }
                    }

                    Console.WriteLine("{0} through the reader server:", path);
                    try
                    {
                        // Only a server that fails to start is caught here. Any other error from
                        // the remote read ends the program.
                        ReadRemote(path, parameters);
                    }
                    catch (RemoteServerFaileToStartException ex)
                    {
                        Console.WriteLine("  " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the scans until ReadNextScan gives null, then asks for conversion details while
        /// the reader is still open. Streams is called only after the reader is disposed, and each
        /// stream is disposed right after its length is printed.
        /// </summary>
        private static void Read(IGenericDataReader plugIn, string path, byte[] parameters)
        {
            using (var reader = plugIn.CreateReader(path, parameters))
            {
                IDictionary<string, object> scan;
                while ((scan = plugIn.ReadNextScan(reader)) != null)
                {
                    Print(plugIn.PostProcessMSMethods(reader, scan));
                }
                Console.WriteLine("  " + plugIn.GetConversionDetails(reader));
            }
            foreach (var stream in plugIn.Streams(path))
            {
                using (stream)
                {
                    Console.WriteLine("  stream of {0} bytes", stream.Length);
                }
            }
        }

        /// <summary>
        /// Keeps the first scan so it can be post-processed after the read loop. The server
        /// executable is looked for in the host's own folder.
        /// </summary>
        private static void ReadRemote(string path, byte[] parameters)
        {
            using (var reader = new ApplicationSideReader(path, parameters, new FileInfo(Path.Combine(Folder, "RemoteSideReaderServer.exe"))))
            {
                IDictionary<string, object> scan, first = null;
                while ((scan = reader.TryReadNext()) != null)
                {
                    Print(scan);
                    // The first non-null scan stays here; later scans do not replace it.
                    first = first ?? scan;
                }
                Console.WriteLine("  preview: " + string.Join(", ", reader.PreviewFile(path).Select(p => p.Key + " = " + p.Value)));
                if (first != null)
                {
                    var processed = reader.PostProcessMS(first);
                    Console.WriteLine("  post-processed: {0} points at {1} s", processed.Get<float[]>("masses").Length, processed.Get<TimeSpan>("retentionTime").TotalSeconds);
                }
                Console.WriteLine("  " + reader.GetConversionDetails());
            }
        }

        /// <summary>
        /// The scan must hold a non-empty masses array, since its first and last entries are
        /// printed. Other keys that are absent print as their default values through Get.
        /// </summary>
        private static void Print(IDictionary<string, object> scan)
        {
            var masses = scan.Get<float[]>("masses");
            Console.WriteLine(
                "  scan {0}: {1} s, {2}%, {3}, {4} points, masses {5} to {6}",
                scan.Get<int>("scanNumber"),
                scan.Get<TimeSpan>("retentionTime").TotalSeconds,
                scan.Get<int>("percentComplete"),
                scan.Get<object>("polarity"),
                masses.Length,
                masses[0],
                masses[masses.Length - 1]);
        }
    }
}
