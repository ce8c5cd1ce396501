/*
 * Holds the state and handlers of an account form that switches between sign-in, registration and
 * password reset. SwitchMode clears the entered passwords and codes, then calls RebuildForm, which
 * empties both panels and adds fields and buttons according to the mode and the loaded
 * registration requirements. The password is kept in two controls, a masked PasswordBox and a
 * plain TextBox, and TogglePasswordReveal swaps them in one slot. A dispatcher timer drives
 * UpdateResendButton for the send-code countdown. Saved sign-in details are loaded and stored
 * through SavedCredentials, keyed by an origin.
 */
using CalroTor.Core.Services;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private sealed partial class AccountForm
    {
        /// <summary>
        /// Set only by FillSavedCredentials; any later edit to the email or password clears it, so
        /// it marks that the fields still hold the saved values untouched.
        /// </summary>
        public bool credentialFilled;
        public Button sendCode;
        /// <summary>
        /// The moment from which another code may be requested; UpdateResendButton counts down to
        /// it.
        /// </summary>
        public DateTimeOffset codeAvailableAt;
        public WorkspaceViews Host;
        public PanelRegistrationRequirements requirements;
        public DispatcherTimer timer;
        public PasswordBox password;
        public TextBox clearPassword;
        /// <summary>
        /// Chooses which password control is current: clearPassword when true, password when false.
        /// </summary>
        public bool passwordRevealed;
        public ContentControl passwordSlot;
        public AccountMode mode;
        public TextBox verification;
        public TextBox invitation;
        public TextBlock feedback;
        public StackPanel form;
        public StackPanel formFields;
        public PanelClient activeClient;
        public bool canUseSaved;
        public Uri activeOrigin;
        public TextBox email;
        public bool requirementsLoading;
        public bool busy;
        public CancellationToken token;
        public StackPanel root;
        public bool requirementsChangedWhileBusy;

        /// <summary>
        /// Any edit to a credential field clears credentialFilled, so the fields are no longer
        /// treated as the saved sign-in.
        /// </summary>
        internal void OnEmailTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => credentialFilled = false;
        internal void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e) => credentialFilled = false;
        internal void OnClearPasswordTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => credentialFilled = false;

        internal void UpdateResendButton()
        {
            // sendCode is null in sign-in mode and in the captcha-only registration layout,
            // because RebuildForm resets it and creates it only for other layouts; the timer may
            // still tick then.
            if (sendCode == null)
            {
                return;
            }

            // Rounds the remaining time up so a partial second still counts: 2.1 s left shows as
            // 3, and zero or negative time gives 0.
            var remaining = codeAvailableAt - DateTimeOffset.UtcNow;
            var seconds = remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
            sendCode.Content = seconds > 0 ? Host.Localize($"{seconds} 秒后重发", $"Resend in {seconds}s") : Host.Localize("发送验证码", "Send Code");
            // Disabled during the countdown, and also whenever the requirements demand a captcha,
            // in which case the form sends the user to the website for the code.
            sendCode.IsEnabled = seconds == 0 && requirements?.RequiresCaptcha != true;
            // The timer is stopped once no wait remains, so ticks end at zero.
            if (seconds == 0)
            {
                timer.Stop();
            }
        }

        internal void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stops the countdown and wipes both password controls when the form is unloaded.
            timer.Stop();
            ClearPasswords();
        }

        internal void OnTimerTick(object sender, EventArgs e) => UpdateResendButton();

        internal void ClearPasswords()
        {
            password.Clear();
            clearPassword.Clear();
            passwordRevealed = false;
        }

        internal void TogglePasswordReveal()
        {
            // Copying text between the two controls fires their change handlers, which clear
            // credentialFilled; saving the flag first and restoring it afterwards keeps filled
            // saved details marked as filled.
            var hadCredential = credentialFilled;
            passwordRevealed = !passwordRevealed;
            if (passwordRevealed)
            {
                clearPassword.Text = password.Password;
            }
            else
            {
                password.Password = clearPassword.Text;
                // Cleared when hiding, so the plain-text copy does not keep the password.
                clearPassword.Clear();
            }

            credentialFilled = hadCredential;
            // Rebuilds the row so the slot shows the now-current control and the toggle's caption
            // and accessible name match the new state.
            passwordSlot.Content = BuildPasswordField();
            if (passwordRevealed)
            {
                clearPassword.Focus();
                // Puts the caret after the last character.
                clearPassword.CaretIndex = clearPassword.Text.Length;
            }
            else
            {
                password.Focus();
            }
        }

        internal FrameworkElement BuildPasswordField()
        {
            var label = mode == AccountMode.Reset ? Host.Localize("新密码", "New password") : Host.Localize("密码", "Password");
            // The toggle's caption and its automation name both flip with passwordRevealed, and
            // the row picks the matching control.
            var toggle = AccountSecondary(ButtonFor(passwordRevealed ? Host.Localize("隐藏", "Hide") : Host.Localize("显示", "Show"), TogglePasswordReveal, false));
            AutomationProperties.SetName(toggle, passwordRevealed ? Host.Localize("隐藏密码", "Hide password") : Host.Localize("显示密码", "Show password"));
            return FieldRow(label, passwordRevealed ? clearPassword : password, toggle);
        }

        internal void SwitchMode(AccountMode next)
        {
            // Passwords, verification code and invite code are cleared on every switch, but the
            // email is kept.
            mode = next;
            ClearPasswords();
            verification.Clear();
            invitation.Clear();
            // Passing null clears any earlier message.
            Report(feedback, null);
            RebuildForm();
        }

        internal void RebuildForm()
        {
            // Both panels are emptied and sendCode reset to null, so UpdateResendButton does
            // nothing until a layout with a send-code button creates one again.
            form.Children.Clear();
            formFields.Children.Clear();
            sendCode = null;
            var title = mode switch
            {
                AccountMode.Register => Host.Localize("注册账号", "Create Account"),
                AccountMode.Reset => Host.Localize("找回密码", "Reset Password"),
                _ => Host.Localize("登录", "Sign In")
            };
            Add(form, Heading(title, 24), 10);
            if (mode == AccountMode.Reset)
            {
                Add(form, Note(Host.Localize("输入邮箱和验证码，设置新的登录密码。", "Enter your email and verification code to set a new password.")), 6);
            }

            Add(form, formFields, 16);
            // When registration needs a captcha, only a note, the feedback line and a browser link
            // are shown, and the early return means no email, password, code or submit controls
            // are built.
            if (mode == AccountMode.Register && requirements?.RequiresCaptcha == true)
            {
                Add(formFields, Note(Host.Localize("请在浏览器中完成人机验证和注册。", "Complete the security check and sign up in your browser.")), 10);
                Add(formFields, feedback, 8);
                Add(formFields, ButtonFor(Host.Localize("在浏览器中注册", "Sign Up in Browser"), OpenRegistrationSite, true), 10);
                Add(formFields, Actions(AccountSecondary(ButtonFor(Host.Localize("返回登录", "Back to Sign In"), () => SwitchMode(AccountMode.SignIn)))), 6);
                return;
            }

            // The fill button appears only in sign-in mode and only when canUseSaved is set.
            if (mode == AccountMode.SignIn && canUseSaved)
            {
                var fill = AccountSecondary(ButtonFor(Host.Localize("填充已保存登录信息", "Fill Saved Sign-In"), FillSavedCredentials));
                Add(formFields, FieldRow(Host.Localize("邮箱", "Email"), email, fill), 10);
            }
            else
            {
                Add(formFields, Field(Host.Localize("邮箱", "Email"), email), 10);
            }
            // The password row goes through passwordSlot so TogglePasswordReveal can swap its
            // content later without rebuilding the form.
            passwordSlot.Content = BuildPasswordField();
            Add(formFields, passwordSlot, 12);
            if (mode != AccountMode.SignIn)
            {
                // Reset always labels the code as required; registration does so only when the
                // requirements say so, and otherwise labels it as needed only if asked.
                var emailCodeRequired = mode == AccountMode.Reset || requirements?.RequiresEmailCode == true;
                sendCode = ActionButton(Host.Localize("发送验证码", "Send Code"), SendCodeAsync, false);
                Add(formFields, FieldRow(emailCodeRequired ? Host.Localize("邮箱验证码", "Email verification code") : Host.Localize("邮箱验证码（如需验证）", "Email code (if required)"), verification, sendCode), 10);
                // Applies the current countdown at once, so a rebuilt button shows any wait still
                // running.
                UpdateResendButton();
                if (requirements?.RequiresCaptcha == true)
                {
                    Add(formFields, Note(Host.Localize("请在账户网站完成人机验证并发送验证码。", "Complete the security check and request a code on the account website.")), 10);
                    Add(formFields, ButtonFor(Host.Localize("前往账户网站", "Open Account Website"), OpenAccountWebsite), 10);
                }
            }


            if (mode == AccountMode.Register)
            {
                // Null, whether requirements are absent or the value is unset, gives a neutral
                // prompt instead of Required or Optional.
                var invitationPlaceholder = requirements?.RequiresInviteCode switch
                {
                    true => Host.Localize("必填", "Required"),
                    false => Host.Localize("选填", "Optional"),
                    null => Host.Localize("输入邀请码", "Enter invite code")
                };
                Add(formFields, Field(Host.Localize("邀请码", "Invite code"), invitation, invitationPlaceholder), 10);
            }
            Add(formFields, feedback, 8);
            var submit = ActionButton(title, SubmitAsync, true);
            // Registration cannot be submitted while requirements are still loading.
            if (mode == AccountMode.Register && requirementsLoading)
            {
                submit.IsEnabled = false;
            }
            // IsDefault lets Enter trigger the submit button.
            submit.IsDefault = true;
            submit.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Add(formFields, submit, 14);
            if (mode == AccountMode.SignIn)
            {
                Add(formFields, Actions(AccountSecondary(ButtonFor(Host.Localize("立即注册", "Create an Account"), () => SwitchMode(AccountMode.Register))), AccountSecondary(ButtonFor(Host.Localize("忘记密码？", "Forgot Password?"), () => SwitchMode(AccountMode.Reset)))), 6);
            }
            else
            {
                Add(formFields, Actions(AccountSecondary(ButtonFor(Host.Localize("返回登录", "Back to Sign In"), () => SwitchMode(AccountMode.SignIn)))), 6);
            }
        }

        internal void OpenRegistrationSite() => Host.OpenUrl(activeClient.WebsiteUrl, feedback);
        internal void ReturnToSignIn() => SwitchMode(AccountMode.SignIn);
        internal void FillSavedCredentials()
        {
            try
            {
                var saved = SavedCredentials.Load(activeOrigin);
                email.Text = saved.Email;
                // Writes into whichever control is current, so the value shows without toggling.
                if (passwordRevealed)
                {
                    clearPassword.Text = saved.Password;
                }
                else
                {
                    password.Password = saved.Password;
                }

                // Set after both writes, since those writes fire the change handlers that clear
                // the flag.
                credentialFilled = true;
                Report(feedback, null);
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or CryptographicException or JsonException)
            {
                // Only I/O, access, decryption and JSON errors become this message; other
                // exceptions propagate.
                Report(feedback, Host.Localize("无法读取已保存的登录信息。", "Couldn't read saved sign-in details."), true);
            }
        }

        internal Task SendCodeAsync() => RunAuthenticationAsync(AuthenticationAction.SendCode);
        internal void OpenAccountWebsite() => Host.OpenUrl(activeClient.WebsiteUrl, feedback);
        internal Task SubmitAsync() => RunAuthenticationAsync(AuthenticationAction.Submit);
        internal void GoToRegister() => SwitchMode(AccountMode.Register);
        internal void GoToReset() => SwitchMode(AccountMode.Reset);
        internal void GoToSignIn() => SwitchMode(AccountMode.SignIn);

        internal void OfferSaveCredentials(Uri origin, string address, string secret)
        {
            var caption = Host.Localize("保存登录信息", "Save Sign-In Details");
            var message = Host.Localize("将此邮箱和密码加密保存到当前 Windows 用户账户，供下次一键填充？", "Encrypt and save this email and password for your Windows account so you can fill them next time?");
            var owner = Owner(root);
            // Parents the dialog to the window found from root when there is one; in both cases No
            // is the default button, so pressing Enter declines.
            var choice = owner != null
                ? MessageBox.Show(owner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                : MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Stored under the given origin; FillSavedCredentials loads by activeOrigin.
                SavedCredentials.Save(origin, new SavedCredentials(address, secret));
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or CryptographicException)
            {
                // A save failure is reported through the host's notify callback, if set, not the
                // form's feedback line.
                Host.notify?.Invoke(Host.Localize("无法保存登录信息。", "Couldn't save sign-in details."));
            }
        }

    }
}
