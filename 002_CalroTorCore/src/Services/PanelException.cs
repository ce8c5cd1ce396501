namespace CalroTor.Core.Services;

public sealed partial class PanelException
{
    /// <summary>
    /// Without a message the Chinese default of the kind becomes Exception.Message.
    /// </summary>
    internal PanelException(PanelErrorKind kind, string? message, string? englishMessage, int? statusCode, Exception? innerException = null)
        : base(message ?? DefaultMessage(kind, false), innerException)
    {
        Kind = kind;
        StatusCode = statusCode;
        _chineseMessage = message;
        _englishMessage = englishMessage;
    }
}
