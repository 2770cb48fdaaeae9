/*
 * Holds one computed contact-shadow result: whether it shows, its world pose, diameter and alpha,
 * and the ground measurements behind them.
 */
using UnityEngine;

namespace MellaLix.VFX
{
    /// <summary>Computed placement of a contact shadow.</summary>
    public struct ContactShadowPlacement
    {
        public bool Visible;
        public Vector3 WorldPosition;
        public Quaternion WorldRotation;
        public float WorldDiameter;
        public float Alpha;
        public float AltitudeAboveGround;
        public float SlopeDegrees;
        public float PlanarityError;
    }
}
