using Vosk;
using System;
using System.IO;
using System.Reflection;


namespace Obratia.Stanza.AtsRunner
{
	class Recognizer
	{
		private VoskRecognizer rec;

		public Recognizer() 
		{
			Vosk.Vosk.SetLogLevel(-1);

		}

		public void Dispose()
		{
			rec?.Dispose();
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
			Model model = new Model(modelPath);
			string grammar = "[\"[unk] " + referenceScript + " [unk]\", \"[unk]\"]";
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
