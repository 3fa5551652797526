/*
 * Holds either an accepted value or a failure reason, and acceptance is decided only by whether
 * Value is non-null.
 */
using System.Diagnostics.CodeAnalysis;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core;

public sealed record VerificationResult<T>
    where T : class
{
    private VerificationResult(T? value, FailureReason? failure)
    {
        Value = value;
        Failure = failure;
    }

    public T? Value { get; }

    public FailureReason? Failure { get; }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Failure))]
    public bool IsAccepted => Value is not null;

    /// <summary>
    /// Rejects null so that an accepted result always has a value, keeping IsAccepted and the
    /// nullability attributes truthful.
    /// </summary>
    internal static VerificationResult<T> Accept(T value)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        return new VerificationResult<T>(value, null);
    }

    internal static VerificationResult<T> Reject(FailureReason failure) =>
        new(null, failure);
}
