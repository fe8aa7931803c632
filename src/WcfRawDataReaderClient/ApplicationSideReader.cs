/*
 * Client-side wrapper around a reader hosted by a remote service that RemoteServer.Start launches
 * from servicePath. TryReadNext pairs the remote MoveNext and Current calls and converts each scan
 * into a dictionary. The post-processing methods send dictionary values to the service and
 * repackage the results under the same keys. During reading, communication failures become
 * InvalidOperationException; GetConversionDetails instead returns an empty element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using nonlinear.wcfrawdatareaderservice;

namespace WcfRawDataReaderClient
{
    internal sealed class ApplicationSideReader : IDisposable
    {
        private readonly RemoteSideReaderClient reader;

        /// <summary>
        /// A null client from Start is turned into an exception, so no instance exists without a
        /// channel.
        /// </summary>
        public ApplicationSideReader(string filename, byte[] parameters, FileSystemInfo servicePath, string additionalCommandLineArguments)
        {
            reader = RemoteServer.Start(filename, parameters, servicePath.FullName, additionalCommandLineArguments);
            if (reader == null)
            {
                throw new RemoteServerFaileToStartException("Could not open reader");
            }
        }

        /// <summary>
        /// Same as the main constructor, with no extra command-line arguments.
        /// </summary>
        public ApplicationSideReader(string filename, byte[] parameters, FileSystemInfo servicePath) : this(filename, parameters, servicePath, string.Empty)
        {
        }

        /// <summary>
        /// Calls MoveNext before reading Current and returns null once the remote side has no more
        /// scans.
        /// </summary>
        public IDictionary<string, object> TryReadNext()
        {
            IDictionary<string, object> result = null;

            if (MoveNext())
            {
                result = Current;
            }

            return result;
        }

        /// <summary>
        /// Pairs names and values by index; a duplicate name makes Add throw ArgumentException, and
        /// communication errors are not rewrapped here.
        /// </summary>
        public IDictionary<string, object> PreviewFile(string fileName)
        {
            var preview = reader.PreviewFile(fileName);

            var converted = new Dictionary<string, object>();
            for (int i = 0; i < preview.ParameterNames.Length; i++)
            {
                converted.Add(preview.ParameterNames[i], preview.ParameterValues[i]);
            }

            return converted;
        }

        /// <summary>
        /// The MS path uses float arrays and includes lower and upper areas; the output keys match
        /// the input keys, so the result can be fed back through the same pipeline.
        /// </summary>
        public IDictionary<string, object> PostProcessMS(IDictionary<string, object> data)
        {
            var processed = reader.PostProcessMS(
                data.Get<float[]>("masses"),
                data.Get<float[]>("intensities"),
                data.Get<float[]>("lowAreas"),
                data.Get<float[]>("highAreas"),
                data.Get<TimeSpan>("retentionTime"));

            return new Dictionary<string, object>
            {
                { "masses", processed.Masses },
                { "intensities", processed.Intensities },
                { "lowAreas", processed.LowerAreas },
                { "highAreas", processed.HigherAreas },
                { "retentionTime", processed.RetentionTime }
            };
        }

        /// <summary>
        /// Unlike the MS path, this uses double arrays and carries the scan number and precursor
        /// instead of areas.
        /// </summary>
        public IDictionary<string, object> PostProcessMsms(IDictionary<string, object> data)
        {
            var processed = reader.PostProcessMsms(
                data.Get<double[]>("masses"),
                data.Get<double[]>("intensities"),
                data.Get<TimeSpan>("retentionTime"),
                data.Get<int>("scanNumber"),
                data.Get<double>("precursor"));

            return new Dictionary<string, object>
            {
                { "masses", processed.Masses },
                { "intensities", processed.Intensities },
                { "retentionTime", processed.RetentionTime },
                { "scanNumber", processed.ScanNumber },
                { "precursor", processed.PrecursorMz }
            };
        }

        /// <summary>
        /// Communication failures on close are swallowed and the channel is aborted, so Dispose does
        /// not throw when the remote process has already gone.
        /// </summary>
        public void Dispose()
        {
            if (reader != null)
            {
                try
                {
                    reader.Close();
                }
                catch (CommunicationException)
                {
                    // The app side crashed?
                    reader.Abort();
                }
            }
        }

        private bool MoveNext()
        {
            try
            {
                return reader.MoveNext();
            }
            catch (CommunicationException ex)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        private IDictionary<string, object> Current
        {
            get
            {
                try
                {
                    // Formatted with the same helper the NetCDF reader uses, so local and remote
                    // scans share one dictionary shape.
                    return ImportExportHelper.FormatForOutput(reader.Current());
                }
                catch (CommunicationException ex)
                {
                    throw new InvalidOperationException(ex.Message, ex);
                }
            }
        }

        public XElement GetConversionDetails()
        {
            try
            {
                // Only communication failures are caught; a malformed XML string from the service
                // still throws from XElement.Parse.
                return XElement.Parse(reader.GetConversionDetails());
            }
            catch (CommunicationException)
            {
                return new XElement("conversionDetails");
            }
        }
    }
}
