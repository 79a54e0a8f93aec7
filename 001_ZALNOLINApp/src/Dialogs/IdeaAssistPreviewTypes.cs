/*
 * The small types the Idea Assist preview window and the idea view share: a variation's rating and
 * what it is about, what a preview build hands back, how the preview window was closed, and the
 * line log the preview writes while building.
 */
using System;
using System.IO;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>The user's mark on a variation.</summary>
    public enum StageRating
    {
        None,
        Up,
        Down,
    }

    /// <summary>What a rating is about; Both is Water and Lights together.</summary>
    [Flags]
    public enum StageAspect
    {
        None = 0,
        Water = 1,
        Lights = 2,
        Both = Water | Lights,
    }

    /// <summary>The button the preview window was closed with.</summary>
    public enum IdeaAssistPreviewResult
    {
        Cancel,
        Use,
        ChangeSettings,
    }

    /// <summary>A built preview: the show to play and the ownership percent once it is applied.</summary>
    public sealed record IdeaAssistPreviewBuild(Show PreviewShow, int AfterPercent);

    /// <summary>Appends timestamped lines to stage-log.txt in the app's data folder; a failed write is ignored.</summary>
    public static class StageLog
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN", "stage-log.txt");

        public static void Write(string line)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
