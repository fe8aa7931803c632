/*
 * Exposes the same NetCDF reader API for metabolomics import under its own export contract and
 * method identifier.
 */
namespace NetCdfMSDataReader
{
    using System.ComponentModel.Composition;
    using WcfRawDataReaderClient;

    [Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod")]
    [ExportMetadata("Name", "NetCDF files")]
    [ExportMetadata("MethodIdentifier", "33BB36CC-1C97-4A9E-8183-33B6E8AD05DE")]
    public class NetCdfMetabolomicsReader : NetCdfReaderApi, IMetabolomicsDataReader
    {
    }
}
