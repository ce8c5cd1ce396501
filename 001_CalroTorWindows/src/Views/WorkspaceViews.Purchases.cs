/*
 * Builds the plan area of a purchases view and handles sign-out from it. Each plan action becomes
 * a button that hands the action to the host's store opener, and SignOutAsync clears the session
 * and replaces the section with the account form.
 */
using CalroTor.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private sealed class PlanSection
    {
        public WorkspaceViews Host;
        public CancellationToken token;
        public StackPanel root;
        public TextBlock message;
        public StackPanel planBody;

        internal void AddPlanAction(SubscriptionPurchaseAction action)
        {
            Add(planBody, Actions(ButtonFor(action.Title(Host.IsEnglish()), () => Host.openPlanStore(action), true)), 12);
        }

        internal async Task SignOutAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // need.
                await Host.setSession(null, false).ConfigureAwait(true);
                Host.SessionChanged();
                // If the view was cancelled while the session was being cleared, the section is
                // left as is instead of showing the account form.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                root.Children.Clear();
                await Host.ShowAccountForm(root, token).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // Errors after cancellation are dropped, so a closed view gets no message.
                if (!token.IsCancellationRequested)
                {
                    Report(message, Host.ApiMessage(exception), true);
                }
            }
        }
    }
}
