/*
 * Shows modal WinForms dialogs for sign-in, verification-code or email-link MFA, and password
 * change, all built by one shared factory that lays out a title, a description, one or two
 * labelled inputs and a button row. Each public method blocks on ShowDialog and then wraps the
 * outcome in an already-completed Task. A null or missing value in that outcome means the user
 * cancelled. The confirm and cancel buttons set DialogResult, which closes the modal form.
 * Password validation runs in FormClosing, so an invalid close can be refused without leaving the
 * dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using Drive.Vpn.Windows.Tray.UI;

namespace Drive.Vpn.Windows.Tray;

internal static class CredentialDialogs
{
    public static Task<IndividualCredentialInput?> PromptForCredentialsAsync(
        IWin32Window owner,
        IndividualCredentialPromptRequest request)
    {
        using var dialog = CreateCredentialDialog(
            $"Sign in to {request.OrganizationName}",
            $"Enter the Internal account for {request.OrganizationName}. Credentials will be sent only to {request.ServerAddress}.",
            out var emailInput,
            out var passwordInput,
            out var continueButton);
        // The remembered email is prefilled when there is one, so focus goes straight to the
        // password box on the next line.
        emailInput.TextBox.Text = request.RememberedEmailAddress ?? string.Empty;
        passwordInput.TextBox.Select();
        dialog.AcceptButton = continueButton;
        // Only the email is trimmed. The password is returned exactly as typed, spaces included.
        return Task.FromResult(
            dialog.ShowDialog(owner) == DialogResult.OK
                ? new IndividualCredentialInput(emailInput.TextBox.Text.Trim(), passwordInput.TextBox.Text)
                : null);
    }

    public static Task<IndividualCredentialMfaPromptResponse> PromptForMfaAsync(
        IWin32Window owner,
        IndividualCredentialMfaPromptRequest request)
    {
        // The second input is discarded because in single-field mode it is created but never added
        // to the layout.
        using var dialog = CreateCredentialDialog(
            $"Verify for {request.OrganizationName}",
            $"{request.Message} Or use the secure link in your email; DRIVE VPN will continue automatically for {request.OrganizationName}.",
            out var codeInput,
            out _,
            out var verifyButton,
            singleField: true);
        codeInput.TextBox.PlaceholderText = "Six-digit verification code";
        dialog.AcceptButton = verifyButton;
        // These locals are captured by the timer handler and read after ShowDialog returns. They
        // are safe to share because WinForms timer ticks run on the UI thread.
        var approvedWithEmailLink = false;
        var isChecking = false;
        using var statusTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        // The handler is async, so the message loop keeps running during each await. A tick that
        // arrives while a check is still pending returns early because of isChecking, which keeps
        // approval requests from overlapping.
        statusTimer.Tick += async (_, _) =>
        {
            if (isChecking)
            {
                return;
            }

            isChecking = true;
            try
            {
                if (!await request.IsApprovedWithEmailLinkAsync())
                {
                    return;
                }

                // Setting DialogResult on the modal form closes it, so approval through the email
                // link ends ShowDialog without any click.
                approvedWithEmailLink = true;
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                // A failed status check is logged and skipped. Polling continues on the next 1500
                // ms tick.
                DevelopmentLog.WriteException("Email MFA approval status", exception);
            }
            finally
            {
                isChecking = false;
            }
        };
        statusTimer.Start();
        var accepted = dialog.ShowDialog(owner) == DialogResult.OK;
        statusTimer.Stop();
        // If the email link approved the sign-in, accepted is also true, so the code text
        // (possibly empty) is returned alongside approvedWithEmailLink = true. The caller must
        // check the flag to tell the two paths apart.
        return Task.FromResult(new IndividualCredentialMfaPromptResponse(
            accepted ? codeInput.TextBox.Text.Trim() : null,
            approvedWithEmailLink));
    }

    public static Task<string?> PromptForPasswordChangeAsync(
        IWin32Window owner,
        IndividualCredentialPasswordChangePromptRequest request)
    {
        // The positional false, true arguments mean singleField = false and passwordChange = true,
        // which gives two fields: the new password and its confirmation.
        using var dialog = CreateCredentialDialog(
            $"Change password for {request.OrganizationName}",
            $"{request.Message} Use between 12 and 1,024 characters.",
            out var passwordInput,
            out var confirmationInput,
            out var saveButton,
            false,
            true);
        dialog.AcceptButton = saveButton;
        dialog.FormClosing += (_, eventArgs) =>
        {
            // Cancel and window-close paths are never validated. Only a close triggered by the
            // confirm button is checked.
            if (dialog.DialogResult != DialogResult.OK)
            {
                return;
            }

            var password = passwordInput.TextBox.Text;
            // Length is counted on the untrimmed text. For example, an 11-character password fails
            // here before the match check runs, and a 12-character one that matches its
            // confirmation passes.
            var error = string.IsNullOrWhiteSpace(password) || password.Length is < 12 or > 1024
                ? "The VPN password must contain between 12 and 1,024 characters."
                : password != confirmationInput.TextBox.Text
                    ? "The new VPN passwords do not match."
                    : null;
            if (error is null)
            {
                return;
            }

            // Cancelling the close and resetting DialogResult to None keeps the dialog open with
            // its fields intact after the message box is dismissed.
            eventArgs.Cancel = true;
            dialog.DialogResult = DialogResult.None;
            MessageBox.Show(dialog, error, "Change VPN password", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        return Task.FromResult(dialog.ShowDialog(owner) == DialogResult.OK ? passwordInput.TextBox.Text : null);
    }

    /// <summary>
    /// Returns an undisposed Form that the caller owns, and every caller disposes it with using.
    /// Both inputs are always created, but the second is placed only when singleField is false.
    /// </summary>
    private static Form CreateCredentialDialog(
        string title,
        string description,
        out InputField firstInput,
        out InputField secondInput,
        out ModernButton confirmButton,
        bool singleField = false,
        bool passwordChange = false)
    {
        var dialog = new Form
        {
            Text = title,
            ClientSize = new Size(560, singleField ? 340 : 440),
            MinimumSize = new Size(560, 0),
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Background,
            ForeColor = Theme.TextPrimary,
            Font = Theme.FontBody,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(28, 24, 28, 20),
            ColumnCount = 1,
            RowCount = singleField ? 5 : 7,
            BackColor = Theme.Background
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var index = 0; index < layout.RowCount; index++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.Controls.Add(new Label
        {
            Text = title,
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
            Font = Theme.FontHeading,
            Margin = new Padding(0, 0, 0, 8)
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = description,
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
            Font = Theme.FontBody,
            Margin = new Padding(0, 0, 0, 18)
        }, 0, 1);
        // The third argument is true for the code and new-password fields and false for the email
        // field. The second input always gets true.
        firstInput = new InputField(false, false, singleField || passwordChange, 40);
        firstInput.TextBox.PlaceholderText = passwordChange
            ? "New VPN password"
            : singleField
                ? "Verification code"
                : "VPN user email";
        firstInput.TextBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        // The source is None, so SuggestAppend has nothing to suggest from.
        firstInput.TextBox.AutoCompleteSource = AutoCompleteSource.None;
        layout.Controls.Add(new Label
        {
            Text = passwordChange
                ? "New VPN password"
                : singleField
                    ? "Verification code"
                    : "Email address",
            AutoSize = true,
            Font = Theme.FontSmall,
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 6)
        }, 0, 2);
        layout.Controls.Add(firstInput, 0, 3);
        secondInput = new InputField(false, false, true, 40);
        if (!singleField)
        {
            secondInput.TextBox.PlaceholderText = passwordChange ? "Confirm new VPN password" : "VPN password";
            layout.Controls.Add(new Label
            {
                Text = passwordChange ? "Confirm new VPN password" : "VPN password",
                AutoSize = true,
                Font = Theme.FontSmall,
                ForeColor = Theme.TextPrimary,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 12, 0, 6)
            }, 0, 4);
            layout.Controls.Add(secondInput, 0, 5);
        }
        confirmButton = new ModernButton
        {
            Text = passwordChange ? "Set password" : singleField ? "Verify code" : "Sign in",
            Variant = ButtonVariant.Primary,
            Width = 120
        };
        confirmButton.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; };
        var cancelButton = new ModernButton
        {
            Text = "Cancel",
            Variant = ButtonVariant.Ghost,
            Dock = DockStyle.Right,
            Width = 92
        };
        cancelButton.Click += (_, _) => { dialog.DialogResult = DialogResult.Cancel; };
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 18, 0, 0)
        };
        // With RightToLeft flow, the control added first sits rightmost: confirm on the far right
        // and Cancel to its left.
        actions.Controls.Add(confirmButton);
        actions.Controls.Add(cancelButton);
        // The action row goes in the last row: 4 in single-field mode, otherwise 6.
        layout.Controls.Add(actions, 0, singleField ? 4 : 6);
        dialog.Controls.Add(layout);
        return dialog;
    }
}
