// Plain stand-in for FMOD, the game's sound device: the low-level system takes a RIFF/WAVE
// sound from memory and plays it on a channel, which keeps what it is told. Nothing is heard.
using System.Runtime.InteropServices;
using System.Text;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_FORMAT = 19 }

    [Flags]
    public enum MODE : uint { LOOP_NORMAL = 0x2, OPENMEMORY = 0x800 }

    [StructLayout(LayoutKind.Sequential)]
    public struct CREATESOUNDEXINFO
    {
        public int cbsize;
        public uint length;
    }

    public class ChannelGroup;

    public class System
    {
        public readonly List<Channel> Channels = [];

        /// <summary>
        /// Only the RIFF and WAVE tags are checked and exinfo is ignored, whereas FMOD decodes the
        /// data and, with OPENMEMORY, reads exinfo.length bytes.
        /// </summary>
        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            var wave = data.Length >= 12 &&
                       Encoding.ASCII.GetString(data, 0, 4) == "RIFF" &&
                       Encoding.ASCII.GetString(data, 8, 4) == "WAVE";
            sound = wave ? new Sound { Mode = mode } : null;
            return wave ? RESULT.OK : RESULT.ERR_FORMAT;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = new Channel { Sound = sound, Paused = paused };
            Channels.Add(channel);
            return RESULT.OK;
        }
    }

    public class Sound
    {
        public MODE Mode;
        public int LoopCount;

        public RESULT setLoopCount(int loopcount)
        {
            LoopCount = loopcount;
            return RESULT.OK;
        }

        public RESULT release() => RESULT.OK;
    }

    public class Channel
    {
        public Sound Sound;
        public float Volume = 1f;
        public bool Paused;
        public bool Stopped;

        public RESULT setVolume(float volume)
        {
            Volume = volume;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            Paused = paused;
            return RESULT.OK;
        }

        public RESULT stop()
        {
            Stopped = true;
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio
{
    public class System
    {
        public readonly FMOD.System LowLevel = new();

        public RESULT getLowLevelSystem(out FMOD.System system)
        {
            system = LowLevel;
            return RESULT.OK;
        }
    }
}

namespace Celeste
{
    public static class Audio
    {
        public static FMOD.Studio.System System; // null when there is no FMOD
    }
}
