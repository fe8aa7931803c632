/*
 * IScanData is the read-only view of one scan that ImportExportHelper.FormatForOutput turns into a
 * dictionary. ScanData implements it with settable, DataContract-marked properties, so the same
 * type crosses the WCF boundary as the result of IRemoteSideReader.Current.
 */
using System;
using System.Runtime.Serialization;
using nonlinear.wcfrawdatareaderservice;

namespace WcfRawDataReaderClient
{
    public interface IScanData
    {
        float[] Masses { get; }

        float[] Intensities { get; }

        TimeSpan RetentionTime { get; }

        int ScanNumber { get; }

        /// <summary>
        /// FormatForOutput stores this under the key "precursor", not under the property's name.
        /// </summary>
        double PrecursorMz { get; }

        int PercentComplete { get; }

        ScanDataTypeProxy IndicatedDataType { get; }

        IonizationPolarityProxy IonizationPolarity { get; }
    }

    /// <summary>
    /// One scan, as a reader gives it and as the remote reader sends it.
    /// </summary>
    [DataContract]
    public class ScanData : IScanData
    {
        [DataMember]
        public float[] Masses { get; set; }

        [DataMember]
        public float[] Intensities { get; set; }

        [DataMember]
        public TimeSpan RetentionTime { get; set; }

        [DataMember]
        public int ScanNumber { get; set; }

        [DataMember]
        public double PrecursorMz { get; set; }

        [DataMember]
        public int PercentComplete { get; set; }

        /// <summary>
        /// These enums come from the service's namespace, so the data contract on both sides of the
        /// WCF call uses the same types.
        /// </summary>
        [DataMember]
        public ScanDataTypeProxy IndicatedDataType { get; set; }

        [DataMember]
        public IonizationPolarityProxy IonizationPolarity { get; set; }
    }
}
