/*
 * Drives joins through the host's scripted commands up to the Steam lobby request and checks every
 * way an attempt ends. Those are cancelling while server information loads or while the Steam
 * request runs, Steam success or failure, a lobby-data timeout, and a second join before the first
 * ends. A cancel must bring back the menu exactly as it was before the join. A failure instead
 * closes the loading screen with a notification and leaves the server list off. After any ended
 * attempt, Escape no longer requests a cancel.
 */
using Xunit;

namespace CancelJoiningLobby.Tests;

public sealed class LobbyJoinTests : HostSession
{
    /// <summary>
    /// Menu before any join: loading screen off, button hidden, menu buttons and server list on, no
    /// notification, no lobby.
    /// </summary>
    private const string MenuAsBefore = "loading=off cancel=hidden buttons=on servers=on notification=none lobby=none";

    [Theory]
    [InlineData("escape")]
    [InlineData("mouse 960 475", "click")]
    public void J3_CancelWhileGettingServerInformationRestoresTheMenu(params string[] cancel)
    {
        Run("join 7");
        string logged = LogOf(cancel);

        Assert.Contains("Cancelled while getting server information; restored the previous menu.", logged);
        Assert.Contains("[Game] Server list reloaded.", logged);
        // Lobby data arriving, plus a thousand more frames, logs nothing from the game, so the
        // cancelled fetch neither resumes nor times out.
        Assert.DoesNotContain("[Game]", LogOf("lobbydata", "frame 1000"));
        Assert.Contains(MenuAsBefore, Host.State());
    }

    [Fact]
    public void J4_SteamLobbyJoinIsTakenOverAndStartsTheClientOnSuccess()
    {
        // lobbydata starts the Steam request: lobby 7 is recorded but the client stays stopped
        // until Steam answers.
        Assert.Contains("lobby=7 client=stopped", Run("join 7", "lobbydata"));
        Assert.Contains("lobby=7 client=listening", Run("steam ok"));
        Assert.Contains("[Game] Connecting to host 1007.", Log);
    }

    [Fact]
    public void J4_SteamFailureClosesTheLoadingScreenWithTheHostMessage()
    {
        string state = Run("join 7", "lobbydata", "steam fail");

        Assert.Contains(
            "loading=off cancel=hidden buttons=on servers=off notification=\"The host has not loaded or has already landed their ship.\" lobby=none",
            state);
        Assert.DoesNotContain("Cancel requested", LogOf("escape"));
    }

    [Fact]
    public void J4_CancelDuringTheSteamRequestLeavesALateSuccess()
    {
        Assert.Contains(MenuAsBefore, Run("join 7", "lobbydata", "escape"));
        Assert.Contains("Cancelled while joining the Steam lobby.", Log);

        // A success arriving after the cancel is answered by leaving lobby 7, never by connecting.
        string logged = LogOf("steam ok", "frame");
        Assert.Contains("[Steam] Left lobby 7.", logged);
        Assert.DoesNotContain("Connecting", logged);
        Assert.Contains("client=stopped", Host.State());
    }

    [Fact]
    public void LobbyDataTimeoutClosesTheLoadingScreenAndEndsTheAttempt()
    {
        // 300 frames without lobbydata reach the game's wait limit.
        string state = Run("join 7", "frame 300");

        Assert.Contains("[Game] Timed out waiting for the lobby's data.", Log);
        Assert.Contains("loading=off cancel=hidden buttons=on servers=off notification=\"Could not get the lobby's data.\"", state);
        Assert.DoesNotContain("Cancel requested", LogOf("escape"));
    }

    [Fact]
    public void SecondJoinRestoresTheMenuFromBeforeTheFirst()
    {
        // join 8 keeps the loading screen and button. Escape then restores the menu saved before
        // join 7, not the loading screen showing when join 8 came.
        Assert.Contains("loading=on cancel=shown", Run("join 7", "join 8"));
        Assert.Contains(MenuAsBefore, Run("escape"));
    }

    [Fact]
    public void SecondJoinWhileASteamRequestRunsReturnsToTheMenuWithoutAnotherRequest()
    {
        // The second lobbydata would start a Steam request while the first is unresolved, so the
        // attempt is dropped back to the menu.
        string state = Run("join 7", "lobbydata", "join 8", "lobbydata");

        Assert.Contains("A previous Steam lobby request is still finishing.", Log);
        Assert.Contains("loading=off cancel=hidden buttons=on servers=on notification=none", state);
    }
}
