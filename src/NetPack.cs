/*
 * Builds and parses packets in one MemoryStream, with integers in big-endian network order.
 * Writing starts at offset 2 to leave room for a 2-byte header, which GetSendBytes fills with the
 * body length before copying out the packet. For reading, LoadBytes resets the position to 0
 * first. Strings are written and read with a 2-byte UTF-8 length prefix.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace GameLoader
{
    /// <summary>
    /// Endian-specific methods for manipulating binary data
    /// with a BinaryReader
    /// </summary>
    public class NetPack
    {
        private MemoryStream stream;
        private NetBinaryReader reader;
        private BinaryWriter writer;

        /// <summary>
        /// Shared scratch buffer for UTF-8 string encoding; 32767 bytes is the largest length the
        /// short prefix can carry.
        /// </summary>
        private byte[] strByteArray = new byte[32767];

        public NetPack()
        {
            // Get then moves the position to 2, past the header space, and the first write past
            // the end fills the two header bytes with zeros.
            stream = new MemoryStream(2);
            Get();
            writer = new BinaryWriter(stream);
            reader = new NetBinaryReader(stream);
        }

        #region OPERATION

        /// <summary>
        /// Overwrites from offset 0 and rewinds, so reads begin at the first byte of data,
        /// including any header it carries.
        /// </summary>
        public void LoadBytes(byte[] data)
        {
            if (data == null || data.Length <= 0)
                return;

            stream.Position = 0;
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }

        public void SetPosition(int index)
        {
            if (stream == null)
                return;
            stream.Position = index;
        }

        public int GetPosition()
        {
            if (stream == null)
                return 0;
            return (int)stream.Position;
        }

        public void Push()
        {
        }

        public void Get()
        {
            stream.Position = 2L;
        }

        #endregion

        #region READ

        public byte ReadByte()
        {
            return reader.ReadByte();
        }

        public Boolean ReadBoolean()
        {
            return reader.ReadBoolean();
        }

        public Int16 ReadShort()
        {
            // Converts from network (big-endian) order to the host's order; the write methods
            // apply the reverse conversion.
            return IPAddress.NetworkToHostOrder(reader.ReadInt16());
        }

        public Int32 ReadInt()
        {
            return IPAddress.NetworkToHostOrder(reader.ReadInt32());
        }

        public long ReadLong()
        {
            return IPAddress.NetworkToHostOrder(reader.ReadInt64());
        }

        public String ReadString()
        {
            Int16 length = ReadShort();
            // Decodes straight from the MemoryStream's internal buffer at the current position,
            // then advances past the string. The base stream must therefore be a MemoryStream.
            byte[] buffer = (reader.BaseStream as MemoryStream).GetBuffer();
            string t = Encoding.UTF8.GetString(buffer, (int)reader.BaseStream.Position, length);
            reader.BaseStream.Position += length;
            return t;
        }

        public Byte[] ReadBytes()
        {
            Int16 length = ReadShort();
            Byte[] bytes = reader.ReadBytes(length);
            return bytes;
        }

        #endregion READ

        #region WRITE

        public void WriteByte(byte b)
        {
            writer.Write(b);
        }

        public void WriteBoolean(Boolean b)
        {
            writer.Write(b);
        }

        public void WriteShort(short v)
        {
            writer.Write(IPAddress.HostToNetworkOrder(v));
        }

        public void WriteInt(int v)
        {
            writer.Write(IPAddress.HostToNetworkOrder(v));
        }

        public void WriteLong(long v)
        {
            writer.Write(IPAddress.HostToNetworkOrder(v));
        }

        public void WriteLongString(String str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                // Parses a decimal string into an 8-byte value. Null or empty writes nothing, and
                // a non-numeric string throws from long.Parse.
                long lValue = long.Parse(str);
                WriteLong(lValue);
            }
        }

        public void WriteBytes(Byte[] v)
        {
            if (v != null && v.Length > 0)
            {
                // Writes raw bytes with no length prefix, unlike ReadBytes, which expects one.
                stream.Write(v, 0, v.Length);
            }
        }

        public void WriteString(String str)
        {
            if (str != null)
            {
                // Example: héllo encodes to 6 UTF-8 bytes, written as 00 06 followed by those
                // bytes.
                int count = Encoding.UTF8.GetBytes(str, 0, str.Length, strByteArray, 0);
                WriteShort((short)(count));
                stream.Write(strByteArray, 0, count);
            }
        }

        public byte[] GetSendBytes()
        {
            // Example: after writing one int from offset 2 the position is 6, so the header
            // becomes 00 04 and the 6-byte packet is returned. The position is restored to the end
            // so further writes append.
            short length = (short)stream.Position;
            byte[] bytes = new byte[length];

            stream.Position = 0;
            WriteShort((short)(length - 2));

            stream.Position = 0;
            stream.Read(bytes, 0, length);
            stream.Position = length;

            return bytes;
        }

        public string HexString()
        {
            StringBuilder sb = new StringBuilder("");
            // Calls GetSendBytes, which also rewrites the header, then prints each byte as two
            // upper-case hex digits.
            byte[] bytes = GetSendBytes();

            if (bytes != null || bytes.Length > 0)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(string.Format("{0:X2}", bytes[i]));
                }
            }

            return sb.ToString();
        }
        #endregion WRITE
    }
}
