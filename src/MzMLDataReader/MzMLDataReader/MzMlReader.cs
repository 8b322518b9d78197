/*
 * Parses an mzML document into a sequence of scans, each holding m/z and intensity arrays plus a
 * description. The constructor reads the stream twice. The first pass collects referenceable
 * parameter groups, holding MS level, polarity and profile or centroid mode, keyed by id. It then
 * rewinds and positions a second reader on spectrumList, which feeds a lazy iterator that loads
 * one spectrum element at a time. Each spectrum takes its parameters from its group reference, or
 * from its own cvParams when no usable groups exist. Binary arrays are base64-decoded, optionally
 * zlib-inflated, and narrowed to float.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using MsmsImportExport;
using Nonlinear.RawDataReader.Interfaces;
using WcfRawDataReaderClient;
using Inflater = ICSharpCode.SharpZipLib.Zip.Compression.Inflater;
using Polarity = Nonlinear.RawDataReader.Interfaces.Polarity;
using EnergyLevel = Nonlinear.RawDataReader.Interfaces.EnergyLevel;

namespace MzMLDataReader
{
    /// <summary>
    /// Owns the stream passed in, closing it when construction fails and on Dispose.
    /// </summary>
    public class MzMlReader : IDisposable
    {
        /// <summary>
        /// LINQ to XML lookups on loaded elements must carry this namespace, so every element name
        /// used with them is built from it once.
        /// </summary>
        private static readonly XNamespace mzMlNameSpace = "http://psi.hupo.org/ms/mzml";
        private static readonly XName groupName = mzMlNameSpace + "referenceableParamGroup";
        private static readonly XName groupReferenceName = mzMlNameSpace + "referenceableParamGroupRef";
        private static readonly XName scanListName = mzMlNameSpace + "scanList";
        private static readonly XName scanName = mzMlNameSpace + "scan";
        private static readonly XName cvParamName = mzMlNameSpace + "cvParam";
        private static readonly XName binaryDataArrayListName = mzMlNameSpace + "binaryDataArrayList";
        private static readonly XName binaryDataArrayName = mzMlNameSpace + "binaryDataArray";
        private static readonly XName binaryName = mzMlNameSpace + "binary";
        private static readonly XName precursorListName = mzMlNameSpace + "precursorList";
        private static readonly XName precursorName = mzMlNameSpace + "precursor";
        private static readonly XName isolationWindowName = mzMlNameSpace + "isolationWindow";
        
        /// <summary>
        /// Groups keyed by id with ordinal comparison. It is empty when the file has no group list
        /// or no group has a valid MS level, and its emptiness decides how ReadScan finds
        /// parameters.
        /// </summary>
        private Dictionary<string, ScanParameters> scanParameters;

        /// <summary>
        /// Reader confined to the spectrumList subtree; stays null when the list has no count
        /// attribute.
        /// </summary>
        private readonly XmlReader scanReader;
        private readonly Stream stream;

        private readonly IEnumerator<ISingleBinScanData> scanEnumerator;

        public MzMlReader(Stream stream)
        {
            try
            {
                this.stream = stream;
                XmlReader xmlReader = XmlReader.Create(stream);
                // MoveToContent skips the XML declaration, comments and whitespace to reach the
                // root element.
                xmlReader.MoveToContent();
                if (StringComparer.OrdinalIgnoreCase.Equals(xmlReader.LocalName, "indexedmzML"))
                {
                    // If no inner mzML element exists, the reader stays off mzML and the name
                    // check below throws.
                    xmlReader.ReadToDescendant("mzML");
                }
                if (!StringComparer.OrdinalIgnoreCase.Equals(xmlReader.LocalName, "mzML"))
                {
                    throw new InvalidOperationException("The selected file is not a valid mzML file.");
                }

                // This consumes the first reader, so a fresh one is created after rewinding. The
                // boolean result is not used.
                ReadReferenceableGroupParameters(xmlReader);

                // Rewinding needs a seekable stream, which the FileStream from OpenFile provides.
                stream.Position = 0;
                xmlReader = XmlReader.Create(stream);
                if (!xmlReader.ReadToDescendant("run"))
                {
                    // Without run or spectrumList the constructor returns early, leaving
                    // scanReader and scanEnumerator unset.
                    return;
                }
                if (!xmlReader.ReadToDescendant("spectrumList"))
                {
                    return;
                }
                string countString = xmlReader.GetAttribute("count");
                // Only the presence of count matters; its value is never read.
                if (countString != null)
                {
                    scanReader = xmlReader.ReadSubtree();
                    // ReadScans is an iterator, so no spectrum is parsed until the first MoveNext.
                    scanEnumerator = ReadScans().GetEnumerator();
                }
            }
            catch (Exception)
            {
                // Any failure closes the stream before rethrowing, because no caller gets a reader
                // to dispose.
                stream.Close();
                throw;
            }
        }

        public bool MoveNext()
        {
            // Each call parses at most the next spectrum, so XML and format errors can surface
            // here.
            return scanEnumerator.MoveNext();
        }

        public ISingleBinScanData Current
        {
            get { return scanEnumerator.Current; }
        }

        private IEnumerable<ISingleBinScanData> ReadScans()
        {
            if (scanReader != null)
            {
                // XNode.ReadFrom leaves the reader on the node after the element, which may
                // already be the next spectrum start tag. IsStartElement catches that case, since
                // ReadToFollowing would skip past it. The loop ends at the end of the spectrumList
                // subtree.
                while (scanReader.IsStartElement("spectrum") || scanReader.ReadToFollowing("spectrum"))
                {
                    // Only this spectrum is loaded into memory. A null result, meaning no usable
                    // arrays, is skipped and the next spectrum is read.
                    ISingleBinScanData scan = ReadScan((XElement) XNode.ReadFrom(scanReader));
                    if (scan != null)
                    {
                        yield return scan;
                    }
                }
            }
        }

        private int PercentStreamRead
        {
            // Progress as a percentage of bytes consumed: position 2,500,000 of 10,000,000 gives
            // 25. XmlReader reads ahead in blocks, so this can run ahead of the spectrum being
            // parsed.
            get { return (int)Math.Round((double)stream.Position * 100 / stream.Length); }
        }

        private ISingleBinScanData ReadScan(XElement spectrum)
        {
            ISingleBinScanData scan = null;
            XElement binaryArrayElement = spectrum.Element(binaryDataArrayListName);
            // Spectra without a binaryDataArrayList yield null.
            if (binaryArrayElement != null)
            {
                // mzML index is zero-based and scan numbers one-based, so index 0 becomes scan 1.
                int scanNumber = (int)spectrum.RequiredAttributeAsNumber("index") + 1;
                ScanParameters parameters;
                if (scanParameters.Any())
                {
                    // When groups exist, every spectrum must reference one. The dictionary indexer
                    // throws KeyNotFoundException for a ref naming a group that was dropped for an
                    // invalid MS level.
                    XAttribute refAttribute = spectrum.RequiredElement(groupReferenceName).RequiredAttribute("ref");
                    parameters = scanParameters[refAttribute.Value];
                }
                else
                {
                    // Without groups, the spectrum element itself is read as a group, so its own
                    // id attribute and cvParams supply the parameters.
                    parameters = ReadParameterGroup(spectrum);
                    if (parameters.MsLevel == MsLevel.Invalid)
                    {
                        throw new InvalidOperationException("The selected file is not a valid mzML file.");
                    }
                }
                TimeSpan retentionTime = ReadRetentionTime(spectrum);
                // Only MS2 spectra read a precursor; MS1 spectra carry NaN.
                double precursorMz = (parameters.MsLevel == MsLevel.Msms) 
                    ? ReadPrecursor(spectrum.RequiredElement(precursorListName))
                    : double.NaN;
                float[] mzArray = null;
                float[] intensityArray = null;
                bool hasZlibCompression;
                bool hasMzData;
                bool hasIntensityData;
                int precision;
                foreach (XElement binaryDataArray in binaryArrayElement.Elements(binaryDataArrayName))
                {
                    // The flags are reset for each array so that one array's settings do not carry
                    // into the next.
                    hasZlibCompression = false;
                    hasMzData = false;
                    hasIntensityData = false;
                    precision = 0;
                    foreach (XElement dataParameter in binaryDataArray.Elements(cvParamName))
                    {
                        switch (dataParameter.RequiredAttribute("accession").Value)
                        {
                            case "MS:1000514":
                                hasMzData = true;
                                break;
                            case "MS:1000515":
                                hasIntensityData = true;
                                break;
                            case "MS:1000521":
                                precision = 32;
                                break;
                            case "MS:1000523":
                                precision = 64;
                                break;
                            case "MS:1000574":
                                hasZlibCompression = true;
                                break;
                        }
                    }
                    // An array with both flags counts as m/z. If several arrays claim m/z, the
                    // last one wins; arrays with neither flag are ignored.
                    if (hasMzData)
                    {
                        mzArray = ReadBinaryArray(
                            binaryDataArray.RequiredElement(binaryName),
                            hasZlibCompression,
                            precision);
                    }
                    else if (hasIntensityData)
                    {
                        intensityArray = ReadBinaryArray(
                            binaryDataArray.RequiredElement(binaryName),
                            hasZlibCompression,
                            precision);
                    }
                }
                // A spectrum missing either array yields null and is skipped by ReadScans.
                if (mzArray != null && intensityArray != null)
                {
                    if (mzArray.Length != intensityArray.Length)
                    {
                        throw new InvalidOperationException("m/z and intensity arrays have different lengths.");
                    }
                    // PercentStreamRead is sampled after this spectrum has been read.
                    var description = new ScanDescription(retentionTime, scanNumber, PercentStreamRead, precursorMz,
                        parameters.IndicatedDataType, parameters.IonizationPolarity, default(EnergyLevel), -1);
                    scan = new SingleBinScanData(mzArray, intensityArray, description);
                }
            }
            return scan;
        }

        private static double ReadPrecursor(XElement precursorList)
        {
            // Uses the isolation window of the first precursor only. First throws
            // InvalidOperationException when no cvParam has the accession.
            XElement isolationWindow = precursorList
                .RequiredElement(precursorName)
                .RequiredElement(isolationWindowName);
            XElement targetMzElement = isolationWindow
                .Elements(cvParamName)
                .First(param => param.RequiredAttribute("accession").Value == "MS:1000827");
            return targetMzElement.RequiredAttributeAsNumber("value");
        }

        private static float[] ReadBinaryArray(XElement binaryNode, bool useZlibDecompression, int precision)
        {
            // Steps run in order: decode, optional inflate, then the precision check. An empty
            // payload returns early, so an empty array with no precision cvParam is still
            // accepted.
            byte[] bytes = Convert.FromBase64String(binaryNode.Value);
            if (bytes.Length == 0)
            {
                return new float[0];
            }
            if (useZlibDecompression)
            {
                using (var outputStream = new MemoryStream())        
                {
                    using (var inputStream = new MemoryStream(bytes, false))
                    {
                        // A default Inflater expects zlib-wrapped data, including the two-byte
                        // header, not raw deflate.
                        using (var decompressor = new InflaterInputStream(inputStream, new Inflater()))
                        {
                            decompressor.CopyTo(outputStream);
                            bytes = outputStream.ToArray();
                        }        
                    }
                }
            }
            // An array with no precision cvParam leaves precision at 0 and fails here.
            if (precision != 64 && precision != 32)
            {
                throw new InvalidOperationException("Invalid precision value found");
            }
            // 64-bit values are narrowed to float and keep only about seven significant digits.
            return precision == 64
                ? ConvertArray(bytes, (b, i) => (float)BitConverter.ToDouble(b, i), 8)
                : ConvertArray(bytes, BitConverter.ToSingle, 4);
        }

        private static float[] ConvertArray(byte[] data, Func<byte[], int, float> convert, int bytesPerElement)
        {
            // Trailing bytes that do not fill a whole element are dropped: 10 bytes at 4 per
            // element give 2 values.
            int count = data.Length / bytesPerElement;
            var values = new float[count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = convert(data, i * bytesPerElement);
            }
            return values;
        }
        
        private static TimeSpan ReadRetentionTime(XContainer spectrum)
        {
            // Only the first scan of the scan list is consulted.
            XElement scanElement = spectrum
                .RequiredElement(scanListName)
                .RequiredElement(scanName);
            string[] rtAccessions = { "MS:1000826", "MS:1000016" };

            // The first cvParam with either accession wins; First throws InvalidOperationException
            // if neither is present.
            XElement retentionTimeElement = scanElement
                .Elements(cvParamName)
                .First(param => rtAccessions.Contains(param.RequiredAttribute("accession").Value));
            double elutionTime = retentionTimeElement.RequiredAttributeAsNumber("value");

            // Any unit other than the two below makes the whole read fail, not just this scan.
            switch (retentionTimeElement.RequiredAttribute("unitAccession", "Retention time units unspecified").Value)
            {
                case "UO:0000031": // Minutes
                    return TimeSpan.FromMinutes(elutionTime);
                case "UO:0000010": // Seconds
                    return TimeSpan.FromSeconds(elutionTime);
                default:
                    throw new InvalidOperationException("Contains invalid retention time units");
            }
        }
        
        private bool ReadReferenceableGroupParameters(XmlReader xmlReader)
        {
            // The dictionary is created even when no group list exists, so ReadScan can always
            // call Any on it.
            scanParameters = new Dictionary<string, ScanParameters>(StringComparer.Ordinal);
            if (xmlReader.ReadToDescendant("referenceableParamGroupList"))
            {
                foreach (ScanParameters parameters in ReadParameterGroups((XContainer)XNode.ReadFrom(xmlReader)))
                {
                    // Add throws ArgumentException when two groups share an id.
                    scanParameters.Add(parameters.Id, parameters);
                }
            }
            return scanParameters.Count > 0;
        }

        private static IEnumerable<ScanParameters> ReadParameterGroups(XContainer parameterGroupsNode)
        {
            // Groups without a usable MS level are dropped. A level value of 3 maps to Invalid,
            // and a group with no level cvParam keeps the default Invalid.
            return parameterGroupsNode
                .Elements(groupName)
                .Select(group => ReadParameterGroup(group))
                .Where(p => p.MsLevel != MsLevel.Invalid);
        }

        private static ScanParameters ReadParameterGroup(XElement groupNode)
        {
            var parameters = new ScanParameters();
            parameters.Id = groupNode.RequiredAttribute("id").Value;
            // Later cvParams overwrite earlier ones for the same property, and unknown accessions
            // are ignored. Polarity and data type keep their enum defaults when absent.
            foreach (XElement cvParam in groupNode.Elements(cvParamName))
            {
                switch (cvParam.RequiredAttribute("accession").Value)
                {
                    case "MS:1000130":
                        parameters.IonizationPolarity = Polarity.Positive;
                        break;
                    case "MS:1000129":
                        parameters.IonizationPolarity = Polarity.Negative;
                        break;
                    case "MS:1000127":
                        parameters.IndicatedDataType = ProfiledOrCentroided.Centroided;
                        break;
                    case "MS:1000128":
                        parameters.IndicatedDataType = ProfiledOrCentroided.Profile;
                        break;
                    case "MS:1000511":
                        parameters.MsLevel = ParseMsLevel((int)cvParam.RequiredAttributeAsNumber("value"));
                        break;
                    case "MS:1000579":
                        parameters.MsLevel = MsLevel.Ms;
                        break;
                }
            }
            return parameters;
        }

        private static MsLevel ParseMsLevel(int level)
        {
            // Only levels 1 and 2 are recognised; anything else marks the parameters as unusable.
            switch (level)
            {
                case 1:
                    return MsLevel.Ms;
                case 2:
                    return MsLevel.Msms;
                default:
                    return MsLevel.Invalid;
            }
        }

        public void Dispose()
        {
            // Closes the stream the constructor received, which releases the file opened by
            // OpenFile.
            stream.Close();
        }
    }

    /// <summary>
    /// Settings from one referenceable group, or from one spectrum when no groups exist.
    /// </summary>
    public class ScanParameters
    {
        public string Id { get; set; }
        public MsLevel MsLevel { get; set; }
        public ProfiledOrCentroided IndicatedDataType { get; set; }
        public Polarity IonizationPolarity { get; set; }
    }

    /// <summary>
    /// Invalid is listed first, so it is the default value of an unset MsLevel.
    /// </summary>
    public enum MsLevel { Invalid, Ms, Msms };
}
