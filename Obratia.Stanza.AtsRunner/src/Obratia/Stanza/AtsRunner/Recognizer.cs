/*
 * Wraps a Vosk recognizer whose grammar is limited to one reference script. Init must run first,
 * since ProcessAudio and GetFinalResult throw while no recognizer exists. Init loads the model for
 * the language from a folder beside the running assembly and replaces any earlier model and
 * recognizer. ProcessAudio returns result JSON only when Vosk completes an utterance, and null
 * otherwise.
 */
using Vosk;
using System;
using System.IO;
using System.Reflection;


namespace Obratia.Stanza.AtsRunner
{
	class Recognizer
	{
		private VoskRecognizer rec;
		private Model model;

		public Recognizer() 
		{
			Vosk.Vosk.SetLogLevel(-1);

		}

		public void Dispose()
		{
			rec?.Dispose();
			model?.Dispose();
		}

		public void Init(float sampleRate, 
			             string referenceScript,
						 string language = "en")
		{
			string modelPath = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
							  "AutoTimeStamp", "Models", language);
			if (!Directory.Exists(modelPath))
			{
				throw new Exception("Missing '" + modelPath + "'");
			}
			rec?.Dispose();
			rec = null;
			model?.Dispose();
			model = new Model(modelPath);
			// Backslashes are escaped before quotes so that the backslashes added for quotes are
			// not doubled. The grammar is a JSON list of two phrases: the script framed by
			// unknown-word tokens, and an unknown token alone.
			string escapedScript = referenceScript.Replace("\\", "\\\\").Replace("\"", "\\\"");
			string grammar = "[\"[unk] " + escapedScript + " [unk]\", \"[unk]\"]";
			rec = new VoskRecognizer(model, sampleRate, grammar);
			rec.SetMaxAlternatives(0);
			rec.SetWords(true);
		}

		public string ProcessAudio(byte[] buffer)
		{
			if (rec == null) throw new NullReferenceException();
            if (rec.AcceptWaveform(buffer, buffer.Length))
            {                
                return rec.Result();
            }

			return null;
		}

		public string GetFinalResult()
		{
			if (rec == null) throw new NullReferenceException();
			// Flush any remaining audio to get the final transcript
			byte[] buffer = new byte[1];
			rec.AcceptWaveform(buffer, 0);

			return rec.FinalResult();
		}

		public void Reset()
		{
			rec?.Reset();
		}
	} 
}
