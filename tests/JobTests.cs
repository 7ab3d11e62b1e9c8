using Celeste;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test loads the mod folder as the start does, plays frames through its commands and reads
/// what the player meets: the quads drawn, the FMOD channel and the log.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Box one as placed. In the effect shapes the bottom stays at 50 and the centre at x = 20:
    /// Squashed, from the frame the effect turns on, is 14.528 wide and 13.8 high, and OneFrameIn
    /// is one 1/60 s frame later.
    /// </summary>
    private const string Plain = "(10, 40)-(30, 50)";
    private const string Squashed = "(12.736, 36.2)-(27.264, 50)";
    private const string OneFrameIn = "(12.666, 36.297)-(27.334, 50)";
    private static readonly string ModDir = FindModDir(AppContext.BaseDirectory);
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;

    public JobTests() => Console.SetOut(log);

    public void Dispose()
    {
        Program.Stop();
        Console.SetOut(console);
    }

    [Fact]
    public void LoadInstallsTheHooksAndUnloadTakesThemOut()
    {
        Program.Start(ModDir);
        Assert.Contains($"music playing at 0.5, drawn {Squashed}", Program.Command("F8"));
        Program.Stop();
        // The same key after Stop draws the plain box with no live channel, so Unload took out the
        // hooks and stopped the music.
        Assert.Contains($"music none, drawn {Plain}", Program.Command("F8"));
    }

    [Fact]
    public void ToggleTurnsTheEffectOnThenOffAndOtherKeysDoNothing()
    {
        Program.Start(ModDir);
        Assert.Contains(Plain, Program.Command("F7"));
        Assert.Contains(Squashed, Program.Command("F8"));
        Assert.Contains(Plain, Program.Command("F8"));
        Assert.Contains(Squashed, Program.Command("RightStick"));
        Assert.Contains(Plain, Program.Command("RightStick"));
    }

    [Fact]
    public void SquashesOnlyEntitiesWithAColliderInADeferredBatch()
    {
        Program.Start(ModDir);
        Assert.EndsWith($"{Squashed} (40, 40)-(60, 50)", Program.Command("F8"));
        Draw.SpriteBatch.Screen.Clear();
        Draw.SpriteBatch.Begin(SpriteSortMode.Immediate);
        Engine.Scene.Entities.RenderExcept();
        Draw.SpriteBatch.End();
        Assert.Equal((10f, 40f), (Draw.SpriteBatch.Screen[0][0].X, Draw.SpriteBatch.Screen[0][0].Y));
    }

    [Fact]
    public void MusicLoopsWhileOnAndStopsWhenOff()
    {
        Program.Start(ModDir);
        Program.Command("F8");
        var channel = Assert.Single(Audio.System.LowLevel.Channels);
        // A loop count of -1 makes FMOD loop without end, and OPENMEMORY takes the wave from the
        // bytes passed in.
        Assert.Equal((false, 0.5f, -1, FMOD.MODE.OPENMEMORY | FMOD.MODE.LOOP_NORMAL), (channel.Paused, channel.Volume, channel.Sound.LoopCount, channel.Sound.Mode));
        Program.Command("F8");
        Assert.True(channel.Stopped);
    }

    [Fact]
    public void OptionsNameEachSettingAndAVolumeChangeIsHeardClampedOnTheNextFrame()
    {
        Program.Start(ModDir);
        Assert.Equal("Friends Wine|  Toggle Effect: F8 / RightStick|  Music Volume: 5 (0 to 10)", Program.Command("options").ReplaceLineEndings("|"));
        Program.Command("F8");
        // Volume 5 plays at 0.5; 15 is heard as 1, the top of the 0 to 10 range, on the next
        // frame.
        Program.Command("volume 15");
        Assert.Contains("music playing at 1,", Program.Command(""));
    }

    [Fact]
    public void TimerGrowsByTheFrameTimeAfterTheEnablingFrame()
    {
        Program.Start(ModDir);
        Program.Command("F8");
        Assert.Contains("(7.264, 43.8)-(32.736, 50)", Program.Frame(0.5 / 2.1666667));
    }

    [Fact]
    public void PauseHoldsTheTimerTheToggleAndTheMusicUntilUnpaused()
    {
        Program.Start(ModDir);
        Program.Command("F8");
        // While paused the box keeps its first-frame shape and F8 does not toggle; unpausing
        // advances exactly one frame.
        Assert.Contains($"music paused at 0.5, drawn {Squashed}", Program.Command("pause"));
        Assert.Contains($"music paused at 0.5, drawn {Squashed}", Program.Command("F8"));
        Assert.Contains($"music playing at 0.5, drawn {OneFrameIn}", Program.Command("unpause"));
    }

    [Fact]
    public void NewLevelRestartsTimerAndMusicAndOtherScenesStopBoth()
    {
        Program.Start(ModDir);
        Program.Command("F8");
        Program.Command("");
        // The new level's frame shows OneFrameIn again instead of a later shape, and its music
        // plays on a second channel.
        Assert.Contains($"music playing at 0.5, drawn {OneFrameIn}", Program.Command("level"));
        Assert.Equal(2, Audio.System.LowLevel.Channels.Count);
        Assert.Contains($"music none, drawn {Plain}", Program.Command("menu"));
    }

    [Theory]
    [InlineData("Missing audio asset: Audio/FriendsWine.wav", null, true)]
    [InlineData("Empty audio asset: Audio/FriendsWine.wav", "", true)]
    [InlineData("FMOD createSound failed: ERR_FORMAT", "not a wave", true)]
    [InlineData("FMOD is unavailable", "RIFF....WAVE", false)]
    public void AudioFailureIsLoggedOnceUntilUnloadAndTheEffectGoesOn(string error, string? wave, bool fmod)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // ModDir is absolute, so Path.Combine in LoadDir keeps this path as it is: the built DLL
        // loads while assets come from the temp folder.
        File.WriteAllText(Path.Combine(dir, "everest.yaml"), $"- DLL: {ModDir}/bin/FriendsWine.dll");
        if (wave is not null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Audio"));
            File.WriteAllText(Path.Combine(dir, "Audio/FriendsWine.wav"), wave);
        }

        for (var load = 1; load <= 2; load++)
        {
            Program.Start(dir);
            Audio.System = fmod ? Audio.System : null;
            Assert.Contains($"music none, drawn {Squashed}", Program.Command("F8"));
            Program.Command("F8");
            Program.Command("F8");
            Program.Stop();
            // Three presses, yet one line per load: Split yields one part more than there are
            // matches, and the log spans both loads, so load 2 expects 2.
            Assert.Equal(load, log.ToString().Split(error).Length - 1);
        }
    }

    /// <summary>
    /// Checks dir, then each parent; TrimEnd drops the trailing slash so
    /// GetDirectoryName("/a/b/bin/") gives "/a/b", not "/a/b/bin".
    /// </summary>
    private static string FindModDir(string dir) =>
        File.Exists(Path.Combine(dir, "everest.yaml")) ? dir : FindModDir(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
