/*
 * Commands report their outcome as one of these classes, and the ResultType override is the only
 * kind marker. A subclass that doesn't override it reports its base's kind: SuccessWithPayload
 * reports Success, while NotFound is a Failure that reports NotFound.
 */
using System.Collections.Generic;

namespace Obratia.Stanza
{
    /// <summary>
    /// Outcome of a command, a hub call or a settings change; ResultType tells the kind to clients.
    /// </summary>
    public abstract class Result
    {
        public abstract ResultType ResultType { get; }
    }

    public class Success : Result
    {
        public static Success Instance { get; } = new();

        public override ResultType ResultType => ResultType.Success;
    }

    public class SuccessWithPayload<T> : Success
    {
        public SuccessWithPayload(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    public class Failure : Result
    {
        /// <summary>
        /// Called with no arguments, Reason is an empty list, not null.
        /// </summary>
        public Failure(params string[] reason)
        {
            Reason = reason;
        }

        public IReadOnlyList<string> Reason { get; }

        public override ResultType ResultType => ResultType.Failure;
    }

    public class InvalidCommand : Failure
    {
        public InvalidCommand(string reason) : base(reason)
        {
        }

        public override ResultType ResultType => ResultType.InvalidCommand;
    }

    public class NotFound<T> : Failure
    {
        /// <summary>
        /// The id becomes the only entry of Reason.
        /// </summary>
        public NotFound(string id) : base(id)
        {
        }

        public override ResultType ResultType => ResultType.NotFound;
    }

    /// <summary>
    /// It derives from Result rather than Failure, so a type test for Failure doesn't match it.
    /// </summary>
    public class NotAuthorized : Result
    {
        public static NotAuthorized Instance { get; } = new();

        public override ResultType ResultType => ResultType.Forbidden;
    }
}
