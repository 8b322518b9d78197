/*
 * Implements the generic data-reader interface for mzML files. Files are chosen by dialog or by
 * path and described through ImportExportHelper. CreateReader opens a file as a read-only stream
 * and wraps it in an MzMlReader, which owns the stream and closes it on dispose. ReadNextScan then
 * pulls one scan per call until it returns null. File-access and XML errors surface as
 * InvalidOperationException with a short message and the original as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using WcfRawDataReaderClient;

namespace MzMLDataReader
{
    public class MzMlGenericDataReader : IGenericDataReader
    {
        public static IEnumerable<string> BrowseForFiles(IWin32Window parent)
        {
            using (var fileBrowser = new OpenFileDialog
            {
                Title = "Select files",
                Multiselect = true,
                SupportMultiDottedExtensions = true,
                Filter = "mzML files (*.mzML)|*.mzML"
            })
            {
                // Cancelling the dialog yields an empty sequence rather than null.
                return fileBrowser.ShowDialog(parent) == DialogResult.OK
                    ? fileBrowser.FileNames
                    : Enumerable.Empty<string>();
            }
        }

        public IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent)
        {
            // The dialog is shown right away, but each file record is built only when the result
            // is enumerated, so enumerating twice builds the records twice.
            return from f in BrowseForFiles(parent)
                   select ImportExportHelper.ImportedFile(f, string.Empty, new byte[0], null);
        }

        public IEnumerable<IDictionary<string, object>> ChooseSamples(IEnumerable<string> paths)
        {
            return from f in paths
                   select ImportExportHelper.ImportedFile(f, string.Empty, new byte[0], null);
        }

        public IDisposable CreateReader(string fileName, byte[] parameters)
        {
            try
            {
                // The MzMlReader constructor closes the stream itself if it throws, so the handle
                // is not left open here.
                return new MzMlReader(OpenFile(fileName));
            }
            catch (XmlException e)
            {
                throw new InvalidOperationException("File is not valid xml", e);
            }
        }

        public IEnumerable<Stream> Streams(string fileName, byte[] parameters)
        {
            // No reader wraps this stream, so the caller owns it and must close it.
            return new[] { OpenFile(fileName) };
        }

        private static Stream OpenFile(string fileName)
        {
            try
            {
                // FileShare.Read lets other processes read the file while it is open but not write
                // to it. Exceptions not caught below, such as FileNotFoundException, propagate
                // unchanged.
                return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (ArgumentException e)
            {
                throw new InvalidOperationException("Invalid file name", e);
            }
            catch (NotSupportedException e)
            {
                throw new InvalidOperationException("Invalid file name", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new InvalidOperationException("Cannot access file", e);
            }
            catch (PathTooLongException e)
            {
                throw new InvalidOperationException("Path is too long", e);
            }
            catch (DirectoryNotFoundException e)
            {
                throw new InvalidOperationException("File does not exist", e);
            }
        }

        public IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            try
            {
                // The cast throws InvalidCastException for any reader that did not come from
                // CreateReader. Spectra are parsed lazily, so malformed XML can surface on any
                // call, not only when the reader is created.
                var mzMlReader = (MzMlReader) reader;
                return mzMlReader.MoveNext() ? ImportExportHelper.FormatForOutput(mzMlReader.Current) : null;
            }
            catch (XmlException e)
            {
                throw new InvalidOperationException("File is not valid xml", e);
            }
        }

        /// <summary>
        /// Pass-through hook: the data is returned untouched and the reader is not consulted.
        /// </summary>
        public IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data)
        {
            return data;
        }

        public IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data)
        {
            return data;
        }

        public XElement GetConversionDetails(IDisposable reader)
        {
            // No conversion settings are recorded, so an empty element is returned.
            return new XElement("conversionDetails");
        }
    }
}
