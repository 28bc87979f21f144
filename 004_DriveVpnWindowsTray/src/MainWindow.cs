/*
 * Builds a tabbed WPF window in code, plus a Windows Forms tray icon, over one ControlPlaneClient
 * that holds all state and does all work. Every button and the tray's connect item go through
 * RunAsync. RunAsync disables the window, awaits the action, shows the returned message and then
 * calls Refresh. Refresh pulls a fresh snapshot, which sets the labels, the button states and the
 * deployment id used by the sign-in actions. Control-plane events are moved onto the dispatcher
 * through OnUi. A 30-second timer and one call queued at startup drive CheckInIfDueAsync.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Drive.Vpn.Windows.Contracts;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Cursors = System.Windows.Input.Cursors;
using GroupBox = System.Windows.Controls.GroupBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// The client window, built in code, and its tray icon. Closing the window only hides it; the
/// process ends through Exit.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// The only source of state and operations; the window keeps no data of its own apart from the
    /// last snapshot.
    /// </summary>
    private readonly ControlPlaneClient controlPlane;
    private readonly nint windowHandle;
    private readonly System.Windows.Forms.NotifyIcon trayIcon;
    private readonly ToolStripMenuItem connectMenuItem;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so CheckInIfDueAsync and its checkingIn flag are
    /// only ever touched there; OnClosed stops it.
    /// </summary>
    private readonly DispatcherTimer checkInTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Holds every control except the tray icon; RunAsync disables it for the length of an action,
    /// so a second click cannot start another action meanwhile.
    /// </summary>
    private readonly DockPanel root = new();
    private readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock messageText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly ComboBox profileBox = new() { DisplayMemberPath = nameof(ClientVpnProfile.DisplayName) };
    private readonly ListBox activityList = new() { Height = 200 };
    private readonly TextBlock updateText = new() { TextWrapping = TextWrapping.Wrap, Text = "No client update in progress." };
    private readonly TextBlock deviceText = new();
    private readonly TextBox serverBox = new();
    private readonly TextBox invitationBox = new();
    private readonly TextBox enrollmentCodeBox = new();
    private readonly CheckBox autoReconnectBox = new() { Content = "Reconnect automatically when a profile is updated" };
    private readonly ListBox enrollmentList = new() { Height = 120 };
    private readonly ListBox connectionList = new() { Height = 120 };
    private readonly TextBox supportText = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button connectButton;
    private readonly Button switchButton;
    private readonly Button disconnectButton;
    private readonly Button resetButton;
    private readonly Button applyUpdateButton;
    private readonly Button cancelUpdateButton;
    private readonly Button entraButton;
    private readonly Button alternateEntraButton;
    private readonly Button signOutButton;
    /// <summary>
    /// Last result of GetSnapshot, replaced only by Refresh after construction; the sign-in lambdas
    /// and the tray connect item read it at click time, so they act on the state of the most recent
    /// refresh.
    /// </summary>
    private ClientSnapshot snapshot;
    /// <summary>
    /// Silences only balloon tips; Notify still writes the message line when this is set.
    /// </summary>
    private bool suppressNotifications;
    /// <summary>
    /// Set while a check-in is awaiting, so a tick that arrives mid-check-in only refreshes instead
    /// of starting a second, overlapping one.
    /// </summary>
    private bool checkingIn;
    /// <summary>
    /// Set only by Exit; while false, OnClosing turns a close into a hide.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Written once in OnClosed and read through IsClosed; volatile makes the write visible to a
    /// reader on any thread.
    /// </summary>
    private volatile bool isClosed;

    /// <summary>
    /// uiPreview only changes the title.
    /// </summary>
    public MainWindow(ControlPlaneClient controlPlane, bool uiPreview)
    {
        this.controlPlane = controlPlane;
        snapshot = controlPlane.GetSnapshot();
        Title = uiPreview ? "DRIVE VPN (preview)" : "DRIVE VPN";
        // Saved bounds are the normal (restored) rectangle, so they are applied first and the
        // maximized state is applied on top of them.
        if (controlPlane.GetWindowPlacement() is { } placement)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = placement.X;
            Top = placement.Y;
            Width = placement.Width;
            Height = placement.Height;
            WindowState = placement.Maximized ? WindowState.Maximized : WindowState.Normal;
        }
        else
        {
            Width = 760;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // The handle exists before the window is first shown, so sign-in started from a background
        // thread while the window is hidden still has a parent.
        windowHandle = new WindowInteropHelper(this).EnsureHandle();

        // Shared by the Connect button and the tray menu; the selected profile is resolved when
        // the action runs, not when the lambda is built.
        Func<Task<string>> connectSelected = () => SelectedProfile is { } profile
            ? ConnectAsync(bypass => controlPlane.ConnectProfileAsync(profile.ProfileId, bypassOffFabricDetection: bypass))
            : Task.FromResult("Select a profile.");
        // Also shared with the tray menu, which picks between this and connectSelected.
        Func<Task<string>> disconnect = async () => (await controlPlane.DisconnectAsync()).Message;
        connectButton = NewButton("Connect", connectSelected);
        switchButton = NewButton("Switch to selected", () => SelectedProfile is { } profile
            ? ConnectAsync(bypass => controlPlane.SwitchProfileAsync(profile.ProfileId, bypass))
            : Task.FromResult("Select a profile."));
        disconnectButton = NewButton("Disconnect", disconnect);
        resetButton = NewButton("Reset tunnel", async () => (await controlPlane.ResetActiveTunnelAsync()).Message);
        applyUpdateButton = NewButton("Apply profile update", async () => (await controlPlane.ApplyPendingProfileUpdateAsync()).Message);
        cancelUpdateButton = NewButton("Cancel update", async () => (await controlPlane.CancelClientUpdateAsync()).Message);
        // Enabled later only by ShowClientUpdate, from the notice's CanCancel flag.
        cancelUpdateButton.IsEnabled = false;
        // The deployment id comes from the snapshot at click time, so sign-in targets whichever
        // organization was active at the last Refresh.
        entraButton = NewButton("Sign in with Microsoft Entra", async () => (await controlPlane.SignInMicrosoftEntraAsync(snapshot.DeploymentId)).Message);
        alternateEntraButton = NewButton("Use another Microsoft account", async () => (await controlPlane.SignInAlternateMicrosoftEntraAsync(snapshot.DeploymentId)).Message);
        signOutButton = NewButton("Sign out", async () => (await controlPlane.SignOutIdentityAsync(snapshot.DeploymentId)).Message);
        // Also fires when Refresh replaces ItemsSource or SelectedItem, so the button states
        // follow every refresh as well as user picks.
        profileBox.SelectionChanged += (_, _) => UpdateProfileButtons();
        // Stored at once, without Save; LoadSettings later resets the box from the stored value.
        autoReconnectBox.Click += (_, _) => controlPlane.SetAutoReconnectOnProfileUpdate(autoReconnectBox.IsChecked == true);

        var tabs = new TabControl();
        tabs.Items.Add(Tab("Status",
            Group("Connection", statusText),
            Group("Profiles", profileBox, Buttons(connectButton, switchButton, disconnectButton, resetButton, applyUpdateButton)),
            Group("Client update", updateText, Buttons(cancelUpdateButton)),
            Group("Activity", activityList)));
        tabs.Items.Add(Tab("Account",
            Group("Identity", Buttons(
                entraButton,
                alternateEntraButton,
                NewButton("Sign in with VPN account", async () => (await controlPlane.SignInIndividualIdentityAsync(snapshot.DeploymentId)).Message),
                signOutButton)),
            Group("Server", deviceText, Field("Server address", serverBox), Field("Invitation code", invitationBox),
                Buttons(NewButton("Save", () => Task.FromResult(SaveSettings()))), autoReconnectBox),
            Group("Enroll this computer", Field("Invitation code", enrollmentCodeBox),
                Buttons(NewButton("Enroll", async () => (await controlPlane.EnrollMachineAsync(enrollmentCodeBox.Text.Trim())).Message)))));
        tabs.Items.Add(Tab("Organizations",
            Group("Enrollments", enrollmentList, Buttons(
                NewButton("Refresh", LoadEnrollmentsAsync),
                NewButton("Select", () => SelectedEnrollmentAsync(controlPlane.SelectMachineEnrollmentAsync)),
                NewButton("Remove", () => MessageBox.Show("Remove the selected organization from this computer?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes
                    ? SelectedEnrollmentAsync(controlPlane.RemoveMachineEnrollmentAsync)
                    : Task.FromResult(string.Empty)),
                NewButton("Synchronize active", async () => await controlPlane.SynchronizeActiveMachineEnrollmentAsync()
                    ? "The active organization was synchronized."
                    : "The active organization was not synchronized."))),
            Group("Connections", connectionList, Buttons(
                NewButton("Refresh", LoadConnectionsAsync),
                NewButton("Connect", () => ControlConnectionAsync(row => new(TunnelServiceCommand.ConnectOrganizationProfile,
                    ProfileId: row.ProfileId, ConnectionOrigin: TunnelConnectionOrigins.UserManual, DeploymentId: row.DeploymentId))),
                NewButton("Disconnect", () => ControlConnectionAsync(row => new(TunnelServiceCommand.DisconnectOrganization, DeploymentId: row.DeploymentId))),
                NewButton("Toggle auto-connect", () => ControlConnectionAsync(row => new(TunnelServiceCommand.SetOrganizationAutoConnect,
                    DeploymentId: row.DeploymentId, AutoConnectAllowed: !row.AutoConnectAllowed))),
                NewButton("Toggle keep connected", () => ControlConnectionAsync(row => new(TunnelServiceCommand.SetPersistentConnection,
                    ProfileId: row.ProfileId, DeploymentId: row.DeploymentId, KeepConnected: !row.KeepConnected))),
                NewButton("Disconnect all", () => ServiceAsync(new(TunnelServiceCommand.DisconnectAllUserConnections)))))));
        tabs.Items.Add(Tab("Support",
            Group("Diagnostics", Buttons(
                NewButton("Collect diagnostics", async () => supportText.Text = (await controlPlane.CollectDiagnosticsAsync()).Message),
                NewButton("Support summary", LoadSupportSummaryAsync)), supportText)));
        // The message line is added before the tabs because a DockPanel's last child fills the
        // remaining space; reversing the order would let the message line take that space.
        DockPanel.SetDock(messageText, Dock.Bottom);
        root.Children.Add(messageText);
        root.Children.Add(tabs);
        Content = root;

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Open DRIVE VPN", null, (_, _) => ShowFromTray()));
        // At click time an active profile means Disconnect, otherwise Connect;
        // UpdateProfileButtons keeps the item's text and enabled state in step, and the result is
        // shown through Notify, so it can also appear as a balloon.
        connectMenuItem = new ToolStripMenuItem("Connect", null, async (_, _) =>
            Notify(await RunAsync(snapshot.ActiveProfileId is null ? connectSelected : disconnect)));
        menu.Items.Add(connectMenuItem);
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => Exit()));
        // Visible from construction, so the icon is present even when the window has never been
        // shown.
        trayIcon = new System.Windows.Forms.NotifyIcon { ContextMenuStrip = menu, Icon = System.Drawing.SystemIcons.Application, Visible = true };
        // Only a left click opens the window; the right click is left to the context menu.
        trayIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == System.Windows.Forms.MouseButtons.Left)
                ShowFromTray();
        };

        // ControlPlaneClient raises its events on worker threads, so each handler moves to the dispatcher.
        controlPlane.ConnectionStateChanged += (_, _) => OnUi(Refresh);
        controlPlane.ActivityLogChanged += (_, _) => OnUi(Refresh);
        // A check-in result replaces the message line without a balloon.
        controlPlane.CheckInSucceeded += (_, result) => OnUi(() => { messageText.Text = result.Message; Refresh(); });
        controlPlane.ProfileUpdateNotification += (_, notice) => OnUi(() => { Notify(notice.Message); Refresh(); });
        // An unsuccessful action shows the warning icon on its balloon.
        controlPlane.ClientActionNotification += (_, notice) => OnUi(() => { Notify(notice.Message, !notice.Succeeded); Refresh(); });
        controlPlane.ClientUpdateNotification += (_, notice) => OnUi(() => ShowClientUpdate(notice));
        controlPlane.ClientOpenRequested += (_, _) => OnUi(ShowFromTray);
        controlPlane.ClientRestartRequested += (_, _) => OnUi(Restart);
        controlPlane.ClientUpdateShutdownRequested += (_, _) => OnUi(Exit);
        controlPlane.ClientNotificationSuppressionChanged += (_, suppressed) => OnUi(() => suppressNotifications = suppressed);
        // The control plane calls these prompts from its own threads; each dialog is run on the
        // dispatcher, owned by the handle created above, so it has a parent even while the window
        // is hidden.
        controlPlane.IndividualCredentialPrompt = request => CredentialPromptDispatcher.RunAsync(
            Dispatcher, () => CredentialDialogs.PromptForCredentialsAsync(new Win32WindowHandle(windowHandle), request));
        controlPlane.IndividualCredentialMfaPrompt = request => CredentialPromptDispatcher.RunAsync<IndividualCredentialMfaPromptResponse?>(
            Dispatcher, async () => await CredentialDialogs.PromptForMfaAsync(new Win32WindowHandle(windowHandle), request));
        controlPlane.IndividualCredentialPasswordChangePrompt = request => CredentialPromptDispatcher.RunAsync(
            Dispatcher, () => CredentialDialogs.PromptForPasswordChangeAsync(new Win32WindowHandle(windowHandle), request));

        // Read before the Notify below, so a startup notice already respects suppression.
        suppressNotifications = controlPlane.SuppressClientNotifications;
        LoadSettings();
        Refresh();
        // A non-null version produces one notice, which is both recorded with the control plane
        // and shown to the user.
        if (controlPlane.ConsumeSuccessfulUpdateVersion() is { } version)
        {
            var notice = $"DRIVE VPN was updated to version {version}.";
            controlPlane.RecordUserNotification(notice);
            Notify(notice);
        }
        // The timer covers later check-ins, and the queued call runs the first one right after
        // construction instead of 30 seconds later.
        checkInTimer.Tick += async (_, _) => await CheckInIfDueAsync();
        checkInTimer.Start();
        Dispatcher.InvokeAsync(CheckInIfDueAsync);
    }

    public bool IsClosed => isClosed;

    /// <summary>
    /// Returns the handle made in the constructor, which is valid from then on, even before the
    /// window is first shown.
    /// </summary>
    public IntPtr GetAuthenticationParentWindow() => windowHandle;

    /// <summary>
    /// The control-plane call is not wrapped in RunAsync, so the window stays enabled; only the UI
    /// update is marshalled, after the result arrives.
    /// </summary>
    public async Task AcceptInvitationLinkAsync(string invitationLink)
    {
        var result = await controlPlane.AcceptInvitationLinkAsync(invitationLink);
        await Dispatcher.InvokeAsync(() =>
        {
            // Showing the window first makes sure the message is visible. ShowFromTray's refresh
            // runs before the text is set, so the refresh does not overwrite it.
            ShowFromTray();
            messageText.Text = result.Message;
        });
    }

    public void OpenFromSecondLaunch() => OnUi(ShowFromTray);

    /// <summary>
    /// Placement is saved only while visible; a close during Exit on a hidden window keeps the
    /// placement saved when it was last hidden.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (IsVisible)
            SavePlacement();
        if (!exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Runs only on a real close; stopping the timer keeps ticks off a closed window, and disposing
    /// the tray icon removes it from the notification area.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        isClosed = true;
        checkInTimer.Stop();
        trayIcon.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Null when nothing is selected or the list is empty.
    /// </summary>
    private ClientVpnProfile? SelectedProfile => profileBox.SelectedItem as ClientVpnProfile;

    /// <summary>
    /// Queues the action and returns immediately, so event handlers never wait for the UI thread.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.InvokeAsync(action);

    /// <summary>
    /// Also restores a minimized window and refreshes, so reopening from the tray always shows
    /// current state.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Refresh();
    }

    /// <summary>
    /// exiting must be set before Close, or OnClosing would cancel the close and only hide the
    /// window.
    /// </summary>
    private void Exit()
    {
        exiting = true;
        Close();
        Application.Current.Shutdown();
    }

    private void Restart()
    {
        // Started at process exit, after Program has released the single-instance mutex, so the
        // new copy does not hand itself back to this one.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(Environment.ProcessPath!);
        Exit();
    }

    /// <summary>
    /// When maximized or minimized, Left/Top/Width/Height are not the normal bounds, so
    /// RestoreBounds is used; a maximized window with a 760x680 normal size at (100, 100) saves
    /// (100, 100, 760, 680, true). Fractions are truncated by the int casts.
    /// </summary>
    private void SavePlacement()
    {
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        controlPlane.SaveWindowPlacement(new ClientWindowPlacement(
            (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height, WindowState == WindowState.Maximized));
    }

    /// <summary>
    /// Exceptions are logged and never shown, so a failing scheduled check-in stays silent and the
    /// next tick tries again.
    /// </summary>
    private async Task CheckInIfDueAsync()
    {
        if (checkingIn)
        {
            Refresh();
            return;
        }
        checkingIn = true;
        try
        {
            // The tunnel service's state is read on every tick, before a due check-in too, so the
            // status stays current after a restart of the tray and the server's connection status
            // is still fresh when the check-in reports.
            await controlPlane.RefreshTunnelStateAsync(TimeSpan.FromSeconds(2));
            if (controlPlane.IsCheckInDue(DateTimeOffset.UtcNow))
                await controlPlane.CheckInAsync();
        }
        catch (Exception exception)
        {
            DevelopmentLog.WriteException("Scheduled check-in", exception);
        }
        finally
        {
            checkingIn = false;
            Refresh();
        }
    }

    /// <summary>
    /// Rebuilds every data-driven part of the window from a new snapshot; called after each action,
    /// on control-plane events and on each timer tick.
    /// </summary>
    private void Refresh()
    {
        var previous = snapshot;
        snapshot = controlPlane.GetSnapshot();
        var current = snapshot;
        // The settings follow the active organization, so Save never writes back another one's
        // server address.
        if (current.ServerAddress != previous.ServerAddress || current.DeviceIdentifier != previous.DeviceIdentifier)
            LoadSettings();
        var signedIn = current.MicrosoftEntraSessionActive || current.ClientIdentitySessionActive;
        // Byte counters that are null show as 0, and the duration and byte figures appear only
        // while connected.
        statusText.Text = string.Join(Environment.NewLine,
            $"Organization: {current.OrganizationName} {current.ServerAddress}",
            $"Connection: {current.ConnectionState}" + (current.ConnectionState == ClientConnectionState.Connected
                ? $" for {current.ConnectedFor:hh\\:mm\\:ss}, {current.BytesReceived ?? 0:N0} bytes received, {current.BytesSent ?? 0:N0} sent"
                : string.Empty),
            $"Authorization: {current.AuthorizationState}",
            $"Identity: {(signedIn ? $"{current.IdentityDisplayName} {current.IdentityEmailAddress}" : "not signed in")}",
            $"Tunnel service: {current.TunnelServiceStatus}",
            $"Network: {current.FabricState}. {current.FabricDetail}",
            $"Last decision: {current.LastDecision}",
            $"Last check-in: {current.LastCheckInAtUtc?.ToLocalTime().ToString("g") ?? "never"}");
        // The selection is kept by profile id across the ItemsSource reset; if the selected id is
        // no longer listed, the first profile is chosen, and an empty list leaves nothing
        // selected, which disables Connect and Switch.
        var selectedId = SelectedProfile?.ProfileId ?? current.ActiveProfileId;
        profileBox.ItemsSource = current.AvailableProfiles;
        profileBox.SelectedItem = current.AvailableProfiles.FirstOrDefault(profile => profile.ProfileId == selectedId)
            ?? current.AvailableProfiles.FirstOrDefault();
        UpdateProfileButtons();
        applyUpdateButton.IsEnabled = current.PendingProfileUpdateId is not null;
        entraButton.IsEnabled = alternateEntraButton.IsEnabled = current.EntraAuthenticationConfigured;
        signOutButton.IsEnabled = signedIn && current.AllowIdentitySignOut;
        // Repeated entries show their count, for example " (3x)" when OccurrenceCount is 3; a
        // single occurrence gets no suffix.
        activityList.ItemsSource = current.ActivityLog
            .Select(entry => $"{entry.OccurredAtUtc.ToLocalTime():g}  {entry.Message}" +
                (entry.OccurrenceCount > 1 ? $" ({entry.OccurrenceCount}x)" : string.Empty))
            .ToList();
        trayIcon.Text = $"DRIVE VPN: {current.ConnectionState}";
    }

    /// <summary>
    /// "Connected" means only that an active profile id exists. When that id is missing from the
    /// list, active is null and the != false checks allow Switch and Disconnect.
    /// </summary>
    private void UpdateProfileButtons()
    {
        var selected = SelectedProfile;
        var active = snapshot.AvailableProfiles.FirstOrDefault(profile => profile.ProfileId == snapshot.ActiveProfileId);
        var connected = snapshot.ActiveProfileId is not null;
        connectButton.IsEnabled = selected is not null && !connected;
        switchButton.IsEnabled = selected is not null && connected && selected.ProfileId != snapshot.ActiveProfileId &&
            active?.AllowLocalSwitchAway != false;
        disconnectButton.IsEnabled = connected && active?.AllowLocalDisconnect != false;
        resetButton.IsEnabled = connected;
        connectMenuItem.Text = connected ? "Disconnect" : "Connect";
        // The tray item mirrors whichever button matches its current label, so it is never enabled
        // when that button is not.
        connectMenuItem.Enabled = connected ? disconnectButton.IsEnabled : connectButton.IsEnabled;
    }

    /// <summary>
    /// The message line is always updated; the five-second balloon appears only when not suppressed
    /// and the message is not blank.
    /// </summary>
    private void Notify(string message, bool failed = false)
    {
        messageText.Text = message;
        if (!suppressNotifications && !string.IsNullOrWhiteSpace(message))
            trayIcon.ShowBalloonTip(5000, "DRIVE VPN", message,
                failed ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Text reads "&lt;version&gt;: &lt;stage&gt; 40%. &lt;message&gt;" when progress is 40,
    /// without the percentage otherwise.
    /// </summary>
    private void ShowClientUpdate(ClientUpdateNotification notice)
    {
        updateText.Text = $"{notice.TargetVersion}: {notice.Stage}" +
            (notice.ProgressPercent is { } percent ? $" {percent}%" : string.Empty) + $". {notice.Message}";
        cancelUpdateButton.IsEnabled = notice.CanCancel;
        // Notices that carry progress only update the text, so progress steps raise no balloons.
        if (notice.ProgressPercent is null)
            Notify(notice.Message, !notice.Succeeded);
    }

    /// <summary>
    /// Called at construction, after Save and when the server or device changes. The invitation box
    /// is cleared every time, and a stored code is only signalled by the "(invitation saved)"
    /// suffix.
    /// </summary>
    private void LoadSettings()
    {
        var settings = controlPlane.GetSettings();
        deviceText.Text = $"Device: {settings.DeviceIdentifier}" + (settings.HasInvitationCode ? " (invitation saved)" : string.Empty);
        serverBox.Text = settings.ServerAddress;
        invitationBox.Clear();
        autoReconnectBox.IsChecked = settings.AutoReconnectOnProfileUpdate;
    }

    private string SaveSettings()
    {
        // The invitation code is trimmed but the server address is passed as typed; the reload
        // then shows what was actually stored.
        var result = controlPlane.SaveSettings(serverBox.Text, invitationBox.Text.Trim());
        LoadSettings();
        return result.Message;
    }

    /// <summary>
    /// Runs the connect once; a refusal by an off-fabric rule asks whether to connect anyway, and
    /// then repeats it with the detection bypassed.
    /// </summary>
    private async Task<string> ConnectAsync(Func<bool, Task<ClientOperationResult>> connect)
    {
        var result = await connect(false);
        if (result.OffFabricRule is { } rule &&
            MessageBox.Show(
                $"{result.Message}{Environment.NewLine}{Environment.NewLine}Rule: {rule.DisplayName} ({rule.RuleType} {rule.Target}{(rule.Port is { } port ? ":" + port : string.Empty)}).{Environment.NewLine}Connect anyway?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            result = await connect(true);
        return result.Message;
    }

    /// <summary>
    /// Each row keeps its enrollment in Tag so SelectedEnrollmentAsync can read it back. An empty
    /// list explains itself, and otherwise an empty string clears the message line.
    /// </summary>
    private async Task<string> LoadEnrollmentsAsync()
    {
        var enrollments = await controlPlane.GetMachineEnrollmentsAsync();
        enrollmentList.ItemsSource = enrollments.Select(enrollment => new ListBoxItem
        {
            Tag = enrollment,
            Content = $"{enrollment.DisplayName}{(enrollment.IsActive ? " (active)" : string.Empty)}: {enrollment.StatusLabel}. {enrollment.HealthSummary}"
        }).ToList();
        return enrollments.Count == 0 ? "This computer is enrolled in no organization." : string.Empty;
    }

    /// <summary>
    /// Needs a selected row whose enrollment has a DeploymentId; the list is reloaded after the
    /// action, but the action's message is the one returned.
    /// </summary>
    private async Task<string> SelectedEnrollmentAsync(Func<Guid, Task<ClientOperationResult>> action)
    {
        if (enrollmentList.SelectedItem is not ListBoxItem { Tag: ClientMachineEnrollment { DeploymentId: { } deploymentId } })
            return "Select an organization.";
        var message = (await action(deploymentId)).Message;
        await LoadEnrollmentsAsync();
        return message;
    }

    /// <summary>
    /// A null Connections list shows as empty; Installed is what the row displays as connected or
    /// not.
    /// </summary>
    private async Task<string> LoadConnectionsAsync()
    {
        var response = await controlPlane.GetOrganizationConnectionsAsync();
        connectionList.ItemsSource = (response.Connections ?? []).Select(row => new ListBoxItem
        {
            Tag = row,
            Content = $"{row.OrganizationName} / {row.ProfileName}: {(row.Installed ? "connected" : "not connected")}" +
                $", auto-connect {(row.AutoConnectAllowed ? "on" : "off")}, keep connected {(row.KeepConnected ? "on" : "off")}. {row.Reason}"
        }).ToList();
        return response.Message;
    }

    /// <summary>
    /// Turns the selected row into a request, or returns a prompt when nothing is selected, without
    /// contacting the service.
    /// </summary>
    private Task<string> ControlConnectionAsync(Func<OrganizationConnectionInformation, TunnelServiceRequest> request) =>
        connectionList.SelectedItem is ListBoxItem { Tag: OrganizationConnectionInformation row }
            ? ServiceAsync(request(row))
            : Task.FromResult("Select an organization connection.");

    /// <summary>
    /// Reloads the connection list after every command so toggles and states reflect the service;
    /// the reload's message is discarded in favour of the command's.
    /// </summary>
    private async Task<string> ServiceAsync(TunnelServiceRequest request)
    {
        var response = await controlPlane.ControlOrganizationConnectionAsync(request);
        await LoadConnectionsAsync();
        return response.Message;
    }

    /// <summary>
    /// Writes the diagnostics message, the diagnostics text and one line per enrollment; an error
    /// is appended only when it is non-empty.
    /// </summary>
    private async Task<string> LoadSupportSummaryAsync()
    {
        var (diagnostics, enrollments) = await controlPlane.GetSupportSummaryAsync();
        supportText.Text = string.Join(Environment.NewLine,
            new[] { diagnostics.Message, diagnostics.Diagnostics?.ToString() ?? string.Empty }
                .Concat(enrollments.Select(enrollment =>
                    $"{enrollment.OrganizationName} {enrollment.ServerAddress}: {(enrollment.IsActive ? "active" : "inactive")}" +
                    (enrollment.LastError is { Length: > 0 } error ? $", {error}" : string.Empty))));
        return diagnostics.Message;
    }

    /// <summary>
    /// Runs one action with the window disabled and shows its message; a failure is logged and its
    /// message shown instead.
    /// </summary>
    private async Task<string> RunAsync(Func<Task<string>> action)
    {
        Cursor = Cursors.Wait;
        root.IsEnabled = false;
        string message;
        try
        {
            message = await action();
        }
        catch (Exception exception)
        {
            DevelopmentLog.WriteException("Client window action", exception);
            message = exception.Message;
        }
        finally
        {
            Cursor = null;
            root.IsEnabled = true;
        }
        messageText.Text = message;
        Refresh();
        return message;
    }

    /// <summary>
    /// Every button created here runs its action through RunAsync.
    /// </summary>
    private Button NewButton(string text, Func<Task<string>> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 6, 4), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }

    /// <summary>
    /// Fill adds the children in the given order, so they appear in argument order.
    /// </summary>
    private static WrapPanel Buttons(params Button[] buttons) => Fill(new WrapPanel(), buttons);

    /// <summary>
    /// The label sits above its input in a vertical stack.
    /// </summary>
    private static StackPanel Field(string label, UIElement input) =>
        Fill(new StackPanel { Margin = new Thickness(0, 4, 0, 4) }, [new TextBlock { Text = label }, input]);

    private static GroupBox Group(string header, params UIElement[] children) =>
        new() { Header = header, Content = Fill(new StackPanel { Margin = new Thickness(6) }, children), Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>
    /// Each tab scrolls its content, so groups taller than the window stay reachable.
    /// </summary>
    private static TabItem Tab(string header, params UIElement[] children) =>
        new() { Header = header, Content = new ScrollViewer { Content = Fill(new StackPanel { Margin = new Thickness(8) }, children) } };

    private static T Fill<T>(T panel, UIElement[] children) where T : System.Windows.Controls.Panel
    {
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }
}
