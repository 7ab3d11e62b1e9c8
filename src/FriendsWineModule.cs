/*
 * Runs the effect's state machine after each engine update. The effect can be on only while a
 * Level is the scene. Leaving a Level stops the music, and entering a different Level resets the
 * timer and restarts the music if the effect is on. While the level is paused, the music pauses
 * and neither the toggle nor the timer advances. Otherwise a press of the bound button flips
 * EffectEnabled, and the timer EntityCompressionRenderer reads then counts up in game delta time.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FriendsWine;

public class FriendsWineModule : EverestModule
{
    public static FriendsWineModule Instance { get; private set; } = null!;

    public override Type SettingsType => typeof(FriendsWineModuleSettings);
    public static FriendsWineModuleSettings Settings => (FriendsWineModuleSettings)Instance._Settings;

    public override Type SessionType => typeof(FriendsWineModuleSession);
    public static FriendsWineModuleSession Session => (FriendsWineModuleSession)Instance._Session;

    public override Type SaveDataType => typeof(FriendsWineModuleSaveData);
    public static FriendsWineModuleSaveData SaveData => (FriendsWineModuleSaveData)Instance._SaveData;

    /// <summary>
    /// Read during rendering by EntityCompressionRenderer to decide whether to scale.
    /// </summary>
    internal static bool EffectEnabled { get; private set; }
    internal static double ElapsedSeconds { get; private set; }

    /// <summary>
    /// Compared by reference to spot a level change, which restarts the pulse phase.
    /// </summary>
    private static Level? currentLevel;

    public FriendsWineModule()
    {
        Instance = this;
        Logger.SetLogLevel(nameof(FriendsWineModule), LogLevel.Info);
    }

    public override void Load()
    {
        EffectEnabled = false;
        ElapsedSeconds = 0d;
        EntityCompressionRenderer.Load();
        On.Monocle.Engine.Update += OnEngineUpdate;
    }

    public override void Unload()
    {
        On.Monocle.Engine.Update -= OnEngineUpdate;
        EntityCompressionRenderer.Unload();
        FriendsWineAudio.Unload();
        currentLevel = null;
        EffectEnabled = false;
        ElapsedSeconds = 0d;
    }

    public override void OnInputInitialize()
    {
        base.OnInputInitialize();
        // A zero buffer time means one press does not register again on the next frames.
        Settings.ToggleEffect.BufferTime = 0f;
    }

    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
    {
        // The original update runs first, so Engine.Scene is already the scene for this frame.
        orig(self, gameTime);

        if (Engine.Scene is not Level level)
        {
            if (currentLevel is not null)
            {
                currentLevel = null;
                FriendsWineAudio.Stop();
            }

            return;
        }

        if (currentLevel != level)
        {
            currentLevel = level;
            ElapsedSeconds = 0d;
            if (EffectEnabled)
            {
                FriendsWineAudio.Start(Settings.Volume);
            }
        }

        if (level.Paused)
        {
            FriendsWineAudio.SetPaused(true);
            return;
        }

        var toggled = false;
        if (Settings.ToggleEffect.Pressed)
        {
            // The press is consumed so nothing else reads the same press.
            Settings.ToggleEffect.ConsumePress();
            EffectEnabled = !EffectEnabled;
            if (EffectEnabled)
            {
                ElapsedSeconds = 0d;
                FriendsWineAudio.Start(Settings.Volume);
                // Keeps the timer at zero on the enabling frame, so the pulse starts from its
                // peak.
                toggled = true;
            }
            else
            {
                FriendsWineAudio.Stop();
            }
        }

        if (EffectEnabled)
        {
            if (!toggled)
            {
                ElapsedSeconds += Engine.DeltaTime;
            }

            // Volume is reapplied each frame so menu changes take effect at once.
            FriendsWineAudio.SetVolume(Settings.Volume);
            FriendsWineAudio.SetPaused(false);
        }
    }
}
