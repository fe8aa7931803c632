/*
 * Tests the NetCDF reader on files generated from the sample CDL: which scans are read and their
 * values, which reader the conversion details describe, that broken or foreign files make
 * CreateReader throw without leaving the file locked, and how Streams handles a missing folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WcfRawDataReaderClient;
using Xunit;

namespace NetCdfMSDataReader.Tests
{
    public class NetCdfReaderApiTests
    {
        /// <summary>
        /// Scans are collected in read order until ReadNextScan returns null, and the reader is
        /// disposed even if a read throws.
        /// </summary>
        internal static List<IDictionary<string, object>> ReadAll(IGenericDataReader api, string path)
        {
            var scans = new List<IDictionary<string, object>>();
            using (var reader = api.CreateReader(path, new byte[0]))
            {
                IDictionary<string, object> scan;
                while ((scan = api.ReadNextScan(reader)) != null)
                {
                    scans.Add(scan);
                }
            }
            return scans;
        }

        [Theory]
        [InlineData("classic", "point_number = 9")]
        [InlineData("64-bit-offset", "point_number = UNLIMITED")]
        public void ReadsEveryScanWithPointsAndARisingMassRange(string kind, string pointNumber)
        {
            // The classic case keeps the fixed nine-point dimension, while the other makes it
            // unlimited in the 64-bit-offset format, so both layouts must read alike.
            var scans = ReadAll(new NetCdfReaderApi(), NetCdfFiles.Make(NetCdfFiles.Run.Replace("point_number = 9", pointNumber), kind));

            // Only the first and third of the four scans come back, because the second has no
            // points and the fourth's masses fall; percentComplete follows scan number over four,
            // so 1/4 gives 25 and 3/4 gives 75.
            Assert.Equal(new[] { 1, 3 }, scans.Select(s => s.Get<int>("scanNumber")));
            Assert.Equal(new[] { 25, 75 }, scans.Select(s => s.Get<int>("percentComplete")));
            Assert.Equal(new[] { 1.5, 4.5 }, scans.Select(s => s.Get<TimeSpan>("retentionTime").TotalSeconds));
            Assert.Equal(new[] { 100.5f, 200, 300, 400 }, scans[0].Get<float[]>("masses"));
            Assert.Equal(new[] { 5f, 6 }, scans[1].Get<float[]>("intensities"));
            Assert.Equal(nonlinear.wcfrawdatareaderservice.IonizationPolarityProxy.Negative, scans[1].Get<object>("polarity"));
            Assert.True(double.IsNaN(scans[0].Get<double>("precursor")));
        }

        [Fact]
        public void ConversionDetailsTellTheTrimmedModeOfTheLastReaderCreated()
        {
            var api = new NetCdfReaderApi();
            var withMode = api.CreateReader(NetCdfFiles.Make(NetCdfFiles.Run), new byte[0]);
            Assert.Equal("Acquisition mode - ESI", (string)api.GetConversionDetails(withMode).Element("message").Element("text"));

            // The renamed attribute leaves the second file without a mode, and the first reader's
            // details then come back empty, so the details follow the latest reader rather than
            // their argument.
            api.CreateReader(NetCdfFiles.Make(NetCdfFiles.Run.Replace(":test_ionization_mode", ":other")), new byte[0]);
            Assert.False(api.GetConversionDetails(withMode).HasElements);
        }

        [Theory]
        [InlineData(":test_ionization_polarity", ":other", 0)]
        [InlineData("scan_number", "scan_count", 0)]
        [InlineData("int scan_index(scan_number)", "int scan_index(point_number)", 0)]
        [InlineData("float mass_values(point_number)", "float mass_values(scan_number)", 0)]
        [InlineData("(point_number) ;", "(scan_number) ;", 0)]
        [InlineData("", "", 4)]
        public void BadlyFormedFilesAreRejected(string from, string to, int bytesCut)
        {
            var path = NetCdfFiles.Make(from.Length == 0 ? NetCdfFiles.Run : NetCdfFiles.Run.Replace(from, to));
            using (var file = new FileStream(path, FileMode.Open))
            {
                // This is zero for the replacement cases, which leaves the file whole; the last
                // case keeps the CDL intact and truncates four bytes instead.
                file.SetLength(file.Length - bytesCut);
            }

            Assert.Throws<InvalidOperationException>(() => new NetCdfReaderApi().CreateReader(path, new byte[0]));
            // Opening with no sharing fails if the rejected reader left a handle on the file.
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void AFileThatIsNotNetCdfIsRejected()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "not a NetCDF file");

            Assert.Throws<InvalidOperationException>(() => new NetCdfReaderApi().CreateReader(path, new byte[0]));
        }

        [Fact]
        public void StreamsOpenTheFileOrFailForAMissingFolder()
        {
            var path = NetCdfFiles.Make(NetCdfFiles.Run);
            using (var stream = new NetCdfReaderApi().Streams(path).Single())
            {
                Assert.Equal(new FileInfo(path).Length, stream.Length);
            }

            Assert.Throws<InvalidOperationException>(() => new NetCdfReaderApi().Streams(Path.Combine(path + ".none", "run.nc")));
        }
    }
}
