/*
 * Builds a banner by hand and steps frames to check that a message shows, stays up within its
 * time, restarts on a second message, and hides once its time passes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>The announcement banner.</summary>
public class AnnouncementTests
{
    [Fact]
    public void BannerShowsItsTextAndHidesAfterItsTime()
    {
        Engine.Reset();
        var go = new GameObject("Announcements");
        var ui = go.AddComponent<AnnouncementUI>();
        ui.panel = new GameObject("Panel");
        ui.panel.transform.SetParent(go.transform);
        ui.messageText = ui.panel.AddComponent<TextMeshProUGUI>();
        ui.panel.SetActive(false);
        Engine.Step();

        ui.Show("Game On!", 1f);
        Assert.True(ui.IsShowing);
        Assert.Equal("Game On!", ui.messageText.text);
        // At 0.02 s a step, 45 steps are 0.9 s, still inside the 1 s.
        for (int i = 0; i < 45; i++) Engine.Step();
        Assert.True(ui.IsShowing);
        // A second message restarts the timer.
        ui.Show("Again", 1f);
        for (int i = 0; i < 45; i++) Engine.Step();
        Assert.True(ui.IsShowing);
        // Ten more make 1.1 s since the second Show, past its 1 s.
        for (int i = 0; i < 10; i++) Engine.Step();
        Assert.False(ui.IsShowing);
        Engine.Reset();
    }
}
