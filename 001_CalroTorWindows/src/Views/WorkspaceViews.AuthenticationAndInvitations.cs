/*
 * Runs the account form's sign-in, registration, password reset and email-code sending, and
 * renders the invitation and commission panel. RunAuthenticationAsync checks the email and the
 * fields the current mode needs, then marks the form busy and re-checks that the gateway origin
 * still matches the one the form was built for. Only then does it call the active client, and it
 * re-checks the origin after the awaited sign-in or registration. A successful sign-in stores the
 * session and navigates to the overview, and a registration replaces the form with the profile.
 * RenderInviteAsync loads the invite overview behind a loading display and builds buttons that
 * call back into it to redraw the panel.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using WindowsClipboard = System.Windows.Clipboard;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial class AccountForm
    {
        /// <summary>
        /// One entry point for both actions: SendCode needs only a valid email, while Submit runs
        /// Reset, Register or sign-in according to the current mode.
        /// </summary>
        private async Task RunAuthenticationAsync(AuthenticationAction action)
        {
            // The busy flag blocks a second run while one is awaiting; it is set below and cleared
            // in finally.
            if (busy || token.IsCancellationRequested) return;
            string normalizedEmail = email.Text.Trim();
            int separator = normalizedEmail.IndexOf('@');

            // Accepts exactly one '@' with text on both sides and no whitespace: "a@b" passes,
            // while "@b" (separator 0), "a@" (separator at the last index) and "a@b@c" (first and
            // last '@' differ) are rejected.
            if (separator <= 0 || separator == normalizedEmail.Length - 1 ||
                separator != normalizedEmail.LastIndexOf('@') ||
                normalizedEmail.Any(char.IsWhiteSpace))
            {
                Report(feedback, Host.Localize("请输入有效的邮箱地址。", "Enter a valid email address."), true);
                email.Focus();
                return;
            }

            // The password is read from whichever control is showing, the plain text box when
            // revealed or the masked box otherwise.
            string value = passwordRevealed ? clearPassword.Text : password.Password;
            string verificationCode = verification.Text.Trim();
            string invitationCode = invitation.Text.Trim();

            if (action == AuthenticationAction.Submit)
            {
                // Reset always needs a code, but Register needs one only when the requirements say
                // so; null requirements mean no code is required.
                if ((mode == AccountMode.Reset || (mode == AccountMode.Register && requirements?.RequiresEmailCode == true)) && verificationCode.Length == 0)
                {
                    Report(feedback, Host.Localize("请输入邮箱验证码。", "Enter the code from your email."), true); verification.Focus(); return;
                }
                if (value.Length == 0)
                {
                    Report(feedback, Host.Localize("请输入密码。", "Enter your password."), true);
                    if (passwordRevealed) clearPassword.Focus(); else password.Focus();
                    return;
                }
                // The invite code is required only when registering and only when the requirements
                // ask for it.
                if (mode == AccountMode.Register && requirements?.RequiresInviteCode == true && invitationCode.Length == 0)
                {
                    Report(feedback, Host.Localize("请输入邀请码。", "Enter your invite code."), true); invitation.Focus(); return;
                }
            }

            // The form is locked before the first await so that its input cannot change
            // mid-request; finally undoes this on every exit path.
            busy = true;
            formFields.IsEnabled = false;
            Report(feedback, action == AuthenticationAction.SendCode ? Host.Localize("正在发送验证码…", "Sending verification code…") : Host.Localize("正在处理…", "Working…"));
            try
            {
                // If the client provider now reports another gateway origin, the request is
                // dropped and the user is asked to reopen the page.
                if (Host.clientProvider()?.GatewayOrigin != activeOrigin)
                {
                    Report(feedback, Host.Localize("账户服务配置已更新，请重新打开账户页。", "The account configuration changed. Open this page again."), true);
                    return;
                }
                if (action == AuthenticationAction.SendCode)
                {
                    // Inside the cooldown window it returns without sending anything.
                    if (DateTimeOffset.UtcNow < codeAvailableAt) return;
                    await activeClient.SendEmailCodeAsync(normalizedEmail, null, token);
                    token.ThrowIfCancellationRequested();
                    // Sending at time t blocks another send until t + 60 s; the button and timer
                    // are refreshed from this value.
                    codeAvailableAt = DateTimeOffset.UtcNow.AddSeconds(60);
                    UpdateResendButton();
                    timer.Start();
                    Report(feedback, Host.Localize("验证码已发送，请查收邮件。", "Check your email for the verification code."));
                    return;
                }
                if (mode == AccountMode.Reset)
                {
                    await activeClient.ResetPasswordAsync(normalizedEmail, value, verificationCode, token); token.ThrowIfCancellationRequested();
                    // After a reset the form switches to sign-in so the new password can be
                    // entered.
                    SwitchMode(AccountMode.SignIn); Report(feedback, Host.Localize("密码已重置，请使用新密码登录。", "Your password was reset. Sign in with your new password."));
                    return;
                }
                AccountSession session = mode == AccountMode.Register
                    ? await activeClient.RegisterAsync(normalizedEmail, value, verificationCode, invitationCode, null, token)
                    : await activeClient.LoginAsync(normalizedEmail, value, token);
                token.ThrowIfCancellationRequested();
                // The origin is checked again after the await, so a session from an outdated
                // gateway is discarded.
                if (Host.clientProvider()?.GatewayOrigin != activeOrigin) return;
                // Saving credentials is offered only on sign-in, and only when credentialFilled is
                // false.
                if (mode == AccountMode.SignIn && !credentialFilled) OfferSaveCredentials(activeOrigin, normalizedEmail, value);
                token.ThrowIfCancellationRequested();
                // The second argument is true only for sign-in.
                await Host.setSession(session, mode == AccountMode.SignIn);
                Host.SessionChanged();
                ClearPasswords();
                // Sign-in navigates away, and registration replaces the form with the new
                // session's profile unless cancellation has started.
                if (mode == AccountMode.SignIn) Host.navigate("overview");
                else if (!token.IsCancellationRequested)
                {
                    root.Children.Clear();
                    await Host.ShowProfile(root, session, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Errors are shown only when the form is not being cancelled.
                if (!token.IsCancellationRequested) Report(feedback, Host.ApiMessage(exception), true);
            }
            finally
            {
                busy = false;
                formFields.IsEnabled = true;
                UpdateResendButton();
                // A requirements change that arrived while busy is applied here by rebuilding the
                // form, except in sign-in mode or after cancellation.
                if (mode != AccountMode.SignIn && !token.IsCancellationRequested && requirementsChangedWhileBusy)
                {
                    requirementsChangedWhileBusy = false;
                    RebuildForm();
                }
            }
        }
    }

    /// <summary>
    /// The caller fills Host, token and root before calling RenderInviteAsync.
    /// </summary>
    private sealed class InvitationLoad
    {
        public WorkspaceViews Host = null!;
        public CancellationToken token;
        public StackPanel root = null!;

        /// <summary>
        /// The result text is shown in the feedback line of the freshly built panel, so actions can
        /// redraw the panel and report an outcome in one call.
        /// </summary>
        internal async Task RenderInviteAsync(string? result)
        {
            if (token.IsCancellationRequested) return;
            (PanelClient Client, AccountSession Session)? current = Host.CurrentAccount();
            // Without a signed-in account, the panel shows a sign-in prompt instead of loading.
            if (current is null) { Host.MissingAccount(root, Host.Localize("登录后可获取邀请码并查看佣金。", "Sign in to get an invite code and see your commission.")); return; }
            await Host.ShowLoad(root, token, Host.Localize("正在加载邀请信息…", "Loading invitations…"), async () =>
            {
                PanelInviteOverview overview = await current.Value.Client.InviteOverviewAsync(current.Value.Session, token);
                // ConfirmScope runs after each client call and before the panel is changed.
                Host.ConfirmScope(current.Value.Client, current.Value.Session, token);
                root.Children.Clear();
                TextBlock feedback = Feedback();
                Report(feedback, result);
                PanelInviteStatistics statistics = overview.Statistics;
                // Falls back to "CNY" when the overview has no commission options.
                string currency = overview.CommissionOptions?.CurrencyCode ?? "CNY";
                Button transfer = ActionButton(Host.Localize("佣金划转", "Transfer Commission"), async () =>
                {
                    // "is not > 0m" is also true for null, so a missing or non-positive balance
                    // does nothing.
                    if (statistics.AvailableCommissionCents is not > 0m) return;
                    // The last argument is false for transfer and true for withdrawal, and the
                    // panel reloads only when ShowCommission returns true.
                    if (Host.ShowCommission(Owner(root), current.Value.Client, current.Value.Session, statistics.AvailableCommissionCents.Value, false))
                        await RenderInviteAsync(null);
                }, false);
                Button withdraw = ActionButton(Host.Localize("佣金提现", "Withdraw Commission"), async () =>
                {
                    if (statistics.AvailableCommissionCents is not > 0m) return;
                    if (Host.ShowCommission(Owner(root), current.Value.Client, current.Value.Session, statistics.AvailableCommissionCents.Value, true))
                        await RenderInviteAsync(null);
                }, false);
                // Both commission buttons share one enabled state, which is on only for a positive
                // available balance.
                transfer.IsEnabled = statistics.AvailableCommissionCents is > 0m; withdraw.IsEnabled = transfer.IsEnabled;
                // The final argument is true only when the overview has no invite codes yet.
                Button generate = ActionButton(Host.Localize("生成邀请码", "Generate Code"), async () =>
                {
                    // The whole panel is disabled during generation and re-enabled in finally.
                    root.IsEnabled = false; Report(feedback, Host.Localize("正在生成…", "Generating…"));
                    try
                    {
                        Host.ConfirmScope(current.Value.Client, current.Value.Session, token);
                        await current.Value.Client.CreateInviteCodeAsync(current.Value.Session, token);
                        Host.ConfirmScope(current.Value.Client, current.Value.Session, token);
                        await RenderInviteAsync(Host.Localize("邀请码已生成。", "Invite code generated."));
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                    catch (Exception exception) { if (!token.IsCancellationRequested) Report(feedback, Host.ApiMessage(exception), true); }
                    finally { root.IsEnabled = true; }
                }, overview.Codes.Count == 0);
                // Refresh reloads the panel with no result message.
                Button refresh = ActionButton(Host.Localize("刷新", "Refresh"), () => RenderInviteAsync(null), false);
                root.Children.Add(Host.BuildInviteCard(overview.Codes, refresh, generate, feedback));
                root.Children.Add(Host.BuildInviteStatistics(statistics, currency, transfer, withdraw));
                StackPanel details = new();
                root.Children.Add(Card(Column(InvitationHeading("\uE8FD", Host.Localize("佣金明细", "Commission details")), details), 20));
                // The details list starts at page 1 and uses the currency resolved above.
                await Host.LoadCommissionPage(details, current.Value.Client, current.Value.Session, currency, 1, token);
            }, null);
        }
    }
}
