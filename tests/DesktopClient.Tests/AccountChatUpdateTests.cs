/*
 * Drives the desktop client headlessly against a control-plane stub on a free local port, acting
 * as a user would. The tests edit the account page and its tabs, lose the sign-in when the control
 * plane restarts, chat between two signed-in clients, and read the status bar after an update
 * check refuses a manifest. Each test starts its own server and clients and disposes them at the
 * end. xUnit makes a new instance for every test, so the constructor clears saved client state
 * before each one. Assertions combine view-model values with Shown, which finds the visible text a
 * user would read.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DesktopClient.Api;
using DesktopClient.Updates;
using DesktopClient.Updates.Install;
using DesktopClient.ViewModels;
using DesktopClient.Views;
using Microsoft.Extensions.DependencyInjection;
using Stubs.ControlPlane;

namespace DesktopClient.Tests;

public sealed class AccountChatUpdateTests
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; the tests read the actual address back from BaseUrl.
    /// </summary>
    private const string AnyLocalPort = "http://127.0.0.1:0";

    public AccountChatUpdateTests() => ClientRun.ForgetSavedState();

    /// <summary>
    /// IsEffectivelyVisible excludes text inside hidden ancestors, such as an unselected tab or a
    /// closed panel, so a match means the text is not hidden.
    /// </summary>
    private static IEnumerable<TextBlock> Shown(Control root, string text)
        => root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Text == text && t.IsEffectivelyVisible);

    [AvaloniaFact]
    public async Task Account_page_edits_name_and_address_shows_the_server_answers_goes_back_and_logs_out()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        var profile = client.Main.UserProfile;

        await client.Main.StationBrowser.OpenAccountCommand.Execute();
        // Waits until the account view is current and its profile load has finished before the
        // view is inspected.
        await ClientRun.Until(() => client.Main.CurrentView is UserProfileViewModel && !profile.IsLoadingProfile);
        var view = client.Window.GetVisualDescendants().OfType<UserProfileView>().Single();
        Assert.Single(Shown(view, "Olga Operator"));
        Assert.Equal(0m, profile.Profile.Balance);

        await profile.StartEditProfileCommand.Execute();
        profile.EditDisplayName = "Olga O.";
        await profile.SaveProfileCommand.Execute();
        Assert.Equal(("Olga O.", "Profile updated successfully"), (profile.Profile.DisplayName, profile.SuccessMessage));

        // Four billing fields are set through one tuple assignment. The formatted address must
        // then start with line one, a newline, the city and a comma.
        await profile.StartEditBillingCommand.Execute();
        (profile.EditBillingName, profile.EditAddressLine1, profile.EditCity, profile.EditCountry) = ("Olga", "1 Quay Road", "Penzance", "UK");
        await profile.SaveBillingCommand.Execute();
        Assert.StartsWith("1 Quay Road\nPenzance,", profile.Profile.FormattedBillingAddress);
        Assert.False(profile.IsEditingBilling);

        var tabs = view.GetVisualDescendants().OfType<TabControl>().Single();
        // Subscribes to the next result of LoadTransactionsCommand before selecting tab 1, so the
        // load that the tab change starts is caught rather than missed. The wait is capped at 10
        // s.
        var transactions = profile.LoadTransactionsCommand.FirstAsync().ToTask();
        tabs.SelectedIndex = 1;
        await transactions.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(profile.Transactions);
        await ClientRun.Until(() => Shown(view, "0 transactions").Any());

        var licence = profile.LoadLicenseCommand.FirstAsync().ToTask();
        tabs.SelectedIndex = 2;
        await licence.WaitAsync(TimeSpan.FromSeconds(10));
        // Lower-case input with surrounding spaces is expected to be trimmed and upper-cased, so "
        // dl1opr " appears as DL1OPR in the failure message.
        profile.VerifyCallsignInput = " dl1opr ";
        await profile.VerifyCallsignCommand.Execute();
        Assert.False(profile.LicenseStatus.HasLicense);
        await ClientRun.Until(() => Shown(view, "The callsign DL1OPR could not be verified").Any());

        // Leaves for the station browser and opens the account page again, so the page must be
        // reachable twice before logout returns to the login view.
        await profile.BackToStationsCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is StationBrowserViewModel);
        await client.Main.StationBrowser.OpenAccountCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is UserProfileViewModel);
        await profile.LogoutCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is LoginViewModel);
    }

    /// <summary>
    /// A restarted control plane knows no earlier sign-in, so the renewal of a token that lives
    /// less than the client's 30 s margin is refused and the client is signed out.
    /// </summary>
    [AvaloniaFact]
    public async Task Account_page_shows_the_sign_in_lost_to_a_restarted_control_plane_and_still_logs_out()
    {
        var options = new ControlPlaneOptions { Urls = AnyLocalPort, AccessTokenSeconds = 20 };
        // Not declared with await using because the test disposes this server itself partway
        // through. The restarted server binds to the same BaseUrl, so the unchanged client talks
        // to it.
        var controlPlane = await ControlPlaneServer.StartAsync(options);
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        var profile = client.Main.UserProfile;
        await client.Main.StationBrowser.OpenAccountCommand.Execute();
        await ClientRun.Until(() => client.Main.CurrentView is UserProfileViewModel && !profile.IsLoadingProfile);
        await client.Main.Chat.CloseChatCommand.Execute();
        await controlPlane.DisposeAsync();
        await using var restarted = await ControlPlaneServer.StartAsync(options with { Urls = controlPlane.BaseUrl });

        // Selecting the transactions tab makes a request that needs a token renewal, which the
        // restarted server refuses.
        profile.SelectedTabIndex = 1;
        await ClientRun.Until(() => profile.ErrorMessage == "Token refresh failed. Please login again.");
        Assert.False(client.Service<ControlPlaneApiClient>().IsAuthenticated);
        ((ICommand)profile.BackToStationsCommand).Execute(null);
        // The commands run through ICommand, which returns no result, so the test waits on the
        // messages and views they produce instead. Going back now fails as not authenticated and
        // leaves the profile view current, while logout still reaches the login view.
        await ClientRun.Until(() => profile.ErrorMessage == "Not authenticated. Call LoginAsync first.");
        Assert.IsType<UserProfileViewModel>(client.Main.CurrentView);

        ((ICommand)profile.LogoutCommand).Execute(null);
        await ClientRun.Until(() => client.Main.CurrentView is LoginViewModel);
    }

    [AvaloniaFact]
    public async Task Chat_counts_unread_messages_from_another_user_opens_sends_with_enter_and_closes()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        await using var owner = ClientRun.Start(controlPlane.BaseUrl);
        await owner.SignInAsync(controlPlane, "owner@example.test", "owner");
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        await client.SignInAsync(controlPlane, "operator@example.test", "operator");
        var chat = client.Main.Chat;
        // Both clients' chats must be connected before the owner sends.
        await ClientRun.Until(() => chat.IsConnected && owner.Main.Chat.IsConnected);

        owner.Main.Chat.InputText = "CQ from the hilltop";
        await owner.Main.Chat.SendMessageCommand.Execute();
        // The message from the other user raises the unread count to 1, and the badge text "1"
        // must be visible in the window.
        await ClientRun.Until(() => chat.UnreadCount == 1 && Shown(client.Window, "1").Any());

        await chat.ToggleChatCommand.Execute();
        // Opening the chat resets the unread count to 0.
        Assert.Equal(0, chat.UnreadCount);
        // Panel looks the chat panel up afresh on every call. The wait also requires the sender's
        // callsign G4OWN to be shown inside the panel.
        ChatPanelView Panel() => client.Window.GetVisualDescendants().OfType<ChatPanelView>().Single();
        await ClientRun.Until(() => Shown(client.Window, "CQ from the hilltop").Any() && Shown(Panel(), "G4OWN").Any());
        var panel = Panel();

        var input = panel.GetVisualDescendants().OfType<TextBox>().Single();
        // The message is typed into the focused text box and sent with the Enter key rather than
        // the command. The owner must receive it under the callsign DL1OPR, and the input must
        // then be cleared.
        input.Focus();
        client.Window.KeyTextInput("73 de DL1OPR");
        client.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await ClientRun.Until(() => owner.Main.Chat.Messages.Any(m => (m.Callsign, m.Text) == ("DL1OPR", "73 de DL1OPR")));
        Assert.Equal("", chat.InputText);

        await chat.CloseChatCommand.Execute();
        // Closing the chat disconnects it and hides the panel.
        await ClientRun.Until(() => !chat.IsConnected && !panel.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Status_bar_says_the_update_check_refused_a_manifest_the_trusted_keys_do_not_sign()
    {
        await using var controlPlane = await ControlPlaneServer.StartAsync(AnyLocalPort);
        await using var client = ClientRun.Start(controlPlane.BaseUrl);
        // Downloads go to a fresh temporary folder, which is deleted at the end.
        var folder = Directory.CreateTempSubdirectory("desktopclient-updates-").FullName;
        using var http = new HttpClient();
        // The coordinator is built by hand, with the published trusted keys and a feed at the
        // stub's URL. The test expects the stub's manifest to be refused as not signed by those
        // keys.
        using var coordinator = new AppUpdateCoordinator(
            new UpdateFeedClient(http, new Uri(controlPlane.BaseUrl), TrustedUpdateKeys.Published),
            new VerifiedDownload(http, folder),
            new UpdateInstaller(new SystemProcessLauncher(), folder, _ => new NoReadySignal()),
            new AppUpdateOptions(UpdatePlatform.LinuxX64, "1.0.0", () => true, () => throw new InvalidOperationException(), 0),
            TimeProvider.System);
        // Replaces the window's view model with one built from the host's services plus an
        // UpdateStatusViewModel over this coordinator, so the status bar reports this
        // coordinator's check.
        client.Window.DataContext = ActivatorUtilities.CreateInstance<MainViewModel>(
            client.Host.Services, new UpdateStatusViewModel(new AppUpdates(coordinator)));

        await coordinator.CheckNowAsync();

        await ClientRun.Until(() => Shown(client.Window, "Update failed").Any());
        // The refusal reason is not in the button's text but in its tooltip.
        var button = Shown(client.Window, "Update failed").Single().FindAncestorOfType<Button>()!;
        Assert.Equal("the manifest is not signed by a trusted key", ToolTip.GetTip(button));
        Directory.Delete(folder, recursive: true);
    }
}
