// Stand-in for the out-of-process reader server, a separate program that is not part of this
// project. It hosts IRemoteSideReader for one client and reads the file it is given with
// the project's own reader. Arguments: address, file, parameters in base 64, then any others.
using System;
using System.IO;
using System.ServiceModel;
using NetCdfMSDataReader;
using nonlinear.wcfrawdatareaderservice;
using WcfRawDataReaderClient;

namespace RemoteSideReaderServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class RemoteSideReader : IRemoteSideReader
    {
        private readonly NetCdfReaderApi api = new NetCdfReaderApi();
        private readonly NetCdfDataReader reader;

        private RemoteSideReader(string fileName, byte[] parameters)
        {
            reader = (NetCdfDataReader)api.CreateReader(fileName, parameters);
        }

        /// <summary>
        /// Writes the address once the service listens, then runs until standard input closes: the
        /// client closes it when it closes, and it closes when the process that started this one ends.
        /// </summary>
        private static int Main(string[] args)
        {
            RemoteSideReader service;
            try
            {
                service = new RemoteSideReader(args[1], Convert.FromBase64String(args[2]));
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IRemoteSideReader), new NetTcpBinding(SecurityMode.None), args[0]);
            host.Open();
            Console.WriteLine(args[0]);

            Console.In.ReadToEnd();
            return 0;
        }

        public bool MoveNext()
        {
            return reader.MoveNext();
        }

        public ScanData Current()
        {
            return (ScanData)reader.Current;
        }

        /// <summary>
        /// The named file's size and ionization mode.
        /// </summary>
        public FilePreviewProxy PreviewFile(string fileName)
        {
            using (var preview = new NetCdfDataReader(new FileInfo(fileName)))
            {
                return new FilePreviewProxy
                {
                    ParameterNames = new[] { "fileSize", "ionizationMode" },
                    ParameterValues = new[] { new FileInfo(fileName).Length.ToString(), preview.IonizationMode }
                };
            }
        }

        public MsDataProxy PostProcessMS(float[] masses, float[] intensities, float[] lowAreas, float[] highAreas, TimeSpan retentionTime)
        {
            return new MsDataProxy { Masses = masses, Intensities = intensities, LowerAreas = lowAreas, HigherAreas = highAreas, RetentionTime = retentionTime };
        }

        public MsmsDataProxy PostProcessMsms(double[] masses, double[] intensities, TimeSpan retentionTime, int scanNumber, double precursor)
        {
            return new MsmsDataProxy { Masses = masses, Intensities = intensities, RetentionTime = retentionTime, ScanNumber = scanNumber, PrecursorMz = precursor };
        }

        public string GetConversionDetails()
        {
            return api.GetConversionDetails(reader).ToString();
        }
    }
}
