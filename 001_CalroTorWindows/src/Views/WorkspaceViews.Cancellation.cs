/*
 * Cancels one pending order for an order-check flow. CancelCheckState keeps the order being
 * canceled and whether that succeeded, and reads the window, client, session, token and feedback
 * line from a shared CancelContext, writing the returned order and a refreshed check back to it.
 */
using CalroTor.Core.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private sealed class CancelCheckState
    {
        public PanelOrder activeOrder;
        public bool cancelled;
        public CancelContext Context;

        internal async Task RunCancelAsync()
        {
            // The callback sets needsPaymentReview on the context when invoked, and
            // ConfigureAwait(true) resumes on the UI thread for the updates below.
            var (outcome, order) = await Context.Host.CancelPendingOrderAsync(
                Context.window,
                Context.activeClient,
                Context.activeSession,
                activeOrder.OrderNumber,
                Context.token,
                () => Context.needsPaymentReview = true).ConfigureAwait(true);
            Context.order = order;
            Context.SetCheck(Context.Host.GetCheck(activeOrder.OrderNumber, Context.activeSession, order.Status));
            // Any other outcome leaves cancelled false.
            cancelled = outcome == CancelOutcome.Cancelled;
            if (outcome == CancelOutcome.Unavailable)
            {
                Report(Context.feedback, Context.Host.Localize("此订单目前无法取消。", "This order can no longer be canceled."), true);
            }
        }
    }
}
