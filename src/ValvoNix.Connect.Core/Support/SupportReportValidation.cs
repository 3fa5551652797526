/*
 * Checks a support report field by field and collects every problem into a dictionary keyed by
 * contract field name, each with one user-facing message. Validation does not stop at the first
 * failure, so an empty result means the report passed. Only a null report throws.
 */
using System.Linq;
using System.Net.Mail;
using ValvoNix.Connect.Contracts.Support;

namespace ValvoNix.Connect.Core.Support;

/// <summary>Validates cross-platform diagnostic reports before any transport sees them.</summary>
public static class SupportReportValidation
{
    /// <summary>The maximum title length.</summary>
    public const int MaxTitleLength = 120;

    /// <summary>The maximum description length.</summary>
    public const int MaxDescriptionLength = 4000;

    /// <summary>The maximum steps length.</summary>
    public const int MaxStepsLength = 2000;

    /// <summary>The maximum expected-result length.</summary>
    public const int MaxExpectedLength = 1000;

    /// <summary>The email length accepted by supported reply addresses.</summary>
    public const int MaxEmailLength = 254;

    /// <summary>The maximum diagnostics field length.</summary>
    public const int MaxDiagnosticsLength = 12_000;

    /// <summary>Validates a support report and returns its problems keyed by field name.</summary>
    /// <param name="report">The report.</param>
    /// <param name="requireEmail">Whether a reply email is mandatory.</param>
    /// <returns>Safe validation problems keyed by contract field name.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="report"/> is missing.</exception>
    public static IReadOnlyDictionary<string, string[]> Validate(
        SupportReportRequest report, bool requireEmail)
    {
        ArgumentNullException.ThrowIfNull(report);

        Dictionary<string, string[]> errors = new(StringComparer.Ordinal);
        // Each Require call sets its field's entry, so a field that fails gets exactly one
        // message.
        Require(report.SchemaVersion == 1, "SchemaVersion",
            "Unsupported report format.", errors);
        Require(report.ReportId != Guid.Empty, "ReportId", "A report reference is required.", errors);
        // Rejects the default value and any non-zero offset, so a local time that merely equals a
        // UTC instant still fails.
        Require(report.CreatedAtUtc != default
            && report.CreatedAtUtc.Offset == TimeSpan.Zero,
            "CreatedAtUtc", "A UTC report time is required.", errors);
        // Enum.IsDefined rejects numeric values cast to the category enum that match no declared
        // member.
        Require(Enum.IsDefined(report.Category), "Category", "Select a supported category.", errors);
        // Title, Description, StepsToReproduce, ExpectedBehavior and Diagnostics may be empty but
        // not null. Only the multiline fields may contain tab, LF or CR.
        ValidateText(report.Title, "Title", MaxTitleLength, false, false, errors);
        ValidateText(report.Description, "Description", MaxDescriptionLength, false, true, errors);
        ValidateText(report.StepsToReproduce, "StepsToReproduce", MaxStepsLength, false, true, errors);
        ValidateText(report.ExpectedBehavior, "ExpectedBehavior", MaxExpectedLength, false, true, errors);
        ValidateText(report.Diagnostics, "Diagnostics", MaxDiagnosticsLength, false, true, errors);
        // Version, build, platform and OS must contain non-whitespace text, with no control
        // characters at all.
        ValidateText(report.AppVersion, "AppVersion", 64, true, false, errors);
        ValidateText(report.AppBuild, "AppBuild", 64, true, false, errors);
        ValidateText(report.Platform, "Platform", 64, true, false, errors);
        ValidateText(report.OperatingSystem, "OperatingSystem", 128, true, false, errors);
        // A null email always fails, and an empty one passes only when an email is not required. A
        // non-empty value must parse as exactly itself, which rejects forms such as a display name
        // with an address in angle brackets and surrounding spaces. Its host must contain a dot,
        // so user@localhost fails.
        Require(report.ReplyEmail is not null
            && (report.ReplyEmail.Length == 0
                ? !requireEmail
                : report.ReplyEmail.Length <= MaxEmailLength
                    && !report.ReplyEmail.Any(char.IsControl)
                    && MailAddress.TryCreate(report.ReplyEmail, out MailAddress? address)
                    && string.Equals(address.Address, report.ReplyEmail, StringComparison.Ordinal)
                    && address.Host.Contains('.', StringComparison.Ordinal)),
            "ReplyEmail", "Enter a single valid reply email address without a display name.", errors);
        return errors;
    }

    private static void Require(
        bool valid, string field, string message, IDictionary<string, string[]> errors)
    {
        if (!valid)
        {
            errors[field] = [message];
        }
    }

    private static void ValidateText(
        string value, string field, int maximum, bool required, bool multiline,
        IDictionary<string, string[]> errors)
    {
        // The null test short-circuits before Length and Any are evaluated. For example, a
        // non-required, multiline field containing "a\tb" passes, while the same text in a
        // single-line field fails.
        bool valid = value is not null && value.Length <= maximum
            && (!required || !string.IsNullOrWhiteSpace(value))
            && !value.Any(character => char.IsControl(character)
                && !(multiline && character is '\t' or '\n' or '\r'));
        // The message names the field and its limit, for example "AppVersion must be nonempty and
        // at most 64 characters with no unsupported control characters."
        Require(valid, field,
            $"{field} must be {(required ? "nonempty and " : "")}at most {maximum} characters with no unsupported control characters.",
            errors);
    }
}
