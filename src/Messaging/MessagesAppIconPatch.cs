/*
 * Uses Harmony patches to make the BigPimp NPC show the cached icon sprite both on its NPC wrapper
 * and in the phone's messages app. Two IsBigPimp overloads recognise the NPC. The wrapper overload
 * compares it by reference with BigPimpNPC.Instance. The game-NPC overload checks the cached game
 * NPC first, then the spawned wrapper's GameObject, and caches the game NPC on a match. The setter
 * prefix swaps any incoming sprite for the cached one. The refresh and UI postfixes write the
 * sprite into the Icon, the mugshot and the Image components under "Icon" or "IconMask/Icon".
 * Every patch leaves things untouched when GetCachedIconSprite returns null.
 */
using System;
using HarmonyLib;
using ScheduleOne.Messaging;
using UnityEngine;
using UnityEngine.UI;
using S1API.Entities;
using S1Npc = S1API.Entities.NPC;
using ScheduleOneGameNpc = ScheduleOne.NPCs.NPC;
using MessagesAppUi = ScheduleOne.UI.Phone.Messages.MessagesApp;
using bigpimpin.Helper;
using bigpimpin.Compat;
using bigpimpin.NPC;

namespace bigpimpin.Messaging
{
    // APP ICON OVERRIDE
    // IconMask/Icon findings (from scene dump):
    //     Canvas/.../MessagingEntry/EntryBase/IconMask/Icon
    //     Canvas/.../MessageApp_Template_(Clone)/IconMask/Icon
    internal static class MessagesAppIconPatch
    {
        /// <summary>
        /// Keeps the "override active" debug line to a single logging per process.
        /// </summary>
        private static bool _loggedIconPrefix;

        private static bool IsBigPimp(S1Npc wrapper)
        {
            if (wrapper == null)
                return false;
            var npc = bigpimpin.NPC.BigPimpNPC.Instance;
            // Casting both sides to object forces a plain reference comparison, so no overloaded
            // == takes part.
            return npc != null && (object)wrapper == (object)npc;
        }

        private static bool IsBigPimp(ScheduleOneGameNpc gameNpc)
        {
            if (gameNpc == null)
                return false;
            var cached = bigpimpin.NPC.BigPimpNPC.CachedGameNpc;
            // The cached game NPC is checked first, so the GameObject comparison below runs only
            // until the first match has been cached.
            if (cached != null && GameCompat.SameInstance(gameNpc, cached))
                return true;
            var spawned = bigpimpin.NPC.BigPimpNPC.Instance;
            if (spawned != null && spawned.gameObject != null
                && GameCompat.SameInstance(gameNpc.gameObject, spawned.gameObject))
            {
                // Caching here lets later calls return from the cheaper first check.
                bigpimpin.NPC.BigPimpNPC.CacheGameNpc(gameNpc);
                return true;
            }

            return false;
        }

        private static void ApplyIcon(Sprite icon, Image image)
        {
            if (image == null || icon == null)
                return;
            image.sprite = icon;
            image.enabled = true;
        }

        private static void ApplyIconToRect(Sprite icon, RectTransform rect)
        {
            if (rect == null || icon == null)
                return;
            // Both child paths are tried independently, so a rect holding both layouts gets both
            // images updated. Missing children or missing Image components fall through
            // ApplyIcon's null check.
            Transform directIcon = rect.Find("Icon");
            if (directIcon != null)
                ApplyIcon(icon, directIcon.GetComponent<Image>());

            Transform maskedIcon = rect.Find("IconMask/Icon");
            if (maskedIcon != null)
                ApplyIcon(icon, maskedIcon.GetComponent<Image>());
        }

