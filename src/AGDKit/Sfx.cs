/*
 * Plays 3D sounds from the mod's assets through FMOD's core system. Each file is loaded once and
 * kept until Kit shutdown, which releases every loaded sound. A file that is missing or not a sound
 * is warned about once and then plays nothing. Play fires and forgets; PlayLoop returns the channel
 * so the caller can move it, retune it and stop it.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace AGDKit
{
    /// <summary>3D sounds from assets/ through FMOD's core system.</summary>
    public static class Sfx
    {
        /// <summary>
        /// Keyed by the relative path. A file that failed to load is stored with an empty sound,
        /// so it is neither loaded nor warned about again.
        /// </summary>
        static readonly Dictionary<string, FMOD.Sound> _sounds = new Dictionary<string, FMOD.Sound>();

        static FMOD.Sound Load(string relative)
        {
            if (_sounds.TryGetValue(relative, out var s)) return s;
            var p = Kit.Asset(relative);
            // Sounds are created 3D and one-shot; PlayLoop turns looping on per channel.
            var r = RuntimeManager.CoreSystem.createSound(p, FMOD.MODE._3D | FMOD.MODE.LOOP_OFF, out s);
            // A failed sound is cached too, empty, so a sound played often warns once and is not retried.
            if (r != FMOD.RESULT.OK) Kit.Warn("sound " + p + ": " + r);
            // The release hook is registered while the cache is still empty, once per session.
            if (_sounds.Count == 0) Kit.OnShutdown(() => { foreach (var x in _sounds.Values) if (x.hasHandle()) x.release(); _sounds.Clear(); });
            _sounds[relative] = s;
            return s;
        }

        static FMOD.Channel Start(string relative, Vector3 at, float volume, float pitch, bool loop, float minDistance, float maxDistance)
        {
            var s = Load(relative);
            // An empty sound, or a play FMOD refuses, gives an empty channel; FMOD calls on it only return an error.
            if (!s.hasHandle() || RuntimeManager.CoreSystem.playSound(s, default(FMOD.ChannelGroup), true, out var ch) != FMOD.RESULT.OK)
                return default(FMOD.Channel);
            // The channel starts paused so that it is placed and tuned before it is heard.
            // Looping is set on the channel only, so the cached sound stays one-shot for Play.
            if (loop) ch.setMode(FMOD.MODE._3D | FMOD.MODE.LOOP_NORMAL);
            ch.set3DMinMaxDistance(minDistance, maxDistance);
            SetPosition(ch, at);
            ch.setVolume(volume);
            ch.setPitch(pitch);
            ch.setPaused(false);
            return ch;
        }

        /// <summary>A one-shot sound at a world position.</summary>
        public static void Play(string relative, Vector3 at, float volume = 1f, float pitch = 1f)
        {
            // 1 and 10000 are FMOD's default 3D min and max distances.
            Start(relative, at, volume, pitch, false, 1f, 10000f);
        }

        /// <summary>A looping sound that plays until its channel is stopped; an empty channel when the file did not load.</summary>
        public static FMOD.Channel PlayLoop(string relative, Vector3 at, float volume, float minDistance, float maxDistance)
        {
            return Start(relative, at, volume, 1f, true, minDistance, maxDistance);
        }

        /// <summary>False for an empty channel and for one that has stopped.</summary>
        public static bool IsPlaying(FMOD.Channel ch)
        {
            return ch.hasHandle() && ch.isPlaying(out bool playing) == FMOD.RESULT.OK && playing;
        }

        /// <summary>Moves a channel to a world position; an empty or stopped channel is left alone.</summary>
        public static void SetPosition(FMOD.Channel ch, Vector3 at)
        {
            var pos = new FMOD.VECTOR { x = at.x, y = at.y, z = at.z };
            // Velocity stays zero, so FMOD adds no Doppler shift.
            var vel = default(FMOD.VECTOR);
            ch.set3DAttributes(ref pos, ref vel);
        }
    }
}
