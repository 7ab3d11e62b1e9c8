/*
 * Plays one looping music track through FMOD's low-level system while the effect is on.
 * EnsureLoaded reads the WAV asset from Everest content once and builds a looping in-memory sound.
 * A failed load sets loadAttempted, so it is not retried until Unload resets it. Start always
 * stops the current channel first, so it never stacks a second copy. The module calls SetVolume
 * and SetPaused every frame, and all three calls do nothing while no channel exists.
 */
using FMOD.Studio;
using System.Runtime.InteropServices;

namespace Celeste.Mod.FriendsWine;

internal static class FriendsWineAudio
{
    private const string AssetPath = "Audio/FriendsWine.wav";

    private static FMOD.Sound? sound;
    private static FMOD.Channel? channel;
    private static byte[]? waveData;
    private static bool loadAttempted;

    internal static void Start(int volume)
    {
        Stop();
        if (!EnsureLoaded())
        {
            return;
        }

        var result = Audio.System.getLowLevelSystem(out var lowLevelSystem);
        if (result != FMOD.RESULT.OK)
        {
            LogFailure("getLowLevelSystem", result);
            return;
        }

        // The sound starts paused so the volume is applied before any sample is heard.
        result = lowLevelSystem.playSound(sound!, null, true, out channel);
        if (result != FMOD.RESULT.OK)
        {
            LogFailure("playSound", result);
            channel = null;
            return;
        }

        SetVolume(volume);
        channel!.setPaused(false);
    }

    internal static void SetVolume(int volume)
    {
        // Maps the 0–10 setting to FMOD's 0–1 range; for example, 5 becomes 0.5, and out-of-range
        // values are clamped first.
        channel?.setVolume(Math.Clamp(volume, 0, 10) / 10f);
    }

    internal static void SetPaused(bool paused)
    {
        channel?.setPaused(paused);
    }

    internal static void Stop()
    {
        channel?.stop();
        channel = null;
    }

    /// <summary>
    /// Clears loadAttempted so the next Start tries the load again.
    /// </summary>
    internal static void Unload()
    {
        Stop();
        sound?.release();
        sound = null;
        waveData = null;
        loadAttempted = false;
    }

    private static bool EnsureLoaded()
    {
        if (sound is not null)
        {
            return true;
        }

        if (loadAttempted)
        {
            return false;
        }

        loadAttempted = true;
        if (Audio.System == null)
        {
            Logger.Log(LogLevel.Error, nameof(FriendsWineModule), "FMOD is unavailable; the visual effect will continue without music.");
            return false;
        }

        if (!Everest.Content.TryGet(AssetPath, out var asset, false))
        {
            Logger.Log(LogLevel.Error, nameof(FriendsWineModule), $"Missing audio asset: {AssetPath}");
            return false;
        }

        // The bytes stay in a field for as long as the sound built from them exists.
        waveData = asset.Data;
        if (waveData is null || waveData.Length == 0)
        {
            Logger.Log(LogLevel.Error, nameof(FriendsWineModule), $"Empty audio asset: {AssetPath}");
            return false;
        }

        var result = Audio.System.getLowLevelSystem(out var lowLevelSystem);
        if (result != FMOD.RESULT.OK)
        {
            LogFailure("getLowLevelSystem", result);
            return false;
        }

        // cbsize must hold the struct size, and length tells FMOD how many bytes to read from
        // memory with OPENMEMORY.
        var info = new FMOD.CREATESOUNDEXINFO
        {
            cbsize = Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(),
            length = (uint)waveData.Length
        };
        result = lowLevelSystem.createSound(waveData, FMOD.MODE.OPENMEMORY | FMOD.MODE.LOOP_NORMAL, ref info, out sound);
        if (result != FMOD.RESULT.OK)
        {
            LogFailure("createSound", result);
            sound = null;
            waveData = null;
            return false;
        }

        // −1 loops forever. A failure here is only logged, and the sound is still used.
        result = sound.setLoopCount(-1);
        if (result != FMOD.RESULT.OK)
        {
            LogFailure("setLoopCount", result);
        }

        return true;
    }

    private static void LogFailure(string operation, FMOD.RESULT result)
    {
        Logger.Log(LogLevel.Error, nameof(FriendsWineModule), $"FMOD {operation} failed: {result}");
    }
}
