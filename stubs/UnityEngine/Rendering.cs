// Stand-in des volumes de rendu de Unity (UnityEngine.Rendering) et des réglages de HDRP 14
// (UnityEngine.Rendering.HighDefinition) : volumes et profils, paramètres surchargés, brouillard,
// effets d'image, lumières HDRP et données de caméra. Rien n'est rendu : chaque réglage garde sa
// valeur et son état de surcharge.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // Crée le composant avec ses paramètres, tous surchargés ou non selon overrides.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // A second component of a type already in the profile is added here too, where Unity
            // throws for a type the profile already holds.
            T composant = CreateInstance<T>();
            foreach (FieldInfo champ in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (champ.GetValue(composant) is VolumeParameter parametre) parametre.overrideState = overrides;
            components.Add(composant);
            return composant;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c is T trouve)
                {
                    component = trouve;
                    return true;
                }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value)
        {
            m_Value = value;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) : base(value)
        {
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value)
        {
        }
    }

    // Valeur bornée à [min, max], comme dans Unity.
    public class ClampedFloatParameter : FloatParameter
    {
        private readonly float mini, maxi;

        public ClampedFloatParameter(float value, float min, float max) : base(value)
        {
            mini = min;
            maxi = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, mini, maxi);
        }
    }

    // Valeur bornée par en dessous.
    public class MinFloatParameter : FloatParameter
    {
        private readonly float mini;

        public MinFloatParameter(float value, float min) : base(value)
        {
            mini = min;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Max(value, mini);
        }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value) : base(value)
        {
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value) : base(value)
        {
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public enum HDLightTypeAndShape
    {
        Point,
        ConeSpot,
        Directional
    }

    public enum LightUnit
    {
        Lumen
    }

    public static class GameObjectExtension
    {
        // Comme HDRP : la lumière de Unity et ses données HDRP, sur le même objet.
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            // The shape argument is ignored, so the Light keeps its own type, whereas HDRP sets
            // the light's type and shape from it.
            gameObject.AddComponent<Light>();
            return gameObject.AddComponent<HDAdditionalLightData>();
        }
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric { get; set; } = true;
        public bool interactsWithSky { get; set; } = true;

        public Color color
        {
            get => GetComponent<Light>().color;
            set => GetComponent<Light>().color = value;
        }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            // The unit is ignored and the raw number is stored, while HDRP converts the intensity
            // from the given unit.
            GetComponent<Light>().intensity = intensity;
        }

        // Portée, cône et ombres ne servent qu'au rendu : rien à garder.
        public void SetRange(float range)
        {
        }

        public void SetSpotAngle(float angle, float innerSpotPercent)
        {
        }

        public void EnableShadows(bool enabled)
        {
        }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = 1;
    }
}
