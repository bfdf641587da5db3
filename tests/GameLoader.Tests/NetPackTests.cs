/*
 * Checks NetPack's wire form and round trip: a two-byte length and then each value big-endian,
 * read back in the same order after LoadBytes; a null string or empty input should add nothing.
 */
using System;
using Xunit;

namespace GameLoader.Tests
{
    public class NetPackTests
    {
        [Fact]
        public void PacketIsBuiltBigEndianAndReadBack()
        {
            NetPack pack = new NetPack();
            pack.WriteByte(7);
            pack.WriteBoolean(true);
            pack.WriteShort(0x0102);
            pack.WriteInt(-5);
            pack.WriteLong(1234567890123);
            pack.WriteLongString("9007199254740993");
            pack.WriteString("héllo");
            byte[] bytes = pack.GetSendBytes();

            // The first two bytes hold the length of the rest, big-endian; e.g. a 40-byte packet
            // would start 0x00 0x26.
            Assert.Equal(bytes.Length - 2, (bytes[0] << 8) | bytes[1]);
            // 2 length bytes, the byte 7 at 2 and the boolean at 3, so the short sits at 4..6 as
            // 01 02.
            Assert.Equal(new byte[] { 1, 2 }, bytes[4..6]);
            // After the int at 6..10 and the long at 10..18, the digits come out as an 8-byte
            // long: 9007199254740993 is 2^53 + 1, 0x0020000000000001, which a double cannot hold
            // exactly.
            Assert.Equal(new byte[] { 0, 0x20, 0, 0, 0, 0, 0, 1 }, bytes[18..26]);
            Assert.Equal(Convert.ToHexString(bytes), pack.HexString());

            NetPack received = new NetPack();
            received.LoadBytes(bytes);
            // LoadBytes keeps the length prefix, so reading starts by skipping its 2 bytes.
            received.SetPosition(2);
            Assert.Equal(7, received.ReadByte());
            Assert.True(received.ReadBoolean());
            Assert.Equal(0x0102, received.ReadShort());
            Assert.Equal(-5, received.ReadInt());
            Assert.Equal(1234567890123, received.ReadLong());
            Assert.Equal<long>(9007199254740993, received.ReadLong());
            Assert.Equal("héllo", received.ReadString());
            Assert.Equal(bytes.Length, received.GetPosition());
        }

        [Fact]
        public void NullStringAndEmptyBytesChangeNothing()
        {
            NetPack pack = new NetPack();
            pack.WriteInt(9);
            pack.WriteString(null);
            // Neither call changes the packet, which stays at length 4 and the int 9.
            pack.LoadBytes(new byte[0]);

            Assert.Equal("0004" + "00000009", pack.HexString());
        }
    }
}
