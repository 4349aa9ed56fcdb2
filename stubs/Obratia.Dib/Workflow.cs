// Stand-in for the Dib workflow engine: each ContainerWriter of a script gets the bytes of the script's first ContainerReader input (a file or an http(s) address); nothing is rendered.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obratia.Dib
{
    public class CTopology : CObject
    {
        internal readonly string Input;
        internal readonly List<(string path, string format)> Outputs;

        internal CTopology(string input, List<(string path, string format)> outputs)
        {
            Input = input;
            Outputs = outputs;
        }
    }

    public class CParser : CObject
    {
        private const string Literal = "\"(?:[^\"\\\\]|\\\\.)*\"";

        /// <summary>Gives null when the script has no ContainerReader input or no ContainerWriter.</summary>
        public CTopology? ParseString(CString script, CStringCVariantDictionary variables)
        {
            string text = script.GetChars();
            var reader = Regex.Match(text, $@"new\s+ContainerReader\s*\(\s*(?:(?<path>{Literal})|(?<name>\w+)\s*(?:\[|\)))");
            if (!reader.Success)
                return null;
            string? input = reader.Groups["path"].Success ? reader.Groups["path"].Value : null;
            if (input == null)
            {
                // var inputs = ["a", "b"]; or var name = "a";
                var value = Regex.Match(text, $@"var\s+{reader.Groups["name"].Value}\s*=\s*\[?\s*(?<path>{Literal})");
                if (!value.Success)
                    return null;
                input = value.Groups["path"].Value;
            }
            var outputs = Regex.Matches(text, $@"new\s+ContainerWriter\s*\(\s*(?<path>{Literal})\s*(?:,\s*'(?<format>[^']*)')?")
                .Select(m => (JsonSerializer.Deserialize<string>(m.Groups["path"].Value)!, m.Groups["format"].Value))
                .ToList();
            return outputs.Count == 0 ? null : new CTopology(JsonSerializer.Deserialize<string>(input)!, outputs);
        }
    }

    public class CWorkflow : CObject
    {
        private const float Step = 0.25f;
        private readonly CTopology _topology;
        private byte[]? _input;
        private CResult _result = CResult.Ok;
        private float _progress;
        private bool _stopped;

        public CWorkflow(CTopology topology) => _topology = topology;

        public CResult Begin()
        {
            _input = MediaSource.ReadAllBytes(_topology.Input);
            if (_input == null)
                _result = CResult.Fail($"ContainerReader: couldn't open '{_topology.Input}'");
            return _result;
        }

        public bool IsEndOfStream() => _stopped || _progress >= 1f;

        public void Stop() => _stopped = true;

        public CResult GetResult() => _result;

        /// <summary>Each poll moves the work on a step; the last step writes the outputs.</summary>
        public float GetProgress()
        {
            if (_result.Failed() || _stopped || _progress >= 1f)
                return _progress;
            if (_progress + Step >= 1f)
                WriteOutputs();
            if (!_result.Failed())
                _progress = Math.Min(1f, _progress + Step);
            return _progress;
        }

        /// <summary>A folder writer (a path ending in a separator, or 'avid') gets a file named like the input inside the folder.</summary>
        private void WriteOutputs()
        {
            try
            {
                foreach (var (path, format) in _topology.Outputs)
                {
                    string target = path;
                    if (format == "avid" || path.EndsWith('/') || path.EndsWith('\\'))
                    {
                        Directory.CreateDirectory(path);
                        target = Path.Combine(path, Path.GetFileName(_topology.Input));
                    }
                    File.WriteAllBytes(target, _input!);
                }
            }
            catch (Exception e)
            {
                _result = CResult.Fail($"ContainerWriter: {e.Message}");
            }
        }

        public CResult End() => _result;
    }
}
