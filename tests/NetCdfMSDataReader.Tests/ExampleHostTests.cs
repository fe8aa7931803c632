/*
 * Checks the example host: its composed container must give both contract exports with the
 * expected metadata, each export must read the sample run's two usable scans, and the first
 * export's file picker must return nothing when its dialog is closed unanswered.
 */
using System.Linq;
using System.Windows.Forms;
using ExampleHost;
using WcfRawDataReaderClient;
using Xunit;

namespace NetCdfMSDataReader.Tests
{
    public class ExampleHostTests
    {
        [Fact]
        public void BothExportsAreFoundWithTheirMetadataAndReadARun()
        {
            var path = NetCdfFiles.Make(NetCdfFiles.Run);
            using (var container = Program.Compose())
            {
                var lcms = Program.Export(container, Program.ContractNames[0]);
                var metabolomics = Program.Export(container, Program.ContractNames[1]);

                Assert.Equal("NetCDF files", lcms.Metadata["Name"]);
                Assert.Equal("621679B6-7BC5-4A3C-9F82-14414B961B92", lcms.Metadata["MethodIdentifier"]);
                Assert.Equal("A52D800E-AFED-4752-A888-C72896FE9057", lcms.Metadata["OverrideBuiltInMethod"]);
                Assert.Equal("33BB36CC-1C97-4A9E-8183-33B6E8AD05DE", metabolomics.Metadata["MethodIdentifier"]);
                // Only the first export carries an override entry, so the second must lack the key
                // altogether.
                Assert.False(metabolomics.Metadata.ContainsKey("OverrideBuiltInMethod"));
                Assert.IsAssignableFrom<ILcmsDataReader>(lcms.Value);
                Assert.IsAssignableFrom<IMetabolomicsDataReader>(metabolomics.Value);
                Assert.Equal(2, NetCdfReaderApiTests.ReadAll((IGenericDataReader)lcms.Value, path).Count);
                Assert.Equal(2, NetCdfReaderApiTests.ReadAll((IGenericDataReader)metabolomics.Value, path).Count);
            }
        }

        [Fact]
        public void OpenFilesGivesNothingWhenItsDialogIsClosedUnanswered()
        {
            var closed = false;
            using (var container = Program.Compose())
            using (var timer = new Timer { Interval = 500 })
            {
                // A Windows Forms timer ticks through the message loop that the modal dialog keeps
                // running, so this can close the dialog while OpenFiles is still blocked.
                timer.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Close();
                        closed = true;
                    }
                };
                timer.Start();

                Assert.Empty(((IGenericDataReader)Program.Export(container, Program.ContractNames[0]).Value).OpenFiles(null));
            }
            // Proves a form really was closed, so the empty result came from the unanswered dialog
            // and not from an early return.
            Assert.True(closed);
        }
    }
}
