// Stand-in for HDRP's additional light data, as plain data.
using UnityEngine;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit
    {
        Lumen,
        Candela,
        Lux,
        Nits,
        Ev100
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity = 600f;
        public LightUnit lightUnit = LightUnit.Lumen;
        public float range = 10f;
        public float shapeRadius;
        public bool affectsVolumetric = true;
        public float volumetricFadeDistance = 10000f;
        public float fadeDistance = 10000f;
        public float lightDimmer = 1f;
        public float volumetricDimmer = 1f;

        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
        }

        public void SetRange(float range) => this.range = range;
    }
}
