/*
 * Holds the user's theme, language and optional proxy port, each with a default.
 */
namespace CalroTor.Windows;

public sealed record Preferences(string Theme = "mint", string Language = "zh-Hans", int? ProxyPort = null);
