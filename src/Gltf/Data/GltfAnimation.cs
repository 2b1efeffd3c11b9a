/*
 * Serializable classes mirroring glTF 2.0 animations: each channel names a sampler by index plus a
 * target node and path. Each sampler gives input and output accessor indices and an interpolation
 * mode.
 */
using System.Collections.Generic;

namespace bigpimpin.Gltf.Data
{
    [System.Serializable]
    internal sealed class GltfAnimation
    {
        public string name;
        public List<GltfAnimationChannel> channels;
        public List<GltfAnimationSampler> samplers;
    }

    [System.Serializable]
    internal sealed class GltfAnimationChannel
    {
        public int sampler;
        public GltfAnimationChannelTarget target;
    }

    [System.Serializable]
    internal sealed class GltfAnimationChannelTarget
    {
        public int? node;
        public string path;
    }

    [System.Serializable]
    internal sealed class GltfAnimationSampler
    {
        public int input;
        public int output;
        public string interpolation;
    }
}
