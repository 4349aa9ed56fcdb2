// Stand-in for the Vosk speech recognizer: the grammar's words, spread over the voiced span of the audio, in Vosk's JSON result shape.
using System.Text.Json;

namespace Vosk
{
    public static class Vosk
    {
        public static void SetLogLevel(int level) { }
    }

    public class Model : IDisposable
    {
        public Model(string path)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException($"Failed to create a model from '{path}'");
        }

        public void Dispose() { }
    }

    public class VoskRecognizer : IDisposable
    {
        private readonly float _sampleRate;
        private string[] _words = [];
        private readonly List<float> _audio = new();
        // samples given before _audio, so times count from the recognizer's creation
        private long _offset;
        private bool _withWords;

        public VoskRecognizer(Model model, float sampleRate, string grammar)
        {
            _sampleRate = sampleRate;
            SetGrammar(grammar);
        }

        /// <summary>The words of the grammar's first phrase, without [unk].</summary>
        public void SetGrammar(string grammar) =>
            _words = (JsonSerializer.Deserialize<string[]>(grammar)?.FirstOrDefault() ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "[unk]").ToArray();

        public void SetMaxAlternatives(int alternatives) { }

        public void SetWords(bool words) => _withWords = words;

        /// <summary>16-bit little-endian PCM.</summary>
        public bool AcceptWaveform(byte[] data, int length)
        {
            for (int i = 0; i + 1 < length; i += 2)
                _audio.Add(BitConverter.ToInt16(data, i));
            return false;
        }

        public bool AcceptWaveform(float[] data, int length)
        {
            _audio.AddRange(data.Take(length));
            return false;
        }

        public string Result() => Recognize();

        public string FinalResult() => Recognize();

        public void Reset()
        {
            _offset += _audio.Count;
            _audio.Clear();
        }

        /// <summary>Voiced = 10 ms windows above a tenth of the loudest one; words share the span from the first to the last in proportion to their length.</summary>
        private string Recognize()
        {
            int window = Math.Max(1, (int)(_sampleRate / 100));
            var energy = _audio.Chunk(window).Select(w => Math.Sqrt(w.Average(s => (double)s * s))).ToArray();
            double loudest = energy.DefaultIfEmpty(0).Max();
            int first = Array.FindIndex(energy, e => e > loudest / 10);
            int last = Array.FindLastIndex(energy, e => e > loudest / 10);
            string json;
            if (loudest <= 0 || _words.Length == 0)
                json = JsonSerializer.Serialize(new { text = "" });
            else
            {
                double start = (_offset + (long)first * window) / _sampleRate;
                double span = (_offset + Math.Min(_audio.Count, (long)(last + 1) * window)) / _sampleRate - start;
                double total = _words.Sum(w => w.Length), done = 0;
                var result = _words.Select(w => new
                {
                    conf = 1.0,
                    end = Math.Round(start + span * (done += w.Length) / total, 6),
                    start = Math.Round(start + span * (done - w.Length) / total, 6),
                    word = w
                }).ToList();
                json = _withWords
                    ? JsonSerializer.Serialize(new { result, text = string.Join(' ', _words) })
                    : JsonSerializer.Serialize(new { text = string.Join(' ', _words) });
            }
            Reset();
            return json;
        }

        public void Dispose() { }
    }
}
