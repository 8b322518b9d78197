// Does the host application's part: finds the mzML plug-in through MEF, as the host scans its plug-in folder,
// and runs its jobs: choose or pick files, read every scan, the file's streams and the conversion details.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using WcfRawDataReaderClient;

namespace MzMLDataReader.Example
{
    public static class Program
    {
        /// <summary>
        /// Marks the main thread single-threaded apartment, which Windows Forms dialogs need;
        /// OpenFiles below takes a Windows Forms parent window.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The exit codes are 2 for bad arguments, 1 when any file fails with
            // InvalidOperationException, and 0 otherwise.
            if (args.Length == 0 || (args[0] != "Metabolomics" && args[0] != "Lcms"))
            {
                Console.Error.WriteLine("Usage: MzMLDataReader.Example.exe Metabolomics|Lcms [file.mzML ...]");
                return 2;
            }
            // DirectoryCatalog loads the exports of every assembly in the program's own folder,
            // and the container is disposed when Main returns.
            using (var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory)))
            {
                // The contract name is built from the product argument, and Single throws unless
                // exactly one loaded export matches it.
                var export = container.GetExports<object, IDictionary<string, object>>(
                    "Nonlinear.Rothbury." + args[0] + ".MsDataImportCreateJobMethod3").Single();
                Console.WriteLine("{0} ({1})", export.Metadata["Name"], export.Metadata["MethodIdentifier"]);
                // For Lcms the value must implement ILcmsDataReader, or the cast throws; both
                // branches are then used only as IGenericDataReader.
                var dataReader = args[0] == "Lcms"
                    ? (IGenericDataReader)(ILcmsDataReader)export.Value
                    : (IMetabolomicsDataReader)export.Value;
                // Paths after the product name are imported directly; with none, OpenFiles is
                // called with no parent window.
                var files = args.Length > 1 ? dataReader.ChooseSamples(args.Skip(1)) : dataReader.OpenFiles(null);
                var exitCode = 0;
                foreach (var file in files)
                {
                    var fileName = (string)file["FileName"];
                    var parameters = (byte[])file["Parameters"];
                    Console.WriteLine(fileName);
                    try
                    {
                        using (var reader = dataReader.CreateReader(fileName, parameters))
                        {
                            IDictionary<string, object> scan;
                            while ((scan = dataReader.ReadNextScan(reader)) != null)
                            {
                                Console.WriteLine("  " + string.Join(", ", scan.Select(p => p.Key + "=" + Format(p.Value))));
                            }
                            // Each stream is disposed right after its Length is read, and the
                            // lengths are summed, so streams of 10 and 20 bytes print 30.
                            var bytes = dataReader.Streams(fileName, parameters).Sum(s => { using (s) return s.Length; });
                            Console.WriteLine("  {0} bytes, {1}", bytes, dataReader.GetConversionDetails(reader));
                        }
                    }
                    catch (InvalidOperationException e)
                    {
                        // Only InvalidOperationException is caught, so a bad file is reported and
                        // the loop goes on to the next file; any other exception ends the program.
                        Console.Error.WriteLine("{0}: {1}", fileName, e.Message);
                        exitCode = 1;
                    }
                }
                return exitCode;
            }
        }

        /// <summary>
        /// A float array prints as its values in brackets, so 100.5 and 200.25 give "[100.5
        /// 200.25]"; every value uses the invariant culture, so decimals always print with a point.
        /// </summary>
        private static string Format(object value)
        {
            return value is float[] values
                ? "[" + string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture))) + "]"
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
