// Stand-in for the AXISFILEWRITERLib COM interop assembly: the file writer over the Windows Media
// Format runtime. It writes no ASF. The file at the path given to BeginRecord gets a plain text
// record of the calls received, one line each, in the order received: the member name, then its
// arguments separated by spaces, bytes as hexadecimal and text with \, CR and LF escaped as \\, \r
// and \n. EndRecording writes the last line and closes the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AXISFILEWRITERLib
{
    public interface AxisFileWriter
    {
        bool AddSignature { get; set; }

        string SignaturePassword { get; set; }

        int Options { get; set; }

        IAxisAttributeStore AttributeStore { get; }

        bool CheckRecordingCapability();

        void BeginRecord(string fileName, byte[] mediaType);

        void WriteStreamSample(ushort streamNumber, ulong sampleTime, uint flags, byte[] sample);

        void EndRecording();
    }

    /// <summary>
    /// The file's header attributes, each a name and a value.
    /// </summary>
    public interface IAxisAttributeStore
    {
        void Set(string name, object value);
    }

    /// <summary>
    /// Lines received before BeginRecord names the file are kept and written first.
    /// </summary>
    public class AxisFileWriterClass : AxisFileWriter
    {
        private readonly List<string> pendingLines = new List<string>();
        private StreamWriter file;
        private bool addSignature;
        private string signaturePassword;
        private int options;

        public AxisFileWriterClass()
        {
            this.AttributeStore = new AttributeStoreRecord(this);
        }

        public bool AddSignature
        {
            get { return this.addSignature; }
            set { this.addSignature = value; this.Record("AddSignature " + value); }
        }

        public string SignaturePassword
        {
            get { return this.signaturePassword; }
            set { this.signaturePassword = value; this.Record("SignaturePassword " + Escape(value)); }
        }

        public int Options
        {
            get { return this.options; }
            set { this.options = value; this.Record("Options " + value.ToString(CultureInfo.InvariantCulture)); }
        }

        public IAxisAttributeStore AttributeStore { get; }

        /// <summary>
        /// The stand-in needs no media runtime, so it can always record.
        /// </summary>
        public bool CheckRecordingCapability()
        {
            return true;
        }

        public void BeginRecord(string fileName, byte[] mediaType)
        {
            if (this.file == null)
            {
                AsComCall(() => this.file = new StreamWriter(fileName, false, new UTF8Encoding(false)));
                this.pendingLines.ForEach(this.Record);
                this.pendingLines.Clear();
            }

            this.Record("BeginRecord " + Hex(mediaType));
        }

        public void WriteStreamSample(ushort streamNumber, ulong sampleTime, uint flags, byte[] sample)
        {
            this.Record(string.Format(
                CultureInfo.InvariantCulture, "WriteStreamSample {0} {1} {2} {3}", streamNumber, sampleTime, flags, Hex(sample)));
        }

        /// <summary>
        /// Without a BeginRecord there is no file, and nothing is written.
        /// </summary>
        public void EndRecording()
        {
            this.Record("EndRecording");
            this.pendingLines.Clear();
            if (this.file != null)
            {
                AsComCall(() => this.file.Dispose());
                this.file = null;
            }
        }

        private void Record(string line)
        {
            if (this.file == null)
            {
                this.pendingLines.Add(line);
            }
            else
            {
                AsComCall(() => this.file.WriteLine(line));
            }
        }

        private static void AsComCall(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A COM object reports a failure as an HRESULT, which interop raises as COMException.
                throw new COMException(e.Message, e.HResult);
            }
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static string Escape(string text)
        {
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Records "Set", the name, the value's type code and the value. Bytes are hexadecimal; an
        /// enumeration value is its underlying integer, as a COM VARIANT carries it.
        /// </summary>
        private class AttributeStoreRecord : IAxisAttributeStore
        {
            private readonly AxisFileWriterClass writer;

            public AttributeStoreRecord(AxisFileWriterClass writer)
            {
                this.writer = writer;
            }

            public void Set(string name, object value)
            {
                if (value is Enum)
                {
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
                }

                var text = value is byte[] bytes
                    ? "Bytes " + Hex(bytes)
                    : Convert.GetTypeCode(value) + " " + Escape(Convert.ToString(value, CultureInfo.InvariantCulture));
                this.writer.Record("Set " + Escape(name) + " " + text);
            }
        }
    }
}
