/*
 * Holds the settings for one transcription job, such as language, output locale, extra vocabulary,
 * operating point and speaker diarization; it has no logic.
 */
namespace Obratia.Stanza.Converters
{
    public class SpeechmaticsJob
    {
        public string Language { get; set; }
        public string OutputLocale { get; set; }
        public string[] AdditionalVocab { get; set; }
        public string OperatingPoint { get; set; }
        public bool SpeakerDiarization { get; set; }

        // https://docs.speechmatics.com/features/speaker-diarization
        public string SpeakerChangeIndicator { get; set; }
    }
}
