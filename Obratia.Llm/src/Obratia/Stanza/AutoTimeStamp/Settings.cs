/*
 * Fixed tuning constants for automatic time stamping: edit penalties plus gap, duration and
 * confidence limits.
 */
namespace Obratia.Stanza.AutoTimeStamp
{
    public class Settings
    {
        /// <summary>
        /// Insertion (0.9) costs less than deletion (1), which costs less than substitution (1.1).
        /// </summary>
        public const float InsertionPenalty = 0.9f;
        public const float DeletionPenalty = 1f;
        public const float SubstitutionPenalty = 1.1f;
        public const float MaxGapClosure = 1f;
        public const float SubstitutionConfidencePenalty = .5f;
        public const float MinDuration = .2f; // minimum word length
        public const float MinConfidence = .7f;
    }
}
