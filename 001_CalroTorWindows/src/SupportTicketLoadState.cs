/*
 * Lists the states a support-ticket load can be in, from idle through expired.
 */
namespace CalroTor.Windows;

internal enum SupportTicketLoadState { Idle, Loading, Loaded, Failed, Expired }
