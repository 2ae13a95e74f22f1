/*
 * Checks cancelling once the network client runs. Before approval, the menu returns only after the
 * client has stopped on a later frame. After approval, the MainMenu scene is reloaded and local
 * player setup is skipped. Once local player assignment starts, Cancel is gone. A direct connect
 * without a lobby can be cancelled like a lobby join.
 */
using GameNetcodeStuff;
using Xunit;

namespace CancelJoiningLobby.Tests;

public sealed class NetworkJoinTests : HostSession
{
    private const string MenuAsBefore =
        "loading=off cancel=hidden buttons=on servers=on notification=none lobby=none client=stopped scene=MainMenu";

    [Fact]
    public void J5_CancelBeforeApprovalRestoresTheMenuOnceTheClientStops()
    {
        Run("join 7", "lobbydata", "steam ok");
        string logged = LogOf("escape");

        Assert.Contains("[Game] Instance values set back to default.", logged);
        Assert.Contains("[Steam] Left lobby 7.", logged);
        // Straight after Escape the loading screen stays on with the button hidden; the menu is
        // restored on the next frame, once the client has stopped.
        Assert.Contains("loading=on cancel=hidden", Host.State());
        Assert.Contains(MenuAsBefore, Run("frame"));
        Assert.Contains("Restored the previous menu after cancellation.", Log);
    }

    [Fact]
    public void J6_CancelAfterApprovalReloadsMainMenuAndSkipsTheLocalPlayer()
    {
        // Kept to show that the reload replaced the MenuManager: the old one equals null
        // afterwards.
        MenuManager menuBeforeJoin = Host.Menu!;
        Run("join 7", "lobbydata", "steam ok", "approve");
        Assert.Contains("[Game] Disconnect cleanup started.", LogOf("escape"));

        // Spawning during the cancel's shutdown skips StartOfRound's enable and player-connected
        // handling, while the game's value reset still runs.
        string skipped = LogOf("spawn");
        Assert.DoesNotContain("StartOfRound enabled", skipped);
        Assert.DoesNotContain("Player connected", skipped);
        Assert.Contains("[Game] Game values reset to default.", skipped);
        // Calls local player setup by hand to check that it is skipped while the cancelled client
        // shuts down.
        UnityEngine.Object.FindObjectOfType<PlayerControllerB>()!.ConnectClientToPlayerObject();
        Assert.Contains("Skipped local player setup while cancellation was shutting the client down.", Log);
        Assert.DoesNotContain("Local player set up", Log);

        string reloaded = LogOf("frame");
        Assert.Contains("[Game] Server list reloaded.", reloaded);
        Assert.Contains("restored the previous MainMenu state.", reloaded);
        Assert.True(menuBeforeJoin == null);
        // cancel=none because the old scene's button went with the reload; join 9 must create and
        // show a new one.
        Assert.Contains("loading=off cancel=none buttons=on servers=on notification=none lobby=none client=stopped", Host.State());

        Assert.Contains("loading=on cancel=shown", Run("join 9"));
    }

    [Fact]
    public void J7_LocalPlayerAssignmentDisablesCancel()
    {
        string state = Run("join 7", "lobbydata", "steam ok", "approve", "spawn");

        Assert.Contains("Local player assignment started; Cancel is now disabled.", Log);
        Assert.Contains("[Game] Local player set up.", Log);
        Assert.Contains("loading=off cancel=hidden", state);
        Assert.DoesNotContain("Cancel requested", LogOf("escape"));
    }

    [Fact]
    public void J8_DirectJoinCanBeCancelledBeforeApproval()
    {
        // connect 99 has no lobby step, yet the button is shown as for a lobby join.
        Assert.Contains("loading=on cancel=shown", Run("connect 99"));
        Run("escape");

        Assert.Contains(MenuAsBefore, Run("frame"));
    }
}
