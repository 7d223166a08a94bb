/*
 * Tests of the tray setting that switches the stop-sharing bar: the rules for reading host_ui.conf
 * and the change notification the sender uses to show or hide the bar during capture.
 */
using Xunit;

namespace GarneVik.Tests;

/// <summary>HostUiPrefs tests on a settings file in a temporary folder.</summary>
public class UiTests
{
    static readonly string Dir = Directory.CreateTempSubdirectory("evsarix-ui").FullName;

    [Fact]
    public void StopBarIsOnUnlessTheFileSwitchesItOff()
    {
        HostUiPrefs.FilePath = Path.Combine(Dir, "missing", "host_ui.conf");
        Assert.True(HostUiPrefs.ShowStopBar); // no file: on
        HostUiPrefs.FilePath = Path.Combine(Dir, "rules.conf");
        (string text, bool on)[] cases =
        [
            ("other=1\nshow_stop_bar=false\n", false),
            ("SHOW_STOP_BAR = 0", false),
            ("show_stop_bar=TRUE", true),
            ("show_stop_bar=maybe", true), // unknown value: on
            ("# nothing set\n", true),
        ];
        foreach (var (text, on) in cases)
        {
            File.WriteAllText(HostUiPrefs.FilePath, text);
            Assert.Equal(on, HostUiPrefs.ShowStopBar);
        }
    }

    [Fact]
    public void ChangingTheFileRaisesChangedOncePerFlip()
    {
        HostUiPrefs.FilePath = Path.Combine(Dir, "watched.conf");
        File.WriteAllText(HostUiPrefs.FilePath, "show_stop_bar=true");
        int changes = 0;
        HostUiPrefs.Changed += () => Interlocked.Increment(ref changes);
        HostUiPrefs.StartWatching();
        File.WriteAllText(HostUiPrefs.FilePath, "show_stop_bar=false");
        for (int i = 0; i < 50 && changes == 0; i++) Thread.Sleep(100);
        Assert.Equal(1, changes);
        File.WriteAllText(HostUiPrefs.FilePath, "show_stop_bar=0"); // same value: no event
        Thread.Sleep(1500);
        Assert.Equal(1, changes);
        Assert.False(HostUiPrefs.ShowStopBar);
    }
}
