// Stand-in for the modding library's NPC appearance builder (S1API.Entities.NPCAppearance, S1API.Entities.Appearances.*).
using System;
using S1API.Entities.Appearances;
using ScheduleOne.AvatarFramework;
using UnityEngine;

namespace S1API.Entities
{
    public partial class NPCAppearance
    {
        private readonly NPC _owner;
        private AvatarSettings _customAvatarSettings;

        internal NPCAppearance(NPC owner)
        {
            _owner = owner;
            _customAvatarSettings = ScriptableObject.CreateInstance<AvatarSettings>();
        }

        public NPCAppearance Set<T>(object value) where T : BaseAppearance
        {
            var s = _customAvatarSettings;
            var t = typeof(T);
            if (t == typeof(CustomizationFields.Gender)) s.Gender = Convert.ToSingle(value);
            else if (t == typeof(CustomizationFields.Weight)) s.Weight = Convert.ToSingle(value);
            else if (t == typeof(CustomizationFields.Height)) s.Height = Convert.ToSingle(value);
            else if (t == typeof(CustomizationFields.SkinColor)) s.SkinColor = (Color)value;
            else if (t == typeof(Appearances.CustomizationFields.HairColor)) s.HairColor = (Color)value;
            else if (t == typeof(Appearances.CustomizationFields.HairStyle)) s.HairPath = (string)value;
            return this;
        }

        public NPCAppearance WithFaceLayer<T>(string path, Color color) where T : BaseAppearance
        {
            _customAvatarSettings.FaceLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = path, layerTint = color });
            return this;
        }

        public NPCAppearance WithBodyLayer<T>(string path, Color color) where T : BaseAppearance
        {
            _customAvatarSettings.BodyLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = path, layerTint = color });
            return this;
        }

        public NPCAppearance WithAccessoryLayer<T>(string path, Color color) where T : BaseAppearance
        {
            _customAvatarSettings.AccessorySettings.Add(new AvatarSettings.AccessorySetting { path = path, color = color });
            return this;
        }

        public NPCAppearance Build()
        {
            var avatar = _owner.S1NPC != null ? _owner.S1NPC.Avatar : null;
            if (avatar != null) avatar.LoadAvatarSettings(_customAvatarSettings);
            return this;
        }

        private static void UpdatePoiIcons(ScheduleOne.NPCs.NPC npc, Sprite sprite)
        {
            if (npc != null && sprite != null) npc.NPCData.Appearance.Mugshot = sprite;
        }
    }
}

namespace S1API.Entities.Appearances
{
    public abstract partial class BaseAppearance { }
}

// src names these both as CustomizationFields.X (with only S1API.Entities.Appearances imported, so the qualifier must be a
// type reachable from an imported namespace: S1API.Entities) and as plain HairColor/HairStyle from the namespace below.
namespace S1API.Entities
{
    public static partial class CustomizationFields
    {
        public sealed class Gender : BaseAppearance { }
        public sealed class Weight : BaseAppearance { }
        public sealed class Height : BaseAppearance { }
        public sealed class SkinColor : BaseAppearance { }
    }
}

namespace S1API.Entities.Appearances.CustomizationFields
{
    public sealed class HairColor : BaseAppearance { }
    public sealed class HairStyle : BaseAppearance { }
}

namespace S1API.Entities.Appearances
{
    public static partial class FaceLayerFields
    {
        public sealed class Eyes : BaseAppearance { }
        public sealed class Face : BaseAppearance { }
    }
}

namespace S1API.Entities.Appearances.BodyLayerFields
{
    public sealed class Pants : BaseAppearance { }
    public sealed class Accessories : BaseAppearance { }
}

namespace S1API.Entities.Appearances.AccessoryFields
{
    public sealed class Feet : BaseAppearance { }
    public sealed class Bottom : BaseAppearance { }
    public sealed class Chest : BaseAppearance { }
    public sealed class Neck : BaseAppearance { }
}
