/*
 * Seal repair for a show file whose seal broke when its artist was written. The seal is keyed
 * inside the Core (ShowSeal is internal), so the App cannot check that the artist was the only
 * change; it refuses, and the seal stays broken.
 */
namespace ZALNOLIN.App.Persistence;

internal static class ShowFileArtist
{
    /// <summary>True only when the file was resealed; without a check it could make, it never is.</summary>
    public static bool RepairSealAfterArtistWrite(string path) => false;
}
