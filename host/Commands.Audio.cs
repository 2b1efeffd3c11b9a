// Host commands for what the player sees and hears of the mod's art: a model under an NPC (in `npcs`), and the
// playing AudioSources with whether each reaches the player.
using ScheduleOne.PlayerScripts;
using UnityEngine;

namespace BigPimpinHost;

public partial class HostSession
{
    /// <summary>
    /// Adds one NPC detail for `npcs` and the `audio` command. It is found and run by the
    /// constructor's scan for parameterless Register methods.
    /// </summary>
    private void RegisterAudio()
    {
        // Returns null when the NPC has no child named "BigPimpModel", so DescribeNpc adds nothing
        // for that NPC. Only the x component of the scale is printed, to at most three decimals.
        NpcDetails.Add(npc =>
        {
            var model = npc.transform.Find("BigPimpModel");
            if (model == null) return null;
            // Passing true also finds an Animation under an inactive model, so a hidden model
            // still reports its clip.
            var animation = model.GetComponentInChildren<Animation>(true);
            return $"model '{model.name}' scale {model.localScale.x:0.###}" + (model.gameObject.activeInHierarchy ? " shown" : " hidden")
                + (animation != null && animation.clip != null ? $" clip '{animation.clip.name}'" + (animation.isPlaying ? " playing" : "") + (animation.clip.wrapMode == WrapMode.Loop ? " looped" : "") : "");
        });
        Register("audio", a =>
        {
            Vector3 player = Player.Local.transform.position;
            foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                // One-shot counts print for every source, playing or not, because they come before
                // the isPlaying filter.
                foreach (var shot in source.oneShotCounts)
                    Print($"audio one-shot '{shot.Key}' on {source.gameObject.name}, {shot.Value} played");
                if (!source.isPlaying) continue;
                Vector3 p = source.transform.position;
                float distance = Vector3.Distance(player, p);
                // Mostly 2D sources (spatialBlend below 0.5) count as audible at any distance. For
                // example, with spatialBlend 1 and maxDistance 50, a source 60 m away is not
                // audible.
                bool audible = !source.mute && source.volume > 0f && (source.spatialBlend < 0.5f || distance <= source.maxDistance);
                Print($"audio '{source.clip?.name}' on {source.gameObject.name} at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}) volume {source.volume:0.##}"
                    + (source.mute ? " muted" : "") + $" {distance:0} m away" + (audible ? " audible" : " not audible"));
            }
        });
    }
}
