// Stand-in for the host's WcfRawDataReaderClient assembly, written from the plug-in's calls to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using Nonlinear.RawDataReader.Interfaces;

namespace WcfRawDataReaderClient
{
    public interface IGenericDataReader
    {
        IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent);
        IEnumerable<IDictionary<string, object>> ChooseSamples(IEnumerable<string> paths);
        IDisposable CreateReader(string fileName, byte[] parameters);
        IEnumerable<Stream> Streams(string fileName, byte[] parameters);
        IDictionary<string, object> ReadNextScan(IDisposable reader);
        IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data);
        IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data);
        XElement GetConversionDetails(IDisposable reader);
    }

    public interface IMetabolomicsDataReader : IGenericDataReader
    {
    }

    public interface ILcmsDataReader : IGenericDataReader
    {
    }

    public static class ImportExportHelper
    {
        public static IDictionary<string, object> ImportedFile(string fileName, string name, byte[] parameters, object tag)
        {
            return new Dictionary<string, object>
            {
                { "FileName", fileName },
                { "Name", name },
                { "Parameters", parameters },
                { "Tag", tag }
            };
        }

        public static IDictionary<string, object> FormatForOutput(ISingleBinScanData scan)
        {
            var description = scan.Description;
            return new Dictionary<string, object>
            {
                { "RetentionTime", description.RetentionTime },
                { "ScanNumber", description.ScanNumber },
                { "PercentRead", description.PercentRead },
                { "PrecursorMz", description.PrecursorMz },
                { "DataType", description.DataType },
                { "Polarity", description.Polarity },
                { "EnergyLevel", description.EnergyLevel },
                { "PrecursorCharge", description.PrecursorCharge },
                { "Mz", scan.Mz },
                { "Intensities", scan.Intensities }
            };
        }
    }
}
