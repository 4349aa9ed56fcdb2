/*
 * Speech job status; Opened is 0, so an unset state reads Opened.
 */
namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public enum JobState
    {
        Opened,

        Closed,

        Failed
    }
}
