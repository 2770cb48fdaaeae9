/*
 * Camera follow state carried from one rig step to the next, including whether it has been set
 * yet.
 */
using UnityEngine;

namespace MellaLix.Core
{
    // Yalnizca deadzone ankeri, yumusak odak ve ileri bakis vektoru.
    public struct CameraRigStepState
    {
        public Vector2 DeadzoneAnchorXZ;
        public Vector2 FocusXZ;
        public float FocusY;
        public Vector2 LookAheadXZ;
        public bool Initialized;

        /// <summary>
        /// Moves anchor and focus onto the player at ground height, clears look-ahead and sets
        /// Initialized.
        /// </summary>
        public void Snap(Vector2 playerXZ, float groundY)
        {
            DeadzoneAnchorXZ = playerXZ;
            FocusXZ = playerXZ;
            FocusY = groundY;
            LookAheadXZ = Vector2.zero;
            Initialized = true;
        }
    }
}
