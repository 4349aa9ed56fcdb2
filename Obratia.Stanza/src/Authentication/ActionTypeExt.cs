/*
 * Provides two fixed ActionType values: None as zero and All as Int32.MaxValue.
 */
using System;

namespace Obratia.Stanza.Authentication;

public static class ActionTypeExt
{
    public static ActionType None => 0;

    public static ActionType All => (ActionType)Int32.MaxValue;
}
