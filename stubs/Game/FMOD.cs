// Stand-in for the FMOD core API (FMOD, FMOD.Studio) and FMODUnity's RuntimeManager. Nothing is heard:
// a sound is a RIFF/WAVE file whose length comes from its header, and a channel keeps its settings and
// plays through that length on Time.unscaledTime (scaled by its pitch), looping or stopping at the end.
// Handles wrap plain objects; a default handle, a released sound or a stopped channel answers
// ERR_INVALID_HANDLE, as FMOD does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT, ERR_INVALID_HANDLE, ERR_NEEDS3D }

    [Flags]
    public enum MODE : uint { DEFAULT = 0, LOOP_OFF = 1, LOOP_NORMAL = 2, _2D = 8, _3D = 0x10, CREATESAMPLE = 0x100 }

    public struct VECTOR { public float x, y, z; }

    sealed class SoundData
    {
        public string name;
        public MODE mode;
        public double lengthMs;
        public bool released;
        public readonly List<ChannelData> channels = new List<ChannelData>();
    }

    sealed class ChannelData
    {
        public SoundData sound;
        public MODE mode;
        public float volume = 1f, pitch = 1f, minDistance = 1f, maxDistance = 10000f, mark;
        public bool paused, stopped;
        public double positionMs;
        public VECTOR position, velocity;

        // Moves the play position up to now; false once the channel has stopped.
        public bool Live()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (!stopped && !paused) positionMs += Math.Max(0f, now - mark) * 1000.0 * pitch;
            mark = now;
            bool loop = (mode & MODE.LOOP_NORMAL) != 0;
            if (loop && sound.lengthMs > 0) positionMs %= sound.lengthMs;
            else if (positionMs >= sound.lengthMs) stopped = true;
            return !stopped;
        }
    }

    public struct Sound
    {
        internal SoundData d;
        SoundData Live => d != null && !d.released ? d : null;
        public bool hasHandle() => d != null;

        public RESULT release()
        {
            var s = Live;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.released = true;
            foreach (var c in s.channels) c.stopped = true;
            s.channels.Clear();
            return RESULT.OK;
        }
    }

    // The master group only: the stand-in mixes nothing.
    public struct ChannelGroup { }

    public struct Channel
    {
        internal ChannelData d;
        ChannelData Live => d != null && d.Live() ? d : null;
        internal static RESULT R(object live) => live != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        static RESULT R3D(ChannelData c) => c == null ? RESULT.ERR_INVALID_HANDLE : (c.mode & MODE._3D) == 0 ? RESULT.ERR_NEEDS3D : RESULT.OK;

        public bool hasHandle() => d != null;
        public RESULT isPlaying(out bool playing) { var c = Live; playing = c != null; return R(c); }
        public RESULT stop() { var c = Live; if (c != null) c.stopped = true; return R(c); }
        public RESULT setVolume(float volume) { var c = Live; if (c != null) c.volume = volume; return R(c); }
        public RESULT getVolume(out float volume) { var c = Live; volume = c?.volume ?? 0f; return R(c); }
        public RESULT setPitch(float pitch) { var c = Live; if (c != null) c.pitch = pitch; return R(c); }
        public RESULT setPaused(bool paused) { var c = Live; if (c != null) c.paused = paused; return R(c); }
        public RESULT setMode(MODE mode) { var c = Live; if (c != null) c.mode = mode; return R(c); }

        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            var c = Live; var r = R3D(c);
            if (r == RESULT.OK) { c.position = pos; c.velocity = vel; }
            return r;
        }

        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance)
        {
            var c = Live; var r = R3D(c);
            if (r == RESULT.OK) { c.minDistance = mindistance; c.maxDistance = maxdistance; }
            return r;
        }

    }

    public struct System
    {
        internal object handle;

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (handle == null) return RESULT.ERR_INVALID_HANDLE;
            if (!File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            double length = WaveLengthMs(File.ReadAllBytes(name));
            if (length < 0) return RESULT.ERR_FORMAT;
            sound.d = new SoundData { name = name, mode = mode, lengthMs = length };
            return RESULT.OK;
        }

        // The data chunk's size over the fmt chunk's byte rate; -1 when it is not a RIFF/WAVE file.
        static double WaveLengthMs(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return -1;
            uint byteRate = 0;
            for (int at = 12; at + 8 <= b.Length; )
            {
                string id = Encoding.ASCII.GetString(b, at, 4);
                uint size = BitConverter.ToUInt32(b, at + 4);
                if (id == "fmt " && size >= 12 && at + 20 <= b.Length) byteRate = BitConverter.ToUInt32(b, at + 16);
                if (id == "data") return byteRate > 0 ? size * 1000.0 / byteRate : -1;
                at += 8 + (int)size + (int)(size & 1);
            }
            return -1;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            var s = sound.d;
            if (handle == null || s == null || s.released) return RESULT.ERR_INVALID_HANDLE;
            s.channels.RemoveAll(c => !c.Live());
            var d = new ChannelData { sound = s, mode = s.mode, paused = paused, mark = UnityEngine.Time.unscaledTime };
            s.channels.Add(d);
            StandInFmod.Played.Add(s.name);
            channel.d = d;
            return RESULT.OK;
        }
    }
}

// The stand-in's own record (FMOD keeps none): the file of every sound played, in order.
public static class StandInFmod
{
    public static readonly List<string> Played = new List<string>();
}

namespace FMOD.Studio
{
    // The studio-system handle; the mod imports this namespace but plays only core sounds.
    public struct System { }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        public static FMOD.System CoreSystem { get; } = new FMOD.System { handle = new object() };
    }
}
