/*
 * Declares the WCF data and service contracts through which a client talks to a reader of one file
 * in another process. RemoteSideReaderClient implements the service contract by forwarding each
 * call once through ClientBase's Channel. Scans are pulled with MoveNext and Current. The
 * post-processing calls send a scan's arrays and values as separate arguments and get them back in
 * a proxy object.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WcfRawDataReaderClient;

namespace nonlinear.wcfrawdatareaderservice
{
    public enum IonizationPolarityProxy
    {
        Unknown,
        Positive,
        Negative
    }

    public enum ScanDataTypeProxy
    {
        Unknown
    }

    [DataContract]
    public class FilePreviewProxy
    {
        /// <summary>
        /// These are built in pairs: the name at an index belongs to the value at the same index in
        /// ParameterValues.
        /// </summary>
        [DataMember]
        public string[] ParameterNames { get; set; }

        [DataMember]
        public string[] ParameterValues { get; set; }
    }

    [DataContract]
    public class MsDataProxy
    {
        [DataMember]
        public float[] Masses { get; set; }

        [DataMember]
        public float[] Intensities { get; set; }

        /// <summary>
        /// These carry the lowAreas and highAreas arguments of PostProcessMS.
        /// </summary>
        [DataMember]
        public float[] LowerAreas { get; set; }

        [DataMember]
        public float[] HigherAreas { get; set; }

        [DataMember]
        public TimeSpan RetentionTime { get; set; }
    }

    [DataContract]
    public class MsmsDataProxy
    {
        [DataMember]
        public double[] Masses { get; set; }

        [DataMember]
        public double[] Intensities { get; set; }

        [DataMember]
        public TimeSpan RetentionTime { get; set; }

        [DataMember]
        public int ScanNumber { get; set; }

        [DataMember]
        public double PrecursorMz { get; set; }
    }

    /// <summary>
    /// A reader of one file running in a separate process.
    /// </summary>
    [ServiceContract]
    public interface IRemoteSideReader
    {
        [OperationContract]
        bool MoveNext();

        [OperationContract]
        ScanData Current();

        [OperationContract]
        FilePreviewProxy PreviewFile(string fileName);

        /// <summary>
        /// MS scans travel as float arrays. MS/MS scans use double arrays and also carry their scan
        /// number and precursor m/z.
        /// </summary>
        [OperationContract]
        MsDataProxy PostProcessMS(float[] masses, float[] intensities, float[] lowAreas, float[] highAreas, TimeSpan retentionTime);

        [OperationContract]
        MsmsDataProxy PostProcessMsms(double[] masses, double[] intensities, TimeSpan retentionTime, int scanNumber, double precursor);

        [OperationContract]
        string GetConversionDetails();
    }

    /// <summary>
    /// Each method is one remote call with no local logic, so errors in the call or the channel
    /// reach the caller as WCF exceptions.
    /// </summary>
    public class RemoteSideReaderClient : ClientBase<IRemoteSideReader>, IRemoteSideReader
    {
        public RemoteSideReaderClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public bool MoveNext()
        {
            return Channel.MoveNext();
        }

        public ScanData Current()
        {
            return Channel.Current();
        }

        public FilePreviewProxy PreviewFile(string fileName)
        {
            return Channel.PreviewFile(fileName);
        }

        public MsDataProxy PostProcessMS(float[] masses, float[] intensities, float[] lowAreas, float[] highAreas, TimeSpan retentionTime)
        {
            return Channel.PostProcessMS(masses, intensities, lowAreas, highAreas, retentionTime);
        }

        public MsmsDataProxy PostProcessMsms(double[] masses, double[] intensities, TimeSpan retentionTime, int scanNumber, double precursor)
        {
            return Channel.PostProcessMsms(masses, intensities, retentionTime, scanNumber, precursor);
        }

        public string GetConversionDetails()
        {
            return Channel.GetConversionDetails();
        }
    }
}
