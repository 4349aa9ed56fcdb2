/*
 * Keeps each written byte array as a chunk tagged with its absolute offset, so positions keep
 * counting from the first write even after old data is dropped. Write appends and moves the end.
 * Trim raises the start and discards chunks lying wholly before it. GetBuffer and the indexer read
 * by absolute position, and all list access is locked.
 */
using System.Linq;

namespace Obratia.Stanza.SttRunner;

public class TrimmableStream
{
    private record Chunk(long Offset, byte[] Data);
        
    private readonly List<Chunk> _chunks;
    private long _end;
    private long _start;

    public long Position => _end;
    public long AvailableLength => _end - _start;

    public TrimmableStream()
    {
        _chunks = new List<Chunk>();
        _end = 0;
        _start = 0;
    }

    public void Write(byte[] data)
    {
        lock (_chunks)
        {
            _chunks.Add(new Chunk(_end, data));
            _end += data.Length;
        }
    }
        
    public async Task WriteAsync(byte[] data)
    {
        Write(data);
        await Task.Yield();
    }

    public byte[] GetBuffer(long start = 0, long length = -1)
    {
        // The default length is the absolute end position, not the available length.
        if (length == -1)
            length = Position;
        lock (_chunks)
        {
            var buffer = new byte[length];
            // Bytes requested from before the trimmed start stay zero: with _start 100,
            // GetBuffer(40, 100) leaves 60 leading zeros and then copies 40 bytes from offset 100.
            var pos = Math.Min(Math.Max(_start - start, 0), length);
            var remains = length - pos;
            start = Math.Max(start, _start);
            foreach (var chunk in _chunks)
            {
                if (start + length >= chunk.Offset && start <= chunk.Offset + chunk.Data.Length)
                {
                    var s = Math.Max(start - chunk.Offset, 0);
                    var l = Math.Min(chunk.Data.Length - s, remains);
                    Array.Copy(chunk.Data, s, buffer, pos, l);
                    pos += l;
                    remains -= l;
                    if (remains <= 0)
                        break;
                } 
            }
            return buffer;
        }
    }

    public void Trim(long trim)
    {
        // The start only moves forward, and a chunk that straddles the new start is kept whole.
        if (trim <= _start) return;
        lock (_chunks)
        {
            _chunks.RemoveAll(c => c.Offset + c.Data.Length < trim);
            _start = trim;
        }
    }

    public byte this[long index]
    {
        get
        {
            lock (_chunks)
            {
                var chunk = _chunks.FirstOrDefault(c => c.Offset <= index && c.Offset + c.Data.Length > index);
                if (chunk == null)
                    throw new ArgumentOutOfRangeException();
                return chunk.Data[index - chunk.Offset];
            }
        }
    }
}
