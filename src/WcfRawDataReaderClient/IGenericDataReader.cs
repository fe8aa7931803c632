/*
 * Declares the calls a host makes on an import plug-in: choosing files, opening a reader for one
 * file as an IDisposable handle, pulling scans, post-processing them and getting conversion
 * details. ILcmsDataReader and IMetabolomicsDataReader declare no members of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WcfRawDataReaderClient
{
    /// <summary>
    /// The reader contract of an import plug-in. A host calls the reader only through it.
    /// </summary>
    public interface IGenericDataReader
    {
        IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent);

        IDisposable CreateReader(string fileName, byte[] parameters);

        IEnumerable<Stream> Streams(string fileName);

        /// <summary>
        /// Takes the handle from CreateReader. The host in this document stops reading when this
        /// returns null.
        /// </summary>
        IDictionary<string, object> ReadNextScan(IDisposable reader);

        IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data);

        IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data);

        XElement GetConversionDetails(IDisposable reader);
    }

    public interface ILcmsDataReader : IGenericDataReader
    {
    }

    public interface IMetabolomicsDataReader : IGenericDataReader
    {
    }
}
