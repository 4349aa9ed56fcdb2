using System;
using System.IO;
using System.Text;

namespace Obratia.Stanza.PlainTextImport
{
    // Reads the characters of a stream in the given encoding; the stream itself stays open.
    public sealed class CharacterStream : IDisposable
    {
        private readonly StreamReader _reader;

        public CharacterStream(Stream stream, Encoding encoding, int bufferSize)
        {
            _reader = new StreamReader(stream, encoding, true, bufferSize, leaveOpen: true);
        }

        // next character, or -1 at the end of the stream
        public int Read() => _reader.Read();

        public void Dispose() => _reader.Dispose();
    }
}
