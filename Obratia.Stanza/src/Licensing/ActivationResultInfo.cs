/*
 * Immutable pairing of an activation outcome with an optional description, both set once in the
 * constructor.
 */
using Obratia.Licensing;

namespace Obratia.Stanza.Licensing;

public class ActivationResultInfo
{
    public ActivationResult ActivationResult { get; }

    public string? Description { get; }

    public ActivationResultInfo(ActivationResult activationResult, string? description)
    {
        ActivationResult = activationResult;
        Description = description;
    }
}
