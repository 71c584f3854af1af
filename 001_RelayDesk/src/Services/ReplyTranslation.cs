namespace RelayDesk.Services;

/// <summary>
/// IsOriginal defaults to false, so text alone counts as translated.
/// </summary>
internal sealed record ReplyTranslation(string Text, bool IsOriginal = false)
{
    /// <summary>The translation as the one suggestion, or none when it is the draft itself.</summary>
    public string[] SuggestedReplies(string draft) => IsOriginal || Text == draft ? [] : [Text];
}
