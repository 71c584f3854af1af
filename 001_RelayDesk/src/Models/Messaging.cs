namespace RelayDesk.Models;

/// <summary>WhatsApp is the default, so records saved without a platform read back as WhatsApp.</summary>
internal enum MessagingPlatform { WhatsApp, Telegram }

internal enum AccountState { Opening, LinkRequired, Connected, CheckService, PlanRequired, Unavailable }

internal enum AutoReplyMode { EveryMessage, OncePerContact }

internal sealed record WebMessage(string Token, string Text);
internal sealed record WebTranslation(string Token, string Text, string Translation);
internal sealed record MessageNotificationRoute(string? ChatId, string? MessageId);
internal sealed record MessageNotification(string Title, string Preview, string Icon,
    MessageNotificationRoute? Route, WebChat? Chat);
