/*
 * A BinaryReader whose BaseStream property reports a stream that SetStream can replace after
 * construction; Close closes that stream and then the base reader.
 */
using System.IO;

namespace GameLoader
{
    public class NetBinaryReader : BinaryReader
    {
        private Stream _stream;

        public NetBinaryReader(Stream stream)
            : base(stream)
        {
            _stream = stream;
        }

        public void SetStream(Stream stream)
        {
            _stream = stream;
        }

        public override void Close()
        {
            _stream.Close();
            base.Close();
        }

        public override Stream BaseStream
        {
            get { return _stream; }
        }
    }
}
