/*
 * Checks the cancel button shown on the loading screen: after a tracked join it sits one line
 * under the loading text at the same font size and swaps colours on hover. Opening the loading
 * screen without a join shows no button and leaves Escape without effect.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CancelJoiningLobby.Tests;

public sealed class CancelButtonTests : HostSession
{
    [Fact]
    public void J2_ButtonShowsOneLineUnderTheLoadingTextAndHighlightsOnHover()
    {
        // The loading text spans y 520..560 with lines 30 high: the button's top is one line lower.
        Assert.Contains("loading=on cancel=shown(900,460 120x30)", Run("join 7"));
        TextMeshProUGUI loadingText = Host.Menu!.loadingText;
        TextMeshProUGUI buttonText = Host.CancelButton!.transform.Find("CancelJoiningLobby.CancelButton.Text")!.gameObject.GetComponent<TextMeshProUGUI>();
        Assert.Equal(loadingText.fontSize, buttonText.fontSize);

        // Point 960,475 lies inside x 900..1020 and y 460..490, so the button highlights: its
        // image takes the loading text colour and its label turns black.
        Assert.Contains("cancel=shown(900,460 120x30,highlighted)", Run("mouse 960 475"));
        Assert.Equal(loadingText.color, Host.CancelButton!.GetComponent<Image>().color);
        Assert.Equal(Color.black, buttonText.color);

        // y 400 is above the button, so the highlight ends and the label takes the loading text
        // colour again.
        Assert.Contains("cancel=shown(900,460 120x30)", Run("mouse 960 400"));
        Assert.Equal(loadingText.color, buttonText.color);
    }

    [Fact]
    public void LoadingScreenWithoutATrackedJoinShowsNoButtonAndIgnoresEscape()
    {
        // Called directly, so no join is being tracked.
        Host.Menu!.SetLoadingScreen(true);

        Assert.Contains("loading=on cancel=hidden", Run("frame"));
        Assert.Contains("loading=on cancel=hidden", Run("escape"));
        Assert.DoesNotContain("Cancel requested", Log);
    }
}
