namespace RelayDesk.Services;

/// <summary>
/// IsOriginal defaults to false, so text alone counts as translated.
/// </summary>
internal sealed record ReplyTranslation(string Text, bool IsOriginal = false);
