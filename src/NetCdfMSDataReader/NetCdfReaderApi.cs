/*
 * Adapts NetCdfDataReader to the generic data-reader interface. OpenFiles lets the user pick
 * files, CreateReader opens one, and ReadNextScan pulls formatted scans until it returns null.
 * Both post-processing hooks return their input unchanged. CreateReader stores the trimmed
 * ionization mode of the most recently created reader in a field, and GetConversionDetails reports
 * that field whichever reader is passed in, so the details reflect the last file opened on this
 * instance.
 */
using System;
using System.IO;
using System.Windows.Forms;
using nonlinear.wcfrawdatareaderservice;

namespace NetCdfMSDataReader
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using WcfRawDataReaderClient;

    public class NetCdfReaderApi : IGenericDataReader
    {
        /// <summary>
        /// An empty value means GetConversionDetails adds no message.
        /// </summary>
        private string ionizationMode = string.Empty;

        public IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent)
        {
            using (var dialog = new OpenFileDialog
            {
                Title = Properties.Resources.SelectFilesDialogTitle,
                 Multiselect = true,
                  SupportMultiDottedExtensions = true,
                   Filter = Properties.Resources.SelectFilesDialogFilter
            })
            {
                // Cancelling returns an empty array rather than null.
                if (dialog.ShowDialog(parent) == DialogResult.OK)
                {
                    // FileNames is read while the dialog is still alive, and the lazy Select later
                    // runs over that array after the dialog is disposed.
                    return dialog.FileNames.Select(f => ImportExportHelper.ImportedFile(f, string.Empty, new byte[0]));
                }
            }

            return new IDictionary<string, object>[0];
        }

        public IDisposable CreateReader(string fileName, byte[] parameters)
        {
            // Construction opens and validates the file, so a malformed file fails here with
            // InvalidOperationException.
            var result = new NetCdfDataReader(new FileInfo(fileName));
            // A missing mode becomes an empty string, which suppresses the conversion message.
            ionizationMode = (result.IonizationMode ?? string.Empty).Trim();

            return result;
        }

        /// <summary>
        /// Opens a read-only stream that still lets other readers open the file, and the caller
        /// must dispose it; FileNotFoundException and other IOExceptions are not caught and
        /// propagate unchanged.
        /// </summary>
        public IEnumerable<Stream> Streams(string fileName)
        {
            try
            {
                return new[] { new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read) };
            }
            catch (ArgumentException ex) { throw new InvalidOperationException("Invalid file name", ex); }
            catch (NotSupportedException ex) { throw new InvalidOperationException("Invalid file name", ex); }
            catch (System.Security.SecurityException ex) { throw new InvalidOperationException("Cannot access file", ex); }
            catch (PathTooLongException ex) { throw new InvalidOperationException("Path is too long", ex); }
            catch (DirectoryNotFoundException ex) { throw new InvalidOperationException("File does not exist", ex); }
        }

        /// <summary>
        /// The reader must be one returned by CreateReader, or the cast throws
        /// InvalidCastException; the result is null at the end of the file.
        /// </summary>
        public IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            IDictionary<string, object> result = null;
            var rdr = (NetCdfDataReader)reader;

            if (rdr.MoveNext())
            {
                result = ImportExportHelper.FormatForOutput(rdr.Current);
            }

            return result;
        }

        public IDictionary<string, object> PostProcessMSMethods(
            IDisposable reader,
            IDictionary<string, object> data)
        {
            // Just return the input; don't do any post processing
            return data;
        }

        public IDictionary<string, object> PostProcessMsmsMethods(
            IDisposable reader,
            IDictionary<string, object> data)
        {
            // Just return the input; don't do any post processing
            return data;
        }

        /// <summary>
        /// Ignores the reader argument and builds the message from the mode stored by the last
        /// CreateReader call.
        /// </summary>
        public XElement GetConversionDetails(IDisposable reader)
        {
            var conversionDetails = new XElement("conversionDetails");

            if (!string.IsNullOrEmpty(ionizationMode))
            {
                // The resource format string receives the mode as its only argument.
                var message = string.Format(CultureInfo.CurrentCulture,
                                                 Properties.Resources.IonizationModeMessageFormat, ionizationMode);

                var messageElement = new XElement("message",
                    new XAttribute("level", "info"),
                    new XElement("text", message));

                conversionDetails.Add(messageElement);
            }

            return conversionDetails;
        }
    }
}
