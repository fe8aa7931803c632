using System.Collections.Generic;

namespace WcfRawDataReaderClient
{
    /// <summary>
    /// The dictionaries in which readers and hosts exchange files and scans.
    /// </summary>
    public static class ImportExportHelper
    {
        /// <summary>
        /// One imported file. A host passes its path and parameters to CreateReader.
        /// </summary>
        public static IDictionary<string, object> ImportedFile(string path, string name, byte[] parameters)
        {
            return new Dictionary<string, object>
            {
                { "path", path },
                { "name", name },
                { "parameters", parameters }
            };
        }

        public static IDictionary<string, object> FormatForOutput(IScanData scan)
        {
            return new Dictionary<string, object>
            {
                { "masses", scan.Masses },
                { "intensities", scan.Intensities },
                { "retentionTime", scan.RetentionTime },
                { "scanNumber", scan.ScanNumber },
                { "precursor", scan.PrecursorMz },
                { "percentComplete", scan.PercentComplete },
                { "dataType", scan.IndicatedDataType },
                { "polarity", scan.IonizationPolarity }
            };
        }

        /// <summary>
        /// Returns the value under key as T, or default(T) when the key is absent.
        /// </summary>
        public static T Get<T>(this IDictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? (T)value : default(T);
        }
    }
}
