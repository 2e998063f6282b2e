/*
 * Parses the 44-byte flash header, either from the first bytes of an .sft file or from the bytes
 * an instrument sends for HEADER. Both paths end in the byte-array constructor, which decodes the
 * fixed layout. Create wraps the file constructor and turns any failure into a logged null. All
 * fields are set once and are read-only afterwards.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Waters
{
    /// <summary>
    /// The header at the start of an .sft firmware file, which is also what an instrument reports
    /// of the image it runs: 44 bytes, little-endian, with the image after it.
    /// </summary>
    public class FlashHeader
    {
        public const int Length = 44;

        private UInt16 _ProductID = 0;
        private UInt16 _prodIDExt = 0;
        private byte _PersonalityID = 0;
        private byte _CPUID = 0;
        private bool _ItisApplication = false;
        private UInt32 _IMGcheckField = 0;
        private string _ProdName = String.Empty;
        private string _Version = String.Empty;

        public FlashHeader(string filepath)
            : this(ReadHeader(filepath))
        {
        }

        /// <summary>
        /// Layout: bytes 0-1 ProductID, 2-3 prodIDExt, 4 PersonalityID, 5 CPUID, 6 application
        /// flag, 8-11 check field, 12-27 name, 28-43 version. Byte 7 is not read. An array shorter
        /// than 44 bytes throws.
        /// </summary>
        public FlashHeader(byte[] header)
        {
            _ProductID = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(header, 0, 2));
            _prodIDExt = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(header, 2, 2));
            _PersonalityID = header[4];
            _CPUID = header[5];
            // Only a value of exactly 1 counts as an application; any other byte means false.
            _ItisApplication = header[6] == 1;
            _IMGcheckField = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(header, 8, 4));
            _ProdName = ReadText(header, 12);
            _Version = ReadText(header, 28);
        }

        public static FlashHeader Create(string filepath)
        {
            try
            {
                return new FlashHeader(filepath);
            }
            catch (Exception ex)
            {
                AutoLogger.ErrorLog(ex, String.Format("FlashHeader.Create(filepath={0})", filepath));
                return null;
            }
        }

        public UInt16 ProductID
        {
            get { return _ProductID; }
        }

        public UInt16 prodIDExt
        {
            get { return _prodIDExt; }
        }

        public byte PersonalityID
        {
            get { return _PersonalityID; }
        }

        public byte CPUID
        {
            get { return _CPUID; }
        }

        public bool ItisApplication
        {
            get { return _ItisApplication; }
        }

        public UInt32 IMGcheckField
        {
            get { return _IMGcheckField; }
        }

        public string ProdName
        {
            get { return _ProdName; }
        }

        public string Version
        {
            get { return _Version; }
        }

        private static byte[] ReadHeader(string filepath)
        {
            byte[] header = new byte[Length];
            using (FileStream stream = File.OpenRead(filepath))
            {
                // Throws EndOfStreamException when the file is shorter than 44 bytes, so a
                // truncated file fails here and Create returns null.
                stream.ReadExactly(header, 0, Length);
            }
            return header;
        }

        private static string ReadText(byte[] header, int offset)
        {
            // Takes 16 ASCII bytes and trims trailing NULs: "1.10" followed by 12 zero bytes gives
            // "1.10".
            return Encoding.ASCII.GetString(header, offset, 16).TrimEnd('\0');
        }
    }
}
