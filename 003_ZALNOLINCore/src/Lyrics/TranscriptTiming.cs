namespace ZALNOLIN.Core.Lyrics;

/// <summary>A heard word with start/end times in seconds.</summary>
public readonly record struct HeardWord(double Start, double End, string Text);

/// <summary>A lyrics note: a start time paired with the word it belongs to.</summary>
public readonly record struct LyricNote(double StartSeconds, string Text);
