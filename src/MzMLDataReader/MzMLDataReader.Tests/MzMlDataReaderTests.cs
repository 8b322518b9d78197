/*
 * Tests the mzML reader only through the host's IGenericDataReader calls, apart from one test that
 * loads its MEF exports. Most tests read files through ReadAll, which calls CreateReader and then
 * ReadNextScan until it returns null. The spectrum tests build small mzML documents as strings:
 * Array encodes one data array, Spectrum wraps the arrays in a spectrum, and WriteFile adds the
 * document around the spectra and saves it to a temporary file. Each file-reading test then checks
 * the scan dictionaries with AssertScan or checks the exact message of the
 * InvalidOperationException that is thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using WcfRawDataReaderClient;
using Xunit;

namespace MzMLDataReader.Tests
{
    public class MzMlDataReaderTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so no reader state carries over
        /// between tests.
        /// </summary>
        private readonly IGenericDataReader dataReader = new MzMlCoMetDataReaderApi();

        [Theory]
        [InlineData("Metabolomics", "4815FBFE-E464-4F50-8469-36823AA844B7", typeof(IMetabolomicsDataReader))]
        [InlineData("Lcms", "77AB15F9-BB85-4953-A5AF-98DB713C84A4", typeof(ILcmsDataReader))]
        public void EachContractExportsOneReader(string product, string methodIdentifier, Type hostInterface)
        {
            // The catalog holds only the plug-in's assembly, so Single proves that this assembly
            // exports exactly one reader per contract.
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(MzMlGenericDataReader).Assembly)))
            {
                var export = container.GetExports<object, IDictionary<string, object>>(
                    "Nonlinear.Rothbury." + product + ".MsDataImportCreateJobMethod3").Single();
                Assert.Equal("mzML Files", export.Metadata["Name"]);
                Assert.Equal(methodIdentifier, export.Metadata["MethodIdentifier"]);
                Assert.IsAssignableFrom(hostInterface, export.Value);
            }
        }

        [Fact]
        public void ChooseSamplesImportsEachPath()
        {
            var files = dataReader.ChooseSamples(new[] { "a.mzML", "b.mzML" });
            // Only FileName and its order are checked; no file at these paths has to exist.
            Assert.Equal(new[] { "a.mzML", "b.mzML" }, files.Select(f => f["FileName"]));
        }

        [Fact]
        public void ImportReadsEveryScanInOrder()
        {
            // sample.mzML is read from the test's working directory, and the same file is compared
            // byte for byte in StreamsReadTheFile.
            var scans = ReadAll("sample.mzML");
            Assert.Equal(2, scans.Count);
            // The first scan has no precursor, so PrecursorMz is NaN; its time is expected in
            // minutes and the second scan's time in seconds.
            AssertScan(scans[0], 1, TimeSpan.FromMinutes(1.5), double.NaN, "Positive", "Centroided",
                new[] { 100.5f, 200.25f, 300.125f }, new[] { 1000f, 2500.5f, 30.25f });
            AssertScan(scans[1], 2, TimeSpan.FromSeconds(95.25), 200.25, "Negative", "Profile",
                new[] { 50.5f, 75.25f }, new[] { 10f, 20.5f });
        }

        [Fact]
        public void StreamsReadTheFile()
        {
            using (var stream = dataReader.Streams("sample.mzML", new byte[0]).Single())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Assert.Equal(File.ReadAllBytes("sample.mzML"), copy.ToArray());
            }
        }

        [Theory]
        [InlineData(true, true, 64, "UO:0000031", true)]
        [InlineData(false, false, 32, "UO:0000010", false)]
        public void ReadsEachWayOfWritingASpectrum(bool groups, bool zlib, int precision, string timeUnit, bool indexed)
        {
            // These values are exact in both float and double, so they come back unchanged whether
            // they are written at 32 or 64 bits.
            var mz = new[] { 100.5f, 200.25f };
            var intensities = new[] { 7f, 8.5f };
            // The m/z and intensity arrays are told apart only by their accessions, MS:1000514 and
            // MS:1000515.
            var arrays = Array(mz, zlib, precision, "MS:1000514") + Array(intensities, zlib, precision, "MS:1000515");
            var path = WriteFile(groups, indexed, Spectrum(0, groups, timeUnit, arrays) + Spectrum(1, groups, timeUnit, arrays));
            var scans = ReadAll(path);
            // The value 2.5 is read as minutes for UO:0000031, that is 150 seconds, and as seconds
            // for UO:0000010.
            var time = timeUnit == "UO:0000031" ? TimeSpan.FromMinutes(2.5) : TimeSpan.FromSeconds(2.5);
            // The only polarity and data-type params written are MS:1000130 and MS:1000127, either
            // inline or through the param group, and both cases must read as Positive and
            // Centroided; spectrum indexes 0 and 1 must give scan numbers 1 and 2.
            AssertScan(scans[0], 1, time, double.NaN, "Positive", "Centroided", mz, intensities);
            AssertScan(scans[1], 2, time, double.NaN, "Positive", "Centroided", mz, intensities);
            Assert.Equal(2, scans.Count);
        }

        [Theory]
        [InlineData("<mzML", "File is not valid xml")]
        [InlineData("<other/>", "The selected file is not a valid mzML file.")]
        [InlineData("precision", "Invalid precision value found")]
        [InlineData("lengths", "m/z and intensity arrays have different lengths.")]
        [InlineData("UO:0000032", "Contains invalid retention time units")]
        [InlineData("folder", "File does not exist")]
        public void RejectsABrokenFile(string fault, string message)
        {
            // With precision 16 the array gets neither precision param, and its values are still
            // written as 4-byte floats.
            var mz = Array(new[] { 1f, 2f }, false, fault == "precision" ? 16 : 32, "MS:1000514");
            var intensities = Array(fault == "lengths" ? new[] { 1f } : new[] { 1f, 2f }, false, 32, "MS:1000515");
            // A fault starting with "<" becomes the whole file; "folder" names a file inside a new
            // random directory that does not exist; every other fault is one spectrum in an
            // otherwise valid file.
            var path = fault == "folder" ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.mzML")
                : fault.StartsWith("<") ? Write(fault)
                : WriteFile(false, false, Spectrum(0, false, fault.StartsWith("UO") ? fault : "UO:0000010", mz + intensities));
            // Each fault must surface as InvalidOperationException with this exact message,
            // whether CreateReader or ReadNextScan throws it.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => ReadAll(path)).Message);
        }

        private List<IDictionary<string, object>> ReadAll(string path)
        {
            // The using statement disposes the reader even when reading throws, as it does in
            // RejectsABrokenFile.
            using (var reader = dataReader.CreateReader(path, new byte[0]))
            {
                var scans = new List<IDictionary<string, object>>();
                IDictionary<string, object> scan;
                while ((scan = dataReader.ReadNextScan(reader)) != null)
                {
                    scans.Add(scan);
                }
                return scans;
            }
        }

        private static void AssertScan(IDictionary<string, object> scan, int number, TimeSpan retentionTime,
            double precursorMz, string polarity, string dataType, float[] mz, float[] intensities)
        {
            // Every comparison here boxes the expected value as object, so types must match as
            // well: ScanNumber must be an int, and NaN equals NaN because Double.Equals treats the
            // two as equal.
            Assert.Equal(number, scan["ScanNumber"]);
            Assert.Equal(retentionTime, scan["RetentionTime"]);
            Assert.Equal(precursorMz, scan["PrecursorMz"]);
            // Polarity and DataType are compared by their names through ToString.
            Assert.Equal(polarity, scan["Polarity"].ToString());
            Assert.Equal(dataType, scan["DataType"].ToString());
            Assert.Equal(mz, scan["Mz"]);
            Assert.Equal(intensities, scan["Intensities"]);
        }

        // Writes the values as an mzML binaryDataArray: 32 or 64-bit (any other number: no precision given), zlib or not.
        private static string Array(float[] values, bool zlib, int precision, string accession)
        {
            // With precision 64 each value takes 8 bytes as a double, otherwise 4 as a float, in
            // the machine's byte order; two values at 64 bits give 16 bytes before Base64.
            var bytes = values.SelectMany(v => precision == 64 ? BitConverter.GetBytes((double)v) : BitConverter.GetBytes(v)).ToArray();
            if (zlib)
            {
                using (var output = new MemoryStream())
                {
                    using (var deflate = new DeflaterOutputStream(output))
                    {
                        deflate.Write(bytes, 0, bytes.Length);
                    }
                    // The array is read only after the deflater is disposed, so the compressed
                    // data is complete, and MemoryStream.ToArray still works after the stream has
                    // been closed.
                    bytes = output.ToArray();
                }
            }
            var precisionParam = precision == 64 ? "MS:1000523" : precision == 32 ? "MS:1000521" : "MS:1000576";
            return "<binaryDataArray><cvParam accession=\"" + precisionParam + "\"/><cvParam accession=\"" + accession + "\"/>"
                + (zlib ? "<cvParam accession=\"MS:1000574\"/>" : "") + "<binary>" + Convert.ToBase64String(bytes) + "</binary></binaryDataArray>";
        }

        private static string Spectrum(int index, bool groups, string timeUnit, string arrays)
        {
            var parameters = groups
                ? "<referenceableParamGroupRef ref=\"ms1\"/>"
                : "<cvParam accession=\"MS:1000579\"/><cvParam accession=\"MS:1000130\"/><cvParam accession=\"MS:1000127\"/>";
            // The id is "s" plus the index, and the retention time value is always 2.5 in the
            // given unit accession.
            return "<spectrum index=\"" + index + "\" id=\"s" + index + "\">" + parameters
                + "<scanList><scan><cvParam accession=\"MS:1000016\" value=\"2.5\" unitAccession=\"" + timeUnit + "\"/></scan></scanList>"
                + "<binaryDataArrayList>" + arrays + "</binaryDataArrayList></spectrum>";
        }

        private static string WriteFile(bool groups, bool indexed, string spectra)
        {
            // The group id "ms1" must match the ref that Spectrum writes when groups is true.
            var groupList = groups
                ? "<referenceableParamGroupList><referenceableParamGroup id=\"ms1\"><cvParam accession=\"MS:1000511\" value=\"1\"/>"
                  + "<cvParam accession=\"MS:1000130\"/><cvParam accession=\"MS:1000127\"/></referenceableParamGroup></referenceableParamGroupList>"
                : "";
            var mzMl = "<mzML xmlns=\"http://psi.hupo.org/ms/mzml\">" + groupList
                + "<run><spectrumList count=\"2\">" + spectra + "</spectrumList></run></mzML>";
            // The indexed form only wraps the same mzML element in indexedmzML, without writing
            // any offset index, and the test expects it to read the same as the plain form.
            return Write(indexed ? "<indexedmzML xmlns=\"http://psi.hupo.org/ms/mzml\">" + mzMl + "</indexedmzML>" : mzMl);
        }

        private static string Write(string text)
        {
            // GetTempFileName creates a new empty file with a unique name, and WriteAllText then
            // overwrites it.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }
    }
}
