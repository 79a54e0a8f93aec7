namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// Where a key email actually went, from the portal's response.
  /// Test example mode (the portal's TEST_EMAIL_MODE) sends EVERYTHING to one programmer's address and returns intendedFor, so the caller can say the mail took the detour instead of pretending it reached the customer.
  /// </summary>
  public sealed record KeyEmailResult(string SentTo, string IntendedFor, bool Redirected);
}
