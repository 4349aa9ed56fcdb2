/*
 * Fifteen operation kinds, ten of them exports; values run from 0 to 14 in declaration order, so
 * inserting one renumbers the rest.
 */
namespace Obratia.Stanza.LongRunningOperations.Operations;

public enum OperationType
{
    SpeechToText,

    ExportSubtitle,

    ExportCaption,

    ExportAvid,

    ExportMcc,

    ExportTtml,

    ExportSubtitleOverlay,

    ExportSubtitleBurnIn,

    ExportEmbedCC,

    ExportTeletext,

    ExportDvbTeletext,

    ExtractEmbedCC,

    AutoTimeStamp,

    LocalSpeechToText,
    
    LocalTranslator
}
