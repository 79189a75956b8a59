using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;
using static DaldaRa.Tests.ChatServerFixture;

namespace DaldaRa.Tests;

/// <summary>
/// The screens' view models joined as App.cs joins them (LoginViewModel; MainWindowViewModel over a
/// started ChatHub), driven without windows against the chat stand-in on the UI dispatcher thread.
/// alice's and bob's E2E stores are shared with other classes, so these run in E2ETests' collection.
/// </summary>
[Collection(nameof(E2ETests))]
public sealed class ViewModelTests(ChatServerFixture server) : IClassFixture<ChatServerFixture>, IAsyncLifetime
{
    public Task InitializeAsync()
    {
        E2EService.WipeUser(Alice);
        E2EService.WipeUser(Bob);
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => server.StopHubsAsync();

    [Theory]
    [InlineData("secret1", true)]
    [InlineData("wrong-password", false)]
    public Task LoginWindowSignsInWithALocalAccount(string password, bool accepted) => Ui.RunAsync(async () =>
    {
        var api = new ApiClient(server.BaseUri);
        await using var moon = new MoonAccount(api);
        await moon.LoadAsync();
        var sessions = new SessionStore();
        var settings = new SettingsStore();
        var handedOver = false;
        var vm = new LoginViewModel(api, moon, sessions, settings, () => { handedOver = true; return Task.CompletedTask; })
        {
            Username = "bob",
            Password = password,
        };
        Assert.Equal(LoginMode.LocalLogin, vm.Mode);

        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(accepted, handedOver);
        Assert.Equal(!accepted, vm.HasError);
        if (accepted) Assert.Equal(api.Token, sessions.Load()?.Token);
    });

    [Fact]
    public Task MessagesPageOpensAChatAndSendsText() => Ui.RunAsync(async () =>
    {
        var alice = await MainAsync("alice");
        var bob = await MainAsync("bob");
        var received = 0;
        bob.Hub.IncomingMessage += payload => { if (payload.Body.FromId == Alice) received++; };

        await alice.OpenTalkAsync(TalkMode.Private, Bob);

        var chat = alice.Messages.CurrentChat!;
        Assert.Equal((TalkMode.Private, Bob), (chat.TalkMode, chat.ToFromId));
        await Until(() => chat.Messages.Any(m => m.Text == "Hi Bob, are you there?"));
        chat.Draft = "hello from the view model";
        await chat.SendCommand.ExecuteAsync(null);
        Assert.Equal("", chat.Draft);
        // The stand-in's chats turn end-to-end encrypted once both sides have a device, so the row
        // shows the sent text only after the encrypted message is resolved.
        await Until(() => received == 1 && chat.Messages.Any(m => m.IsMine && m.Text == "hello from the view model"));
    });

    [Fact]
    public Task ContactsPageOpensAFriendsChat() => Ui.RunAsync(async () =>
    {
        var main = await MainAsync("alice");
        main.SelectedNav = main.NavItems[1];
        await Until(() => main.Contacts.Friends.Any(f => f.Id == Bob));

        await main.Contacts.SelectFriendCommand.ExecuteAsync(main.Contacts.Friends.First(f => f.Id == Bob));
        Assert.True(main.Contacts.CanEditFriend);
        await main.Contacts.OpenFriendCommand.ExecuteAsync(main.Contacts.Selected);

        Assert.Same(main.NavItems[0], main.SelectedNav);
        Assert.Equal(Bob, main.Messages.CurrentChat?.ToFromId);
    });

    [Fact]
    public Task SettingsPageLoadsTheProfile() => Ui.RunAsync(async () =>
    {
        var main = await MainAsync("alice");
        main.SelectedNav = main.NavItems[3];
        await Until(() => main.Settings.Nickname.Length > 0);
        Assert.Equal(("Alice", "Hello from Alice", "alice"), (main.Settings.Nickname, main.Settings.Motto, main.Settings.Username));
    });

    /// <summary>Signs in and builds the main window's view model over a started hub, as App.EnterMainAsync does.</summary>
    private async Task<MainWindowViewModel> MainAsync(string username)
    {
        MainWindowViewModel main = null!;
        await server.SignInAsync(username, beforeStart: hub => main = new MainWindowViewModel(hub, new MoonAccount(hub.Api),
            new UpdateManager(new UpdateService(new HttpClient()), () => null, (_, _) => { }, () => { }), () => Task.CompletedTask));
        return main;
    }
}
