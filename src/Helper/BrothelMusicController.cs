using System;
using System.Threading;
using MelonLoader;
using UnityEngine;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Brothel ambient funk, positioned midway between the Big Pimp and the Brothel door.
    /// Embedded OGG decoded off-thread. Plays only while the player is within range, and
    /// optionally keeps the tattoo shop's own music muted.
    /// </summary>
    internal static class BrothelMusicController
    {
        /// <summary>
        /// A manifest resource name; it has to match the embedded file's namespace path exactly.
        /// </summary>
        private const string AmbientResource = "bigpimpin.assets.brothel.ambient.Funk.ogg";

        /// <summary>
        /// With linear rolloff the track is at full volume within 4 m and falls to silence at 22 m.
        /// </summary>
        private const float MinDistance = 4f;
        /// <summary>Outer falloff radius.</summary>
        private const float MaxDistance = 22f;
        private const float Volume = 0.65f;

        /// <summary>
        /// Range and source are both measured from the same center. Play therefore starts exactly
        /// where linear rolloff reaches silence, and Pause happens only once the track is already
        /// inaudible.
        /// </summary>
        private const float PlayRange = MaxDistance;
        /// <summary>Suppress playback for the first N seconds after a scene (re)load.</summary>
        private const float PlaySettleSeconds = 3f;

        /// <summary>
        /// Resolve scans run every 2 s for 60 s after a load, about 30 full AudioSource scans at
        /// most. The mute is re-asserted once per second.
        /// </summary>
        private const float TattooResolveInterval = 2f;
        private const float TattooResolveGiveUpSeconds = 60f;
        private const float TattooAssertInterval = 1f;

        /// <summary>
        /// _clip survives scene reloads. The decode flags are volatile because the pool thread
        /// writes them and the main thread reads them. The pending buffer is guarded by
        /// _decodeLock.
        /// </summary>
        private static AudioClip _clip;
        private static volatile bool _decoding;
        private static volatile bool _decodeReady;
        private static volatile bool _decodeFailed;
        private static float[] _pendingSamples;
        private static int _pendingRate;
        private static int _pendingChannels;

        private static GameObject _audioObject;
        private static AudioSource _source;
        private static bool _sourceReady;
        private static bool _loggedCenter;
        /// <summary>Scene-reload settle window end; 0 when unset.</summary>
        private static float _playGateAt;

        // --- Tattoo-shop mute ----------------------------------------------------------
        private static AudioSource _tattooSource;
        private static bool _tattooMuted;
        private static float _resolveTimer;
        private static float _assertTimer;
        private static float _resolveGiveUpAt;
        private static bool _resolveDone;

        /// <summary>Call on scene load / session start to rebuild the run-scoped audio source.</summary>
        public static void OnSceneLoaded()
        {
            // Only references are dropped here. Stopping and destroying the object happens in
            // Cleanup.
            _audioObject = null;
            _source = null;
            _sourceReady = false;
            _loggedCenter = false;

            // Restoring first unmutes and forgets any source muted in the previous scene before
            // the resolver restarts.
            RestoreTattooMute();
            _resolveTimer = 0f;
            _assertTimer = 0f;
            _resolveDone = false;
            try
            {
                // If the time cannot be read, the deadline is 0 and the first failed scan gives
                // up.
                _resolveGiveUpAt = UnityEngine.Time.realtimeSinceStartup + TattooResolveGiveUpSeconds;
            }
            catch
            {
                _resolveGiveUpAt = 0f;
            }

            try
            {
                // A gate of 0 counts as already passed, so playback is not delayed.
                _playGateAt = UnityEngine.Time.realtimeSinceStartup + PlaySettleSeconds;
            }
            catch
            {
                _playGateAt = 0f;
            }

            // clip is the only per-process asset and the lazy decode is idempotent; a reload leaves
            // it alone so the second Continue is instant rather than re-decoding the OGG.
            if (_clip == null && !_decoding && !_decodeReady && !_decodeFailed) BeginLazyLoad();
        }

        /// <summary>Per-frame entry: polls a finished decode, runs source management and the tattoo mute.</summary>
        public static void Update(float deltaTime)
        {
            // Clip, source and playback are handled in that order, so one frame can go from
            // finished decode straight to playing.
            if (_decodeReady && _clip == null)
            {
                CreateClipFromPending();
            }

            if (_clip != null && !_sourceReady)
            {
                EnsureSourceCreated();
            }

            if (_sourceReady)
            {
                ApplyPlaybackState();
            }

            TickTattooMute(deltaTime);
        }

        /// <summary>
        /// Per-tick: while the config option is on, find the tattoo-shop source (retrying on a slow
        /// timer until the give-up time) and keep it muted. When the option is off, any mute we
        /// applied is restored.
        /// </summary>
        private static void TickTattooMute(float deltaTime)
        {
            try
            {
                // The _tattooMuted check makes the unmute run once rather than every frame while
                // the option is off.
                if (!ModConfig.MuteTattooShopMusic)
                {
                    if (_tattooMuted) RestoreTattooMute();
                    return;
                }

                if (_tattooSource == null)
                {
                    _tattooMuted = false;
                    if (_resolveDone) return; // stopped once the resolver gives up
                    _resolveTimer += deltaTime;
                    if (_resolveTimer < TattooResolveInterval) return;
                    _resolveTimer = 0f;
                    // True once past the give-up time. If the time read throws it stays false, and
                    // scanning continues.
                    bool pastGiveUp = false;
                    try
                    {
                        pastGiveUp = UnityEngine.Time.realtimeSinceStartup > _resolveGiveUpAt;
                    }
                    catch
                    {
                    }
                    // The deadline is checked only after a failed scan, so one last scan always
                    // runs past it.
                    if (!TryResolveTattooSource() && pastGiveUp)
                    {
                        _resolveDone = true;
                        BPLog.DebugWarn("[bigpimpin][music] tattoo shop audio source not found - giving up (nothing muted)");
                    }
                    return;
                }

                // Re-muting every second means a source unmuted by other code goes quiet again
                // within about a second.
                _assertTimer += deltaTime;
                if (_assertTimer < TattooAssertInterval) return;
                _assertTimer = 0f;

                // A dead source is dropped so the resolver can re-find it next interval.
                try
                {
                    if (!_tattooSource.mute) _tattooSource.mute = true;
                    _tattooMuted = true;
                }
                catch
                {
                    // Any exception is treated as a dead source; clearing it sends the next tick
                    // back to resolving.
                    _tattooSource = null;
                    _tattooMuted = false;
                }
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin][music] tattoo mute tick ex: " + e.Message);
            }
        }

        /// <summary>
        /// Find the tattoo-shop AudioSource, mute it and cache it. Matches on the AudioSource's own
        /// name or its parent's name.
        /// </summary>
        private static bool TryResolveTattooSource()
        {
            try
            {
                // FindObjectsOfType returns only active objects, so a source on an inactive object
                // is found only once it activates.
                AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
                if (sources == null) return false;
                for (int i = 0; i < sources.Length; i++)
                {
                    AudioSource s = sources[i];
                    // Our own ambient source is never a candidate.
                    if (s == null || s == _source) continue;

                    string gameObjectName = null;
                    string parentName = null;
                    try
                    {
                        gameObjectName = s.gameObject != null
                            ? s.gameObject.name
                            : null;
                    }
                    catch
                    {
                    }
                    try
                    {
                        Transform t = s.transform;
                        if (t != null && t.parent != null)
                            parentName = t.parent.name;
                    }
                    catch
                    {
                    }

                    // The first match wins; FindObjectsOfType makes no promise about order.
                    if (!MatchesAny(gameObjectName, TattooSourceNameHints) && !MatchesAny(parentName, TattooParentNameHints))
                        continue;

                    _tattooSource = s;
                    try
                    {
                        s.mute = true;
                    }
                    catch
                    {
                    }
                    _tattooMuted = true;
                    MelonLogger.Msg($"[bigpimpin] Tattoo shop music muted: '{gameObjectName}' (parent '{parentName}', clip '{SafeClip(s)}')");
                    return true;
                }
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin][music] resolve tattoo source failed: " + e.Message);
            }
            return false;
        }

        /// <summary>Case-insensitive substring match across a fixed hint array.</summary>
        private static bool MatchesAny(string value, string[] hints)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // Only the value is lowered, so every hint must be written in lowercase. For example,
            // "Take The Lead" becomes "take the lead" and matches.
            string lower = value.ToLowerInvariant();
            for (int i = 0; i < hints.Length; i++) if (lower.Contains(hints[i])) return true;
            return false;
        }

        /// <summary>Best-effort unmute for the tattoo source; forgets the cached source.</summary>
        private static void RestoreTattooMute()
        {
            try
            {
                if (_tattooSource != null) _tattooSource.mute = false;
            }
            catch
            {
            }
            // The source is forgotten even if unmuting threw.
            _tattooSource = null;
            _tattooMuted = false;
        }

        /// <summary>Full cleanup on session end. Unmutes the tattoo source (if ever muted) before
        /// releasing our own source refs.</summary>
        public static void Cleanup()
        {
            // Unmuting comes first. The clip, _resolveGiveUpAt and _playGateAt are left for
            // OnSceneLoaded to handle.
            RestoreTattooMute();

            if (_source != null)
            {
                try { _source.Stop(); } catch { }
            }
            if (_audioObject != null)
            {
                try { UnityEngine.Object.Destroy(_audioObject); } catch { }
            }

            _audioObject = null;
            _source = null;
            _sourceReady = false;
            _resolveDone = false;
            _resolveTimer = 0f;
            _assertTimer = 0f;
        }

        /// <summary>Background-thread decode of the embedded ambient track.</summary>
        private static void BeginLazyLoad()
        {
            byte[] bytes;
            try
            {
                bytes = EmbeddedWav.ReadEmbeddedBytes(AmbientResource);
            }
            catch (Exception e)
            {
                _decodeFailed = true;
                BPLog.DebugWarn("[bigpimpin][music] ambient resource read failed: " + e.Message);
                return;
            }

            // Anything under 44 bytes is rejected before a thread is queued.
            if (bytes == null || bytes.Length < 44)
            {
                _decodeFailed = true;
                BPLog.DebugWarn($"[bigpimpin][music] ambient resource '{AmbientResource}' missing or too small");
                return;
            }

            // Set before queueing, so OnSceneLoaded cannot start a second decode while this one
            // runs.
            _decoding = true;
            BPLog.Debug($"[bigpimpin][music] lazy-decoding ambient ({bytes.Length} bytes) in background...");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    EmbeddedWav.DecodeAudio(bytes, out float[] samples, out int sampleRate, out int channels);
                    if (samples == null || samples.Length == 0 || sampleRate <= 0 || channels <= 0)
                    {
                        _decodeFailed = true;
                        BPLog.DebugWarn("[bigpimpin][music] ambient decode produced no samples");
                        return;
                    }
                    // Samples are published under the lock before _decodeReady is raised, so the
                    // main thread never sees ready without data.
                    lock (_decodeLock)
                    {
                        _pendingSamples = samples;
                        _pendingRate = sampleRate;
                        _pendingChannels = channels;
                    }
                    _decodeReady = true;
                }
                catch (Exception e)
                {
                    _decodeFailed = true;
                    BPLog.DebugWarn("[bigpimpin][music] ambient background decode error: " + e.Message);
                }
                finally
                {
                    // Cleared on every path, including failure.
                    _decoding = false;
                }
            });
        }

        /// <summary>Main-thread only: AudioClip.Create / samples.SetData must not run on the decode thread.</summary>
        private static void CreateClipFromPending()
        {
            float[] samples;
            int sampleRate, channels;
            lock (_decodeLock)
            {
                samples = _pendingSamples;
                sampleRate = _pendingRate;
                channels = _pendingChannels;
                // Cleared so the same buffer can never be turned into a clip twice.
                _pendingSamples = null;
            }
            _decodeReady = false;

            if (samples == null || samples.Length == 0 || sampleRate <= 0 || channels <= 0) return;

            try
            {
                AudioClip clip = EmbeddedWav.CreateClip("BrothelAmbient", samples, sampleRate, channels);
                if (clip == null)
                {
                    // Marking failure stops OnSceneLoaded from starting another decode.
                    _decodeFailed = true;
                    BPLog.DebugWarn("[bigpimpin][music] AudioClip.Create returned null");
                    return;
                }
                // HideAndDontSave keeps the clip across scene loads and out of unused-asset
                // unloading, matching _clip's process-long lifetime.
                try { clip.hideFlags = HideFlags.HideAndDontSave; } catch { }
                _clip = clip;
                BPLog.Debug($"[bigpimpin][music] ambient clip ready: {clip.samples} frames, {channels}ch, {sampleRate}Hz, {clip.length:0.0}s");
            }
            catch (Exception e)
            {
                _decodeFailed = true;
                BPLog.DebugWarn("[bigpimpin][music] AudioClip.Create failed: " + e.Message);
            }
        }

        /// <summary>
        /// Create exactly one spatial AudioSource, parented to nothing, positioned at the encounter
        /// midpoint. Called once from Update() after the clip exists; stays parked until the player
        /// enters <see cref="PlayRange"/>.
        /// </summary>
        private static void EnsureSourceCreated()
        {
            if (_sourceReady) return;
            // If the center cannot be resolved, nothing is created and the next frame tries again.
            if (!TryResolveCenter(out Vector3 center)) return;

            try
            {
                _audioObject = new GameObject("BigPimpin_BrothelAmbient");
                _audioObject.transform.position = center;

                _source = _audioObject.AddComponent<AudioSource>();
                _source.clip = _clip;
                _source.loop = true;
                // Fully 3D, so distance alone drives volume. Doppler is off so player movement
                // does not bend the pitch.
                _source.spatialBlend = 1f;
                _source.dopplerLevel = 0f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.minDistance = MinDistance;
                _source.maxDistance = MaxDistance;
                _source.volume = Volume;
                // Playback is started only by ApplyPlaybackState.
                _source.playOnAwake = false;

                _sourceReady = true;
                BPLog.Debug($"[bigpimpin][music] brothel ambient source ready at {center} (idle bis Spieler am Brothel)");
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin][music] create source failed: " + e.Message);
            }
        }

        /// <summary>
        /// Play (or resume) when the player stands within <see cref="PlayRange"/>, Pause when not.
        /// Playback is also held paused during the first <see cref="PlaySettleSeconds"/> after a scene
        /// (re)load and while <see cref="Time.timeScale"/> is 0 or below (game paused).
        /// </summary>
        private static void ApplyPlaybackState()
        {
            try
            {
                if (_source == null) return;

                bool settled;
                // If the time cannot be read, the gate counts as passed.
                try { settled = UnityEngine.Time.realtimeSinceStartup >= _playGateAt; }
                catch { settled = true; }

                bool running = true;
                try { running = UnityEngine.Time.timeScale > 0f; }
                catch { }

                bool wantPlay = settled && running && IsPlayerInRange();

                if (wantPlay)
                {
                    if (!_source.isPlaying)
                    {
                        // UnPause resumes from the paused position. Play runs only if the source
                        // was not paused, and then starts from the beginning.
                        try { _source.UnPause(); } catch { }
                        if (!_source.isPlaying)
                        {
                            try { _source.Play(); } catch { }
                        }
                    }
                }
                else if (_source.isPlaying)
                {
                    // Pause rather than Stop, so coming back resumes the loop where it left off.
                    try { _source.Pause(); } catch { }
                }
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin][music] playback state ex: " + e.Message);
            }
        }

        /// <summary>Does the player currently stand within <see cref="PlayRange"/> of the center?</summary>
        private static bool IsPlayerInRange()
        {
            try
            {
                if (!TryResolveCenter(out Vector3 center)) return false;
                ScheduleOne.PlayerScripts.Player local = ScheduleOne.PlayerScripts.Player.Local;
                if (local == null || local.transform == null) return false;
                // Pimp at (0,0,0) and door at (10,0,0) put the center at (5,0,0). A player at
                // (25,0,0) is 20 m away and in range; at (28,0,0) they are 23 m away and out.
                return (local.transform.position - center).sqrMagnitude <= PlayRange * PlayRange;
            }
            catch { return false; }
        }

        /// <summary>Center for IsPlayerInRange/EnsureSourceCreated: the midpoint between the
        /// Big Pimp spawn and the Brothel door.</summary>
        private static bool TryResolveCenter(out Vector3 center)
        {
            center = Vector3.zero;
            try
            {
                Vector3 pimp = World.WorldPositions.GetBigPimpSpawnPosition();
                Vector3 door = World.WorldPositions.GetBrothelDoorPosition();
                // Recomputed on every call. The source's position, however, is set only once, when
                // the source is created.
                center = (pimp + door) * 0.5f;
                if (!_loggedCenter)
                {
                    _loggedCenter = true;
                    BPLog.Debug($"[bigpimpin][music] center = midpoint(pimp {pimp}, door {door}) = {center}");
                }
                return true;
            }
            catch { return false; }
        }

        private static string SafeName(AudioSource s)
        {
            try { return s.gameObject != null ? s.gameObject.name : "?"; }
            catch { return "?"; }
        }

        private static string SafeClip(AudioSource s)
        {
            try { return (s.clip != null ? s.clip.name : "(none)"); }
            catch { return "?"; }
        }

        // A source matches when its own name looks like the tattoo track OR its parent looks like
        // a tattoo parlour.
        private static readonly string[] TattooSourceNameHints = new string[] { "take the lead" };
        private static readonly string[] TattooParentNameHints = new string[] { "tattoo parlour", "tattoo shop" };

        private static readonly object _decodeLock = new object();
    }
}
