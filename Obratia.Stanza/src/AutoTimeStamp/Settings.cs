namespace Obratia.Stanza.AutoTimeStamp
{
    class Settings
    {
        // http://graphonline.ru/en/
        // y = 0.9x
        public const float InsertionPenalty = 0.9f;
        // y = x
        public const float DeletionPenalty = 1.0f;
        // y = 1.1x
        public const float SubstitutionPenalty = 1.1f;
        // y = min(0.5x, 1)
        public const float MaxGapClosure = 1.0f;
        // f(x) = 0.5x
        // Substitutions that would have the wrong timestamp is as good as a deletion, however, the resulting timestamp may still be valid if it is
        // in between the actual previous word and the current word. However, a penalty should still be applied in this case, since it may not be valid.
        public const float SubstitutionConfidencePenalty = 0.5f;
        public const float MinDuration = 0.2f;
        public const float MinConfidence = 0.7f;
    }
}
