/*
 * Tests ApplicationSideReader against the server executable beside the test assembly. A full read
 * must give the in-process plug-in's scans and conversion details, and the server process must end
 * after dispose. Post-processing must return the dictionaries it was given. A non-executable
 * server path or an unreadable data file must throw RemoteServerFaileToStartException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WcfRawDataReaderClient;
using Xunit;

namespace NetCdfMSDataReader.Tests
{
    public class ApplicationSideReaderTests
    {
        private static readonly FileInfo Server = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteSideReaderServer.exe"));

        [Fact]
        public void ARunReadThroughTheServerGivesTheScansOfThePlugInAndTheServerEndsOnDispose()
        {
            var path = NetCdfFiles.Make(NetCdfFiles.Run);
            var api = new NetCdfReaderApi();
            var expected = NetCdfReaderApiTests.ReadAll(api, path);
            var scans = new List<IDictionary<string, object>>();

            using (var reader = new ApplicationSideReader(path, new byte[0], Server))
            {
                IDictionary<string, object> scan;
                while ((scan = reader.TryReadNext()) != null)
                {
                    scans.Add(scan);
                }

                // xUnit compares the two lists element by element and each dictionary by its keys
                // and values.
                Assert.Equal(expected, scans);
                // Passing null as the reader expects the details to be the same whichever reader
                // produced them.
                Assert.Equal(api.GetConversionDetails(null).ToString(), reader.GetConversionDetails().ToString());
                // The preview value is compared exactly, spaces included, so it is not trimmed
                // anywhere on the way.
                Assert.Equal(" ESI ", reader.PreviewFile(path)["ionizationMode"]);
            }

            // The server does not exit the moment the client closes. This polls up to 100 times at
            // 100 ms, about 10 seconds, before asserting.
            for (int wait = 0; wait < 100 && ServerRunsOn(path); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.False(ServerRunsOn(path));
        }

        /// <summary>
        /// Whether a process has the file on its command line, as the server has.
        /// </summary>
        private static bool ServerRunsOn(string path)
        {
            // Reads /proc/<id>/cmdline, so this works only on Linux. Entries without a readable
            // cmdline throw an IOException and count as not running.
            return Directory.GetDirectories("/proc").Any(process =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(path);
                }
                catch (IOException)
                {
                    return false;
                }
            });
        }

        [Fact]
        public void PostProcessingGivesBackItsKeysAndValues()
        {
            var msms = new Dictionary<string, object>
            {
                { "masses", new[] { 1.5, 2.5 } },
                { "intensities", new[] { 10.0, 20.0 } },
                { "retentionTime", TimeSpan.FromSeconds(3) },
                { "scanNumber", 7 },
                { "precursor", 500.25 }
            };
            var ms = new Dictionary<string, object>
            {
                { "masses", new[] { 1.5f } },
                { "intensities", new[] { 10f } },
                { "lowAreas", null },
                { "highAreas", new[] { 2f } },
                { "retentionTime", TimeSpan.FromSeconds(3) }
            };

            using (var reader = new ApplicationSideReader(NetCdfFiles.Make(NetCdfFiles.Run), new byte[0], Server))
            {
                Assert.Equal(msms, reader.PostProcessMsms(msms));
                Assert.Equal(ms, reader.PostProcessMS(ms));
            }
        }

        [Fact]
        public void APathThatIsNotAServerOrAFileTheServerCannotReadFailsToStart()
        {
            var path = NetCdfFiles.Make(NetCdfFiles.Run);

            // The first case starts the data file itself as the server. The second passes a fresh
            // temporary file, which is not a file the server can read.
            Assert.Throws<RemoteServerFaileToStartException>(() => new ApplicationSideReader(path, new byte[0], new FileInfo(path)));
            Assert.Throws<RemoteServerFaileToStartException>(() => new ApplicationSideReader(Path.GetTempFileName(), new byte[0], Server));
        }
    }
}
