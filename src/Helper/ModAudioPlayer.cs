/*
 * Loads embedded ogg clips on demand and plays them through one shared, non-spatial AudioSource
 * that survives scene loads. Every base name maps to one of two resource names, compared
 * case-insensitively. Loaded clips are cached and failed resources are remembered, so each
 * resource is loaded at most once per process. Play chains GetOrLoad and PlayClip and turns any
 * failure into a false return instead of an exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bigpimpin.Helper;

internal static class ModAudioPlayer
{
    private static AudioSource? _source;

    private static readonly Dictionary<string, AudioClip?> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resources that failed to load; nothing here removes entries, so a failure is permanent for
    /// the process.
    /// </summary>
    private static readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);

    private const string DefaultResource = "bigpimpin.assets.playa.hustla.mackdaddy.hey_man.ogg";
    public const string MeetPimpBaseName = "meetpimp";
    private const string MeetPimpResource = "bigpimpin.assets.meet_the_big_pimp.ogg";
    /// <summary>
    /// Anything other than MeetPimpBaseName, including null, falls back to DefaultResource rather
    /// than failing.
    /// </summary>
    private static string ResolveResource(string baseName)
    {
        if (string.Equals(baseName, MeetPimpBaseName, StringComparison.OrdinalIgnoreCase)) return MeetPimpResource;
        return DefaultResource;
    }

    /// <summary>
    /// Reports availability without loading the clip. Cached means yes and a recorded failure means
    /// no. Otherwise it only checks that the resource exists, so true does not promise that the
    /// clip will decode.
    /// </summary>
    public static bool HasClip(string baseName)
    {
        var resource = ResolveResource(baseName);
        if (string.IsNullOrEmpty(resource)) return false;
        if (_cache.ContainsKey(resource)) return true;
        if (_failed.Contains(resource)) return false;
        return EmbeddedWav.ResourceExists(resource);
    }

    public static bool Play(string baseName, float volume = 1f)
    {
        try
        {
            var clip = GetOrLoad(baseName);
            if (clip == null) return false;
            return PlayClip(clip, volume);
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin][audio] Play('{baseName}') ex: {ex.Message}");
            return false;
        }
    }

    private static AudioClip? GetOrLoad(string baseName)
    {
        var resource = ResolveResource(baseName);
        if (string.IsNullOrEmpty(resource)) return null;
        // Only non-null clips are ever stored below, so a cache hit is a usable clip.
        if (_cache.TryGetValue(resource, out var hit) && hit != null) return hit;
        if (_failed.Contains(resource)) return null;

        AudioClip? loaded = null;
        try
        {
            // The clip is named after baseName, or "announcer" when that is null; the resource
            // itself was already resolved.
            loaded = EmbeddedWav.LoadEmbeddedClip(resource, baseName ?? "announcer");
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin][audio] load '{resource}' ex: {ex.Message}");
        }

        if (loaded == null)
        {
            // Recording the failure stops later calls from retrying the load and repeating the
            // warning.
            _failed.Add(resource);
            BPLog.DebugWarn($"[bigpimpin][audio] could not load embedded clip '{resource}'");
            return null;
        }

        _cache[resource] = loaded;
        BPLog.Debug($"[bigpimpin][audio] loaded embedded announcer clip '{resource}' ({loaded.length:0.0}s)");
        return loaded;
    }

    private static AudioSource? EnsureSource()
    {
        try
        {
            if (_source != null) return _source;
            // The source is created lazily on the first play. DontDestroyOnLoad keeps it alive
            // across scene changes. spatialBlend 0 makes playback 2D, so its level does not depend
            // on where the listener is.
            var go = new GameObject("BigPimpin_AnnouncerAudio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.spatialBlend = 0f;
            _source.playOnAwake = false;
            _source.loop = false;
            return _source;
        }
        catch { return null; }
    }

    private static bool PlayClip(AudioClip? clip, float volume)
    {
        try
        {
            var src = EnsureSource();
            if (src == null || clip == null) return false;
            // PlayOneShot lets overlapping calls mix on one source instead of cutting each other
            // off. Volume is clamped to 0..1, so 1.5 plays at 1 and -0.2 at 0.
            src.PlayOneShot(clip, Mathf.Clamp01(volume));
            return true;
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin][audio] PlayClip ex: {ex.Message}");
            return false;
        }
    }

}
