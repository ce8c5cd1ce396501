namespace CalroTor.Windows;

/// <summary>
/// The declared order gives Buy 0, Renew 1 and Upgrade 2.
/// </summary>
internal enum SubscriptionPurchaseKind { Buy, Renew, Upgrade }
internal enum SubscriptionPlanIssue { NoPlan, Expired, TrafficExhausted }
internal enum SupportTicketLoadState { Idle, Loading, Loaded, Failed, Expired }
