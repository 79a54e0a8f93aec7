namespace ZALNOLIN.Core.Legacy;
/// <summary>
/// Source line that could not be migrated.
/// </summary>
public readonly record struct CtlReviewItem(int Column, string Message, string? Token = null);