        /// <summary>
        /// Targets the Icon property setter by its accessor method name, so every assignment to
        /// Icon on any wrapper passes through Prefix.
        /// </summary>
        [HarmonyPatch(typeof(S1Npc), "set_Icon")]
        internal static class Patch_S1NPC_SetIcon
        {
            [HarmonyPrefix]
            private static void Prefix(S1Npc __instance, ref Sprite value)
            {
                try
                {
                    if (!IsBigPimp(__instance))
                        return;
                    Sprite target = bigpimpin.NPC.BigPimpNPC.GetCachedIconSprite();
                    if (target == null)
                        return;
                    if ((object)value != (object)target)
                    {
                        if (!_loggedIconPrefix)
                        {
                            _loggedIconPrefix = true;
                            global::bigpimpin.Helper.BPLog.Debug("[bigpimpin] Icon override active");
                        }

                        // Because value is passed by ref, the original setter stores the cached
                        // sprite instead of the one the caller passed.
                        value = target;
                    }
                }
                catch (Exception ex)
                {
                    // On an exception the setter still runs, with whichever sprite value holds at
                    // that point.
                    global::bigpimpin.Helper.BPLog.DebugWarn("[bigpimpin] Icon_Prefix: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(S1Npc), "RefreshMessagingIcons")]
        internal static class Patch_S1NPC_RefreshMessagingIcons
        {
            /// <summary>
            /// Re-entry guard: if the assignments below lead back into RefreshMessagingIcons, the
            /// nested postfix returns at once.
            /// </summary>
            private static bool _inRefreshPostfix;

            [HarmonyPostfix]
            private static void Postfix(S1Npc __instance)
            {
                if (_inRefreshPostfix)
                    return;
                if (!IsBigPimp(__instance))
                    return;
                try
                {
                    // The flag is set inside try, so finally clears it on every exit, including
                    // the early return when the sprite is null.
                    _inRefreshPostfix = true;

                    Sprite sprite = bigpimpin.NPC.BigPimpNPC.GetCachedIconSprite();
                    if (sprite == null)
                        return;

                    // This assignment goes through the patched setter, whose prefix sees the
                    // sprite already matches and leaves it unchanged.
                    __instance.Icon = sprite;

                    ScheduleOneGameNpc game = bigpimpin.NPC.BigPimpNPC.ResolveGameNpc();
                    // A null NPCData or Appearance throws here, and the catch below logs it as a
                    // warning.
                    if (game != null)
                        game.NPCData.Appearance.Mugshot = sprite;
                }
                catch (Exception ex)
                {
                    global::bigpimpin.Helper.BPLog.DebugWarn("[bigpimpin] RefreshMessagingIcons postfix: " + ex.Message);
                }
                finally
                {
                    _inRefreshPostfix = false;
                }
            }
        }
        
        [HarmonyPatch(typeof(MessagesAppUi), "CreateConversationUI")]
        internal static class Patch_MessagesApp_CreateConversationUI
        {
            [HarmonyPostfix]
            private static void Postfix(MSGConversation c, RectTransform entry, RectTransform container)
            {
                try
                {
                    if (c == null)
                        return;
                    // Which IsBigPimp overload is used depends on the static type of sender.
                    if (!IsBigPimp(c.sender))
                        return;
                    Sprite sprite = bigpimpin.NPC.BigPimpNPC.GetCachedIconSprite();
                    if (sprite == null)
                        return;

                    ApplyIconToRect(sprite, entry);
                    ApplyIconToRect(sprite, container);
                }
                catch (Exception ex)
                {
                    global::bigpimpin.Helper.BPLog.DebugWarn("[bigpimpin] CreateConversationUI patch: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(MessagesAppUi), "SetCurrentConversation")]
        internal static class Patch_MessagesApp_SetCurrentConversation
        {
            [HarmonyPostfix]
            private static void Postfix(MessagesAppUi __instance, MSGConversation conversation)
            {
                try
                {
                    if (conversation == null)
                        return;
                    if (!IsBigPimp(conversation.sender))
                        return;
                    Sprite sprite = bigpimpin.NPC.BigPimpNPC.GetCachedIconSprite();
                    if (sprite == null)
                        return;

                    // The mugshot is updated before the UI images, so anything reading it
                    // afterwards gets the same sprite.
                    var game = bigpimpin.NPC.BigPimpNPC.ResolveGameNpc();
                    if (game != null)
                        game.NPCData.Appearance.Mugshot = sprite;
                    
                    // The header image is set directly, while the container and the conversation's
                    // entry are searched for their Icon children.
                    ApplyIcon(sprite, __instance.iconImage);
                    ApplyIconToRect(sprite, __instance.iconContainerRect);
                    ApplyIconToRect(sprite, conversation.entry);
                }
                catch (Exception ex)
                {
                    global::bigpimpin.Helper.BPLog.DebugWarn("[bigpimpin] SetCurrentConversation patch: " + ex.Message);
                }
            }
        }
    }
}
