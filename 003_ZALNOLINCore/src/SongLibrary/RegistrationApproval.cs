namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// Result of approving a registration — the outcome of a real SMTP send and the
/// display-short-circuit fields.
///
///   EmailSent  — the SMTP send succeeded (email health).
///   EmailError — the SMTP error when EmailSent is false, else <c>null</c> (parity
///                with the Python <c>email_error</c> field).
///   SentTo     — the masked recipient the approval email went to (first local
///                char + "***" + domain), or <c>null</c> when there is no
///                recipient (no email on file) or the send failed.
///   IntendedFor — the participant's full raw email address for the SMTP "To:"
///                header, independent of ApprovalEmailTo. Always populated when
///                the participant has an email (ApprovalEmailTo may divert the
///                wire envelope to the administrator).
///   Redirected — true when ApprovalEmailTo diverted the wire recipient away
///                from the original signup email (so the admin redirect letterhead
///                may print). False when no real email exists or ApprovalEmailTo
///                did not divert.
/// </summary>
public sealed record RegistrationApproval(
    int UserId,
    bool EmailSent,
    string? EmailError,
    string? SentTo,
    string? IntendedFor,
    bool Redirected);
