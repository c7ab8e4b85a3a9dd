// Stand-in for Unity's render pipeline core and URP (no renderer): the pipeline asset, the camera's
// URP data and the post-processing volume are plain holders of their values, which the host reads.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The active pipeline asset; the host sets it.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public sealed class ClampedFloatParameter
    {
        public bool overrideState { get; set; }
        /// <summary>
        /// Nothing clamps value here, unlike URP's ClampedFloatParameter, which holds it between
        /// its min and max.
        /// </summary>
        public float value { get; set; }
        public void Override(float x) { overrideState = true; value = x; }
    }

    public abstract class VolumeComponent { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new();
        /// <summary>
        /// The overrides argument is ignored here; Unity's Add sets every parameter's overrideState
        /// to it.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; }
        public int shadowCascadeCount { get; set; }
        public float renderScale { get; set; }
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool fsrOverrideSharpness { get; set; }
        public float fsrSharpness { get; set; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; } = new() { value = 1 };
    }

    public sealed class WhiteBalance : VolumeComponent { public ClampedFloatParameter temperature { get; } = new(); }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation { get; } = new();
        public ClampedFloatParameter contrast { get; } = new();
    }
}
