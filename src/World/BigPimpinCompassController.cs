/*
 * Keeps one persistent compass marker that follows the Big Pimp NPC. Awake keeps a single
 * surviving instance, Start creates an anchor transform, and each Update moves that anchor to the
 * NPC, lazily builds a UI icon (embedded PNG or a generated dot), registers it with CompassManager
 * and sets its visibility from ShouldShowBigPimpMarker. Update also ticks the intro quest's marker
 * suppression. Nested Harmony patches hook CompassManager: a LateUpdate postfix places, fades and
 * labels this element, an AddElement prefix rejects null targets, and an UpdateElements prefix
 * prunes entries whose target or rect is gone. The static _instance is how the postfix reaches
 * this controller's element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using bigpimpin.NPC;
using HarmonyLib;
using MelonLoader;
using S1API.Quests;
using ScheduleOne.DevUtilities;
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using ScheduleOne.UI.Compass;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace bigpimpin.World
{
    public class BigPimpinCompassController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this controller; the
        /// LateUpdate postfix reads it to find the element.
        /// </summary>
        private static BigPimpinCompassController _instance;
        private Transform _bigPimpMarker;
        private GameObject _bigPimpCompassContentObject;
        private CompassManager.Element _bigPimpCompassElement;
        private bool _initialized;

        private static Sprite _iconSprite;
        private static Sprite _dotSprite;
        private const string IconResource = "bigpimpin.assets.icon.png";
        private static int _pimpNullFrames;

        /// <summary>
        /// Decodes the embedded PNG once and caches it as a sprite. Returns false when the resource
        /// is missing, decoding fails or anything throws, which leaves _iconSprite null so a later
        /// call tries again.
        /// </summary>
        private static bool EnsureIconLoaded()
        {
            if (_iconSprite != null) return true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
                {
                    if (s == null) return false;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    // LoadImage replaces the 2x2 size with the decoded image's dimensions.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    if (!ImageConversion.LoadImage(tex, data)) return false;
                    tex.filterMode = FilterMode.Bilinear;
                    // Pivot at the center, 100 pixels per unit, covering the whole texture.
                    _iconSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    _iconSprite.hideFlags = HideFlags.HideAndDontSave;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Builds and caches a 32x32 white disc used when the icon cannot load; its color comes
        /// from the Image tint.
        /// </summary>
        private static Sprite GetDotSprite()
        {
            if (_dotSprite != null) return _dotSprite;
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            Vector2 center = new Vector2(15.5f, 15.5f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    // Alpha is 1 up to 13 pixels from the center and falls linearly to 0 at 14, a
                    // one-pixel soft edge: a pixel 13.5 away gets 0.5, and a corner about 21.9
                    // away gets 0.
                    float a = Mathf.Clamp01(14f - dist);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // The second argument makes the texture non-readable after upload, dropping its
            // CPU-side copy.
            tex.Apply(false, true);
            _dotSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            _dotSprite.hideFlags = HideFlags.HideAndDontSave;
            return _dotSprite;
        }

        private void Awake()
        {
            try
            {
                // A second controller destroys only this component, not its GameObject, and the
                // first one stays registered.
                if (_instance != null) { Destroy(this); return; }
                _instance = this;
                DontDestroyOnLoad(gameObject);
            }
            catch (Exception e) { Debug.LogError($"[bigpimpin] Compass Awake failed: {e}"); }
        }

        private void Start()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Update returns early until this flag is set, and it is set only after
            // EnsureCompassTargets completes without throwing.
            if (_initialized) return;
            try
            {
                EnsureCompassTargets();
                _initialized = true;
            }
            catch (Exception e) { Debug.LogError($"[bigpimpin] Compass init failed: {e}"); }
        }

        /// <summary>
        /// Creates the anchor transform the compass element tracks. Unity's overloaded null check
        /// makes a destroyed marker compare as null, so it is rebuilt here; Update calls this every
        /// frame as well.
        /// </summary>
        private void EnsureCompassTargets()
        {
            if (_bigPimpMarker == null)
            {
                GameObject go = new GameObject("BigPimpCompassMarker");
                DontDestroyOnLoad(go);
                _bigPimpMarker = go.transform;
            }

            if (_bigPimpMarker != null && _bigPimpMarker.gameObject != null)
                _bigPimpMarker.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (!_initialized) return;
            try
            {
                EnsureCompassTargets();
                UpdateBigPimpTarget();
                // UpdateBigPimpTarget swallows its own exceptions, so this still runs on every
                // initialized frame.
                TickQuestMarkerSuppression();
            }
            catch { }
        }

        /// <summary>
        /// Looks the intro quest up by GUID each call; if it is absent or of another type the cast
        /// yields null and nothing happens.
        /// </summary>
        private static void TickQuestMarkerSuppression()
        {
            try
            {
                var intro = QuestManager.GetQuestByGuid("bigpimpin.intro") as bigpimpin.Quests.BigPimpIntroQuest;
                intro?.TickMarkerSuppression();
            }
            catch { }
        }

        private void UpdateBigPimpTarget()
        {
            try
            {
                if (_bigPimpMarker == null) return;

                // When the marker should not show, an existing element is hidden and no NPC lookup
                // or element creation happens.
                if (!ShouldShowBigPimpMarker())
                {
                    SetElementVisible(_bigPimpCompassElement, false);
                    return;
                }

                var pimp = BigPimpNPC.ResolveGameNpc();

                // The element is hidden but stays registered, so it shows again once the NPC
                // resolves.
                if (pimp == null || pimp.gameObject == null)
                {
                    _pimpNullFrames++;
                    SetElementVisible(_bigPimpCompassElement, false);
                    return;
                }

                // The anchor moves before any element is created, so a new element starts out
                // pointing at the NPC's position.
                _bigPimpMarker.position = pimp.transform.position;

                var compass = Singleton<CompassManager>.Instance;
                if (compass == null) return;

                // Creates the element on first use, or again when its rect has been destroyed.
                if (_bigPimpCompassElement == null || _bigPimpCompassElement.Rect == null)
                {
                    // This pink tint only shows when the dot fallback is used; the embedded icon
                    // is drawn in white.
                    RectTransform content = CreateCompassContent(new Color(0.95f, 0.20f, 0.70f, 1f));
                    if (content == null) return;
                    _bigPimpCompassContentObject = content.gameObject;
                    DontDestroyOnLoad(_bigPimpCompassContentObject);

                    // This call passes through the AddElement guard below, which returns null
                    // without running the original when the marker is null.
                    CompassManager.Element element = compass.AddElement(_bigPimpMarker, content, true);
                    if (element == null)
                    {
                        return;
                    }
                    // Scale is applied after registration; the 28x28 content then draws at about
                    // 50x50.
                    content.localScale = new Vector3(1.8f, 1.8f, 1f);
                    if (element.Group != null) element.Group.alpha = 1f;
                    _bigPimpCompassElement = element;
                }

                SetElementVisible(_bigPimpCompassElement, true);
            }
            catch (Exception)
            {
            }
        }

        private static bool ShouldShowBigPimpMarker()
        {
            return false;
        }

        /// <summary>
        /// Builds a 28x28 centered, non-raycast UI image and parents it under the CompassManager's
        /// transform when one is found. Returns the RectTransform that AddElement takes as content.
        /// </summary>
        private static RectTransform CreateCompassContent(Color color)
        {
            Transform compassParent = null;
            try
            {
                var compass = Singleton<CompassManager>.Instance;
                if (compass != null) compassParent = compass.transform;
            }
            catch { }

            var go = new GameObject("CompassContent");
            go.AddComponent<CanvasRenderer>();
            var rect = go.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(28f, 28f);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // worldPositionStays is false, so the size and anchors set above stay in the parent's
            // local space.
            if (compassParent != null) rect.SetParent(compassParent, false);

            var image = go.AddComponent<Image>();
            // The loaded icon keeps its own colors under a white tint; otherwise the dot takes the
            // requested color.
            if (EnsureIconLoaded() && _iconSprite != null)
            {
                image.sprite = _iconSprite;
                image.color = Color.white;
            }
            else
            {
                image.sprite = GetDotSprite();
                image.color = color;
            }
            image.preserveAspect = true;
            image.raycastTarget = false;
            go.SetActive(true);
            return rect;
        }

        /// <summary>
        /// Sets both the Visible flag and the rect's active state, the same pair the LateUpdate
        /// postfix sets.
        /// </summary>
        private static void SetElementVisible(CompassManager.Element element, bool visible)
        {
            if (element == null) return;
            element.Visible = visible;
            if (element.Rect != null && element.Rect.gameObject != null)
                element.Rect.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Removes the element from the compass before destroying the anchor, then frees the
        /// singleton slot only if this controller holds it. A duplicate destroyed in Awake reaches
        /// here with null fields, so it changes nothing.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                var compass = Singleton<CompassManager>.Instance;
                if (compass != null)
                {
                    if (_bigPimpCompassElement != null) compass.RemoveElement(_bigPimpCompassElement, true);
                }
            }
            catch { }

            if (_bigPimpMarker != null && _bigPimpMarker.gameObject != null) Destroy(_bigPimpMarker.gameObject);
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// As a postfix this runs after CompassManager's own LateUpdate, so the values it writes
        /// for this element override the manager's for that frame.
        /// </summary>
        [HarmonyPatch(typeof(CompassManager), "LateUpdate")]
        private static class BigPimpinCompassRangePatch
        {
            [HarmonyPostfix]
            private static void Postfix(CompassManager __instance)
            {
                // With no controller, _instance?. gives null and ApplyElementState returns at
                // once.
                ApplyElementState(__instance, _instance?._bigPimpCompassElement);
            }

            private static void ApplyElementState(CompassManager compass,
                                                  CompassManager.Element element)
            {
                if (compass == null || element == null || element.TargetTransform == null || element.Rect == null) return;

                if (!ShouldShowBigPimpMarker())
                {
                    try
                    {
                        element.Visible = false;
                        if (element.Rect != null && element.Rect.gameObject != null)
                            element.Rect.gameObject.SetActive(false);
                    }
                    catch { }
                    return;
                }

                try
                {
                    Transform cam = compass.cam;
                    if (cam == null) return;

                    // Distance from the compass camera drives both the fade and the label.
                    float dist = Vector3.Distance(cam.position, element.TargetTransform.position);
                    compass.GetCompassData(element.TargetTransform.position, out float angle, out float offsetX);

                    element.Visible = true;

                    // Alpha stays 1 within FullAlphaRange, falls linearly to 0.2 at 300 m and
                    // holds 0.2 beyond. With FullAlphaRange 50, a target 175 m away gives
                    // InverseLerp 0.5 and alpha 0.6.
                    if (element.Group != null)
                        element.Group.alpha =
                            Mathf.Clamp(
                                Mathf.Lerp(1f, 0.2f, Mathf.InverseLerp(compass.FullAlphaRange, 300f, dist)),
                                0.2f, 1f
                            );

                    // Only the horizontal offset from GetCompassData places the icon; y stays on
                    // the strip's centerline.
                    element.Rect.anchoredPosition = new Vector2(offsetX, 0f);
                    element.Rect.gameObject.SetActive(true);

                    // Distance rounds up, so 12.1 m reads "13m".
                    if (element.DistanceLabel != null)
                        element.DistanceLabel.text = Mathf.CeilToInt(dist) + "m";
                }
                catch { }
            }
        }

        /// <summary>
        /// Prevents the CompassManager from adding an element whose target transform is missing or destroyed.
        /// </summary>
        [HarmonyPatch(typeof(CompassManager), "AddElement",
            new Type[] { typeof(Transform), typeof(RectTransform), typeof(bool) })]
        private static class BigPimpinCompassAddElementGuardPatch
        {
            private static int _logBudget = 5;

            [HarmonyPrefix]
            private static bool Prefix(Transform transform, ref CompassManager.Element __result)
            {
                bool isBad = false;
                // Unity's overloaded equality makes a destroyed Transform compare as null too, and
                // any exception during the check also counts as bad.
                try { if (transform == null) isBad = true; }
                catch { isBad = true; }

                if (!isBad) return true;

                __result = null;
                if (_logBudget > 0)
                {
                    _logBudget--;
                }
                return false;
            }
        }

        /// <summary>
        /// Prunes the compass's internal element list before each update, removing entries whose target
        /// transform or rect has been destroyed, so the compass keeps working for every other marker.
        /// </summary>
        [HarmonyPatch(typeof(CompassManager), "UpdateElements")]
        private static class BigPimpinCompassPrunePatch
        {
            private static int _logBudget = 5;

            [HarmonyPrefix]
            private static void Prefix(CompassManager __instance)
            {
                try
                {
                    if (__instance == null) return;

                    // This is the manager's own list, edited in place, so removed entries are gone
                    // for UpdateElements and every later frame.
                    List<CompassManager.Element> elements = __instance.elements;
                    if (elements == null || elements.Count == 0) return;

                    int removed = 0;
                    // Iterates backward so RemoveAt does not shift entries still to be visited.
                    // Removing index 3 of 5 leaves indexes 0 to 2 where they were.
                    for (int i = elements.Count - 1; i >= 0; i--)
                    {
                        CompassManager.Element element = elements[i];
                        bool dead = false;

                        if (element == null) dead = true;
                        else
                        {
                            try
                            {
                                // Unity's null check catches destroyed targets, and an exception
                                // while probing also marks the entry dead.
                                if (element.TargetTransform == null) dead = true;
                            }
                            catch { dead = true; }

                            try
                            {
                                // The rect is only checked once the target has passed.
                                if (!dead && element.Rect == null) dead = true;
                            }
                            catch { dead = true; }
                        }

                        if (dead)
                        {
                            try { elements.RemoveAt(i); } catch { }
                            removed++;
                        }
                    }

                    if (removed > 0 && _logBudget > 0)
                    {
                        _logBudget--;
                    }
                }
                catch { }
            }
        }
    }
}
