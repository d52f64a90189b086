/*
 * Holds one alert and builds its crumbs: links, which open the notification settings, open the
 * page its kind points to, or mute that kind.
 */
using Crumbs.Core;

namespace Crumbs.Notify;

public sealed record Alert(NoticeKind Kind, string Title, string Body, DateTime Raised, string? Subject = null)
{
    public const string SettingsLink = $"{Toasts.Scheme}:settings/notifications";

    public Page Opens => Notices.Info(Kind).Opens;

    public string OpenLink => $"{Toasts.Scheme}:open/{Opens}";

    public string MuteLink => $"{Toasts.Scheme}:mute/{Kind}";
}
