using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// One color material override, keyed by Unity shader property name.
    /// </summary>
    [System.Serializable]
    public struct SkinShaderColorParameter
    {
        public string PropertyName;
        public Color Value;

        /// <summary>
        /// Convenience constructor for overrides built in code. Unity deserialization sets the
        /// fields directly and does not call it.
        /// </summary>
        public SkinShaderColorParameter(string propertyName, Color value)
        {
            PropertyName = propertyName;
            Value = value;
        }
    }

    /// <summary>
    /// One scalar material override, keyed by Unity shader property name.
    /// </summary>
    [System.Serializable]
    public struct SkinShaderFloatParameter
    {
        public string PropertyName;
        public float Value;

        /// <summary>
        /// Same as the color variant: Unity deserialization does not call this constructor.
        /// </summary>
        public SkinShaderFloatParameter(string propertyName, float value)
        {
            PropertyName = propertyName;
            Value = value;
        }
    }
}
