namespace CalroTor.Windows.Services;

/// <summary>
/// A ticket request whose answer never arrived: the panel may or may not have applied it.
/// </summary>
internal sealed class TicketOutcomeUncertainException(Exception innerException)
    : Exception(innerException.Message, innerException);
