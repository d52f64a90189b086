/*
 * A check's status and explanation, with a settings URI to open.
 */
namespace Crumbs.Core;

public record SecurityCheck(string Id, string Title, CheckStatus Status,
    string Explanation, string SettingsUri);
