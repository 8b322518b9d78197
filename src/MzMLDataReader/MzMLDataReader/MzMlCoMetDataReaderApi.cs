/*
 * Exposes the generic mzML reader unchanged as a MEF export for the metabolomics import contract,
 * with its own identifier and display name.
 */
using System.ComponentModel.Composition;
using WcfRawDataReaderClient;

namespace MzMLDataReader
{
    [Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod3")]
    [ExportMetadata("MethodIdentifier", "4815FBFE-E464-4F50-8469-36823AA844B7")]
    [ExportMetadata("Name", "mzML Files")]
    public class MzMlCoMetDataReaderApi : MzMlGenericDataReader, IMetabolomicsDataReader
    {
    }
}
