/*
 * Exposes the generic mzML reader unchanged as a MEF export for the LC-MS import contract, with
 * its own identifier and display name.
 */
using System.ComponentModel.Composition;
using WcfRawDataReaderClient;

namespace MzMLDataReader
{
    [Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod3")]
    [ExportMetadata("MethodIdentifier", "77AB15F9-BB85-4953-A5AF-98DB713C84A4")]
    [ExportMetadata("Name", "mzML Files")]
    public class MzMlLcmsDataReaderApi : MzMlGenericDataReader, ILcmsDataReader
    {
    }
}
