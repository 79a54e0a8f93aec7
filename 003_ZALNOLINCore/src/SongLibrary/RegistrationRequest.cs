/*
 * Data shape for one sign-up request: the applicant's name and email, the age and consent fields
 * with their versions and times, the status with its decision details, and the linked account id.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// A row from the portal's registration_requests (schema 85).
  /// Over13 and the two accepted-at times are the consents the customer gives on the public sign-up form (LAMPS client 4.2.51+);
  /// EulaVersion and PrivacyVersion are the exact versions the text shown to the customer carried, kept so each account stays traceable to the licence it agreed to.
  /// DecidedAt/DecidedBy/UserId are filled in when someone approves or denies - UserId points at the created account on approval.
  /// </summary>
  public sealed class RegistrationRequest
  {
    public int Id { get; set; }
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Over13 { get; set; }
    public int EulaVersion { get; set; }
    public string? EulaAcceptedAt { get; set; }
    public string? PrivacyAcceptedAt { get; set; }
    public string PrivacyVersion { get; set; } = "";
    /// <summary>
    /// Status starts as "pending", so a new instance counts as pending until it is changed.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string CreatedAt { get; set; } = "";
    public string? DecidedAt { get; set; }
    public string? DecidedBy { get; set; }

    /// <summary>Set once the request has been approved into a new LAMPS account; null while pending or denied.</summary>
    public int? UserId { get; set; }

    /// <summary>
    /// The comparison ignores case, so "Pending" or "PENDING" also count. A null Status returns
    /// false instead of throwing.
    /// </summary>
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
  }
}
