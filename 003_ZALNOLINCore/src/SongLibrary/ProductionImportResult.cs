namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// What ImportProductionAsync reports back. Import only fills in what is missing, so the caller has to read
  /// Missing/ExistingKinds to learn what actually came down - e.g. a .ctl was already there, so LAMPS never needed to create the .mp3.
  /// Folder is the destination that now exists either way.
  /// </summary>
  public sealed record ProductionImportResult(
    string Folder,
    bool AlreadyExists,
    bool Complete,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> ExistingKinds);
}
