/*
 * Exposes the NetCDF reader API for LC-MS import under the export contract and identifiers named
 * in its attributes.
 */
namespace NetCdfMSDataReader
{
    using System.ComponentModel.Composition;
    using WcfRawDataReaderClient;

    [Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod")]
    [ExportMetadata("OverrideBuiltInMethod", "A52D800E-AFED-4752-A888-C72896FE9057")]
    [ExportMetadata("Name", "NetCDF files")]
    [ExportMetadata("MethodIdentifier", "621679B6-7BC5-4A3C-9F82-14414B961B92")]
    public class NetCdfLcmsReader : NetCdfReaderApi, ILcmsDataReader
    {
    }
}
