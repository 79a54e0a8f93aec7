/*
 * Carries one entry of the sent-email log as settable properties, with subject, trigger and status
 * held as free text rather than enums, and the creation time left as unparsed server-UTC text for
 * the display layer to convert.
 */
namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// A persisted record of an email ZALNOLIN attempted to send — the Sent Email page's
/// read model (the mixer's SentEmailRecord, shaped as the page needs it).
/// </summary>
public sealed class SentEmailRecord
{
    public int Id { get; set; }

    /// <summary>
    /// Starts empty, not null, like the other non-nullable strings here.
    /// </summary>
    public string ToEmail { get; set; } = "";

    /// <summary>Logical subject key, e.g. "submission_confirmation" / "registration_approved".</summary>
    public string Subject { get; set; } = "";

    /// <summary>What caused it: user_upload / user_registration / admin_approval / test.</summary>
    public string TriggerType { get; set; } = "";

    /// <summary>sent / failed.</summary>
    public string Status { get; set; } = "";

    /// <summary>Failure reason, or NULL when sent.</summary>
    public string? Error { get; set; }

    /// <summary>SERVER UTC "yyyy-MM-dd HH:mm:ss" — the Sent Email date editor strips this for display.</summary>
    public string CreatedAt { get; set; } = "";
}
