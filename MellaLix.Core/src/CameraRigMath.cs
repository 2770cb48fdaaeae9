using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Pure math helpers for the camera rig.
    ///
    /// All functions are intentionally Unity-state-free (no MonoBehaviour / Camera reference) so
    /// they can be exercised by EditMode NUnit tests without spinning up a scene.
    /// </summary>
    public static class CameraRigMath
    {
        /// <summary>
        /// Exponential smoothing alpha for a target follower.
        /// rate is in 1/seconds; returns the per-tick lerp factor that yields the requested rate.
        /// </summary>
        public static float ExpSmoothAlpha(float rate, float dt)
        {
            // Zero or negative dt or rate returns 0, so the follower holds still instead of
            // jumping. Example: rate 10, dt 0.016 gives 1 - e^-0.16 ≈ 0.148. Two ticks of dt/2
            // compose to the same result as one tick of dt, so the follow speed does not depend on
            // frame rate.
            if (dt <= 0f || rate <= 0f) return 0f;
            return 1f - Mathf.Exp(-rate * dt);
        }

        /// <summary>
        /// Radial deadzone: while <paramref name="target"/> remains within
        /// <paramref name="deadzoneRadius"/> of the <paramref name="currentAnchor"/>, the anchor
        /// is held still so the camera does not jitter under small cursor moves. Outside the
        /// radius, the anchor is pulled to the boundary (preserving the original bearing).
        /// </summary>
        public static Vector2 ApplyRadialDeadzone(Vector2 currentAnchor, Vector2 target, float deadzoneRadius)
        {
            // A near-zero radius disables the deadzone, and the anchor tracks the target exactly.
            if (deadzoneRadius <= 0.0001f) return target;
            Vector2 delta = target - currentAnchor;
            float sqr = delta.sqrMagnitude;
            float r2 = deadzoneRadius * deadzoneRadius;
            // The check is inclusive, so a target exactly on the radius leaves the anchor where it
            // is.
            if (sqr <= r2) return currentAnchor;
            float mag = Mathf.Sqrt(sqr);
            // Here mag > radius > 0, so the divide is safe. Example: anchor (0,0), target (5,0),
            // radius 2 gives anchor (3,0), which leaves the target exactly the radius away.
            return currentAnchor + (delta / mag) * (mag - deadzoneRadius);
        }

        /// <summary>
        /// Computes the cursor look-ahead vector using a cursor direction expressed in NDC space
        /// (-1..1 on each axis, screen right = +X, screen up = +Y). The result keeps the cursor
        /// bearing and its length ramps from zero at <paramref name="deadzoneRadius"/> up to
        /// <paramref name="maxLookAheadMeters"/> at <paramref name="maxRadius"/>.
        /// </summary>
        public static Vector2 ComputeViewportLookAhead(Vector2 cursorNdc, float deadzoneRadius, float maxRadius, float maxLookAheadMeters)
        {
            float mag = cursorNdc.magnitude;
            // With a non-negative deadzone, this early return also keeps mag above zero for the
            // divide below.
            if (mag <= deadzoneRadius || maxLookAheadMeters <= 0.0001f) return Vector2.zero;

            // Normalize beyond the deadzone so cursor at the screen edge produces full look-ahead.
            float denom = Mathf.Max(0.05f, maxRadius - deadzoneRadius);
            // The 0.05 floor avoids a divide by zero when maxRadius <= deadzone. Full look-ahead
            // is then reached just past the deadzone. Example: deadzone 0.2, maxRadius 1, mag 0.6
            // gives t 0.5 and ease 0.5, which is half the max meters.
            float t = Mathf.Clamp01((mag - deadzoneRadius) / denom);
            // Smoothstep so the look-ahead ramps in gracefully (no harsh pop at deadzone boundary).
            float ease = t * t * (3f - 2f * t);

            Vector2 dirN = cursorNdc / mag; // unit NDC
            float meters = ease * maxLookAheadMeters;

            return dirN * meters;
        }

        /// <summary>
        /// Transforms a screen-space-basis direction into world XZ given the camera yaw. Screen
        /// right maps onto the projection of <c>cos(yawDeg)</c> X / <c>-sin(yawDeg)</c> Z; screen
        /// up maps onto the projection of <c>sin(yawDeg)</c> X / <c>cos(yawDeg)</c> Z. This
        /// symmetric formulation keeps camera-relative motion (WASD) coherent with the player's
        /// visible heading: pressing forward moves the player "up" on screen, not toward
        /// arbitrary world axes.
        /// </summary>
        public static Vector2 ScreenToWorldXZ(Vector2 screenDir, float yawDeg)
        {
            // The zero-yaw shortcut returns the same value the rotation would give at yaw 0.
            if (Mathf.Abs(yawDeg) < 0.0001f) return screenDir;
            float yawR = yawDeg * Mathf.Deg2Rad;
            float c = Mathf.Cos(yawR);
            float s = Mathf.Sin(yawR);
            // Example: at yaw 90, screen right (1,0) maps to (0,-1), which is world -Z. Screen up
            // (0,1) maps to (1,0), which is world +X.
            return new Vector2(
                screenDir.x * c + screenDir.y * s,
                -screenDir.x * s + screenDir.y * c
            );
        }

        /// <summary>
        /// Camera offset (world space, from focus) for a pitch/yaw orbit at a fixed height. The
        /// offset faces the focus correctly: pitched down by <paramref name="pitchDeg"/>, the
        /// horizontal magnitude is <c>height / tan(pitchDeg)</c> so the visible ground radius at
        /// pitch 60° with height 32 is ~18.5u.
        /// </summary>
        public static Vector3 ComputeCameraOffset(float heightY, float pitchDeg, float yawDeg)
        {
            // The height floor and pitch clamp keep tan away from 0 and 90°, so horiz stays finite
            // and non-zero. Example: h 32, pitch 60 gives horiz 32 / 1.732 ≈ 18.5.
            float h = Mathf.Max(2f, heightY);
            float pitchR = Mathf.Clamp(pitchDeg, 20f, 82f) * Mathf.Deg2Rad;
            float yawR = yawDeg * Mathf.Deg2Rad;
            float horiz = h / Mathf.Tan(pitchR);
            // The camera sits opposite the yaw-forward direction (sin, cos). At yaw 0 it lies on
            // -Z of the focus.
            return new Vector3(-Mathf.Sin(yawR) * horiz, h, -Mathf.Cos(yawR) * horiz);
        }

        /// <summary>
        /// Visible ground extents in world XZ around the rig focus, derived from the camera's
        /// pitch + vertical FOV + aspect. Returns HALF-extents (so callers can build bounds via
        /// focus ± extent).
        ///
        /// Width uses the slant distance to the focus: <c>halfWidth = h / sin(pitch) * tan(halfFov) * aspect</c>.
        /// Depth is pitch-dependent. The camera center ray intersects the ground at
        /// <c>depth0 = h / tan(pitch)</c>; the top ray (pitch + halfFov, capped at 85°) lands at
        /// <c>h / tan(pitch + halfFov)</c> and the bottom ray (pitch − halfFov, at least 10°) at
        /// <c>h / tan(pitch − halfFov)</c>. South extent = center − depth(top); north extent =
        /// depth(bottom) − center. Every extent is at least 1.
        /// </summary>
        public static void ComputeVisibleGroundHalfExtents(
            float heightY,
            float pitchDeg,
            float verticalFovDeg,
            float aspect,
            out float halfWidthX,
            out float southExtentZ,
            out float northExtentZ)
        {
            // These use the same height and pitch clamps as ComputeCameraOffset, so the extents
            // match the actual rig offset.
            float h = Mathf.Max(2f, heightY);
            float pitchR = Mathf.Clamp(pitchDeg, 20f, 82f) * Mathf.Deg2Rad;
            float halfFovR = Mathf.Clamp(verticalFovDeg * 0.5f, 5f, 40f) * Mathf.Deg2Rad;
            float clampedAspect = Mathf.Clamp(aspect, 0.5f, 3f);

            float centerDepth = h / Mathf.Tan(pitchR);
            // The top ray stays short of vertical, and the bottom ray is kept at 10° or more so it
            // hits the ground at a finite depth. Example: h 32, pitch 60, half FOV 20 gives center
            // 18.48, top (80°) 5.64 and bottom (40°) 38.14, so south is 12.84 and north is 19.66.
            float topAngle = Mathf.Min(85f * Mathf.Deg2Rad, pitchR + halfFovR);
            float bottomAngle = Mathf.Max(10f * Mathf.Deg2Rad, pitchR - halfFovR);
            float topDepth = h / Mathf.Tan(topAngle);
            float bottomDepth = h / Mathf.Tan(bottomAngle);

            southExtentZ = Mathf.Max(1f, centerDepth - topDepth);
            northExtentZ = Mathf.Max(1f, bottomDepth - centerDepth);

            // Example: with the same inputs and aspect 16:9, slant 36.95 × tan 20° 0.364 × 1.778
            // gives halfWidth ≈ 23.9.
            float slantDistance = h / Mathf.Sin(pitchR);
            halfWidthX = Mathf.Max(1f, slantDistance * Mathf.Tan(halfFovR) * clampedAspect);
        }

        /// <summary>
        /// Yaw-aware visible-ground extents. At yaw=0 the extents are symmetric; at non-zero yaw
        /// the camera's rotated screen right/up basis projects ground rectangle corners at
        /// non-uniform world distances, producing asymmetric west/east X extents. The yaw rotation
        /// applied here uses the same sign convention as <see cref="ScreenToWorldXZ"/>.
        /// </summary>
        public static void ComputeVisibleGroundBoundsXZ(
            float heightY,
            float pitchDeg,
            float yawDeg,
            float verticalFovDeg,
            float aspect,
            out float westExtentX,
            out float eastExtentX,
            out float southExtentZ,
            out float northExtentZ)
        {
            ComputeVisibleGroundHalfExtents(heightY, pitchDeg, verticalFovDeg, aspect,
                out float halfW, out float depS, out float depN);

            if (Mathf.Abs(yawDeg) < 0.001f)
            {
                westExtentX = halfW;
                eastExtentX = halfW;
                southExtentZ = depS;
                northExtentZ = depN;
            }
            else
            {
                // Yaw-aware: project the four ground-corner offsets through ScreenToWorldXZ
                // and take the bounding rect around (0,0).
                Vector2 c0 = ScreenToWorldXZ(new Vector2(-halfW, -depS), yawDeg);
                Vector2 c1 = ScreenToWorldXZ(new Vector2( halfW, -depS), yawDeg);
                Vector2 c2 = ScreenToWorldXZ(new Vector2(-halfW,  depN), yawDeg);
                Vector2 c3 = ScreenToWorldXZ(new Vector2( halfW,  depN), yawDeg);
                // The rotated corners' bounding rect is measured from the focus at (0,0). It is at
                // least as wide as the unrotated one, and the floor of 1 matches the half-extent
                // version.
                float minX = Mathf.Min(Mathf.Min(c0.x, c1.x), Mathf.Min(c2.x, c3.x));
                float maxX = Mathf.Max(Mathf.Max(c0.x, c1.x), Mathf.Max(c2.x, c3.x));
                float minZ = Mathf.Min(Mathf.Min(c0.y, c1.y), Mathf.Min(c2.y, c3.y));
                float maxZ = Mathf.Max(Mathf.Max(c0.y, c1.y), Mathf.Max(c2.y, c3.y));
                westExtentX = Mathf.Max(1f, -minX);
                eastExtentX = Mathf.Max(1f, maxX);
                southExtentZ = Mathf.Max(1f, -minZ);
                northExtentZ = Mathf.Max(1f, maxZ);
            }
        }

        /// <summary>
        /// Clamps the camera focus so the visible footprint stays inside the visual bounds
        /// rectangle, balances it along the screen diagonals and keeps it within a margin of
        /// <paramref name="playerPos"/>.
        /// </summary>
        public static Vector2 ClampFocusToMapBounds(
            Vector2 desiredFocus,
            Vector2 playerPos,
            float visualBoundsHalfExtent,
            float halfWidthX,
            float southExtentZ,
            float northExtentZ)
        {
            return ClampFocusToMapBounds(desiredFocus, playerPos, visualBoundsHalfExtent,
                halfWidthX, halfWidthX, southExtentZ, northExtentZ);
        }

        /// <summary>
        /// West/east asymmetric variant of <see cref="ClampFocusToMapBounds"/>. When the visual
        /// rectification rectangle is built from yaw-aware extents (see
        /// <see cref="ComputeVisibleGroundBoundsXZ"/>), the visible footprint around the focus is
        /// no longer symmetric in X — pass distinct west and east extents.
        /// </summary>
        public static Vector2 ClampFocusToMapBounds(
            Vector2 desiredFocus,
            Vector2 playerPos,
            float visualBoundsHalfExtent,
            float westExtentX,
            float eastExtentX,
            float southExtentZ,
            float northExtentZ)
        {
            // A bounds half-extent of 1 or less disables all clamping, including the player
            // margin.
            if (visualBoundsHalfExtent <= 1f) return desiredFocus;

            // Keep the visible footprint inside the bounds rectangle; when the footprint is
            // larger than the rectangle on an axis, the focus falls back to 0 on that axis.
            float cornerXMin = -visualBoundsHalfExtent + westExtentX;
            float cornerXMax = visualBoundsHalfExtent - eastExtentX;
            float cornerZMin = -visualBoundsHalfExtent + southExtentZ;
            float cornerZMax = visualBoundsHalfExtent - northExtentZ;

            // When the footprint is wider than the rectangle, min would exceed max, so that axis
            // centers at 0 instead. Example: bounds 50 and west/east 24 allow x from -26 to 26.
            float x = cornerXMin <= cornerXMax
                ? Mathf.Clamp(desiredFocus.x, cornerXMin, cornerXMax)
                : 0f;
            float z = cornerZMin <= cornerZMax
                ? Mathf.Clamp(desiredFocus.y, cornerZMin, cornerZMax)
                : 0f;

            // Relaxed on-screen stress: the allowed diagonal offsets are derived from a loosened
            // visual budget minus the extents that each diagonal consumes.
            float visualStress = visualBoundsHalfExtent * 1.6f;
            // The center diagonal spends the west and north extents, and the side diagonal spends
            // the east and south extents. Example: bounds 50 with west/east 24, south 13, north 20
            // gives stress 80, center budget 48.32 and side budget 53.36.
            float maxCenterOffset = visualStress - (westExtentX + northExtentZ) * 0.72f;
            float maxSideOffset = visualStress - (eastExtentX + southExtentZ) * 0.72f;

            // Diagonal balance: pull the focus back along each screen diagonal when it exceeds
            // the budget for that diagonal.
            float centerSigned = z - x;
            // Only the positive direction is checked. Moving half the excess onto each axis cuts z
            // - x by exactly the excess, which lands it on the budget.
            if (centerSigned > maxCenterOffset)
            {
                float excess = (centerSigned - maxCenterOffset) * 0.5f;
                x += excess;
                z -= excess;
            }
            // The order matters: the center correction raises x - z, and this check sees that
            // raised value.
            float sideSigned = x - z; // computed after the centerSigned shift
            if (sideSigned > maxSideOffset)
            {
                float excess = (sideSigned - maxSideOffset) * 0.5f;
                x -= excess;
                z += excess;
            }

            // Player ride: keep the focus within a margin of the player, scaled from the
            // directional extents.
            float playerWestMargin = westExtentX * 0.58f;
            float playerEastMargin = eastExtentX * 0.58f;
            float playerSouthMargin = southExtentZ * 0.58f;
            float playerNorthMargin = northExtentZ * 0.58f;
            // The player clamp runs last, so it overrides the bounds and diagonal steps. x may sit
            // up to 0.58 × east below and 0.58 × west above the player. z uses north below and
            // south above. Example: west 24 gives 13.92.
            x = Mathf.Clamp(x, playerPos.x - playerEastMargin, playerPos.x + playerWestMargin);
            z = Mathf.Clamp(z, playerPos.y - playerNorthMargin, playerPos.y + playerSouthMargin);

            return new Vector2(x, z);
        }

        /// <summary>
        /// Single-step focus integrator: applies optional radial deadzone, look-ahead smoothing,
        /// and the position-follow exp lerp to bring <see cref="state"/> toward the desired focus
        /// for one tick. Pure helper so EditMode tests can verify convergence without a Camera.
        /// </summary>
        public static void StepFollowState(
            ref CameraRigStepState state,
            Vector2 playerXZ,
            float groundY,
            Vector2 desiredLookAheadXZ,
            float dt,
            float followRate,
            float verticalRate,
            float lookAheadRate,
            float deadzoneRadius,
            float visualBoundsHalfExtent,
            float halfWidthX,
            float southExtentZ,
            float northExtentZ)
        {
            StepFollowState(ref state, playerXZ, groundY, desiredLookAheadXZ, dt,
                followRate, verticalRate, lookAheadRate, deadzoneRadius,
                visualBoundsHalfExtent, halfWidthX, halfWidthX, southExtentZ, northExtentZ);
        }

        /// <summary>
        /// West/east asymmetric variant. See <see cref="ClampFocusToMapBounds"/> for why
        /// distinct extents matter at non-zero yaw.
        /// </summary>
        public static void StepFollowState(
            ref CameraRigStepState state,
            Vector2 playerXZ,
            float groundY,
            Vector2 desiredLookAheadXZ,
            float dt,
            float followRate,
            float verticalRate,
            float lookAheadRate,
            float deadzoneRadius,
            float visualBoundsHalfExtent,
            float westExtentX,
            float eastExtentX,
            float southExtentZ,
            float northExtentZ)
        {
            // The first call snaps to the player and returns before the dt check, so it snaps even
            // on a zero-dt tick.
            if (!state.Initialized)
            {
                state.Snap(playerXZ, groundY);
                state.FocusXZ = ClampFocusToMapBounds(state.FocusXZ, playerXZ, visualBoundsHalfExtent, westExtentX, eastExtentX, southExtentZ, northExtentZ);
                return;
            }

            // A dt of zero or less leaves the whole state untouched. Example: a dt of 0.5 is
            // treated as 0.1 below.
            if (dt <= 0f) return;
            // Cap dt so a hitch (load, alt-tab) cannot snap the camera around with a single big step.
            float clampedDt = Mathf.Min(dt, 0.1f);

            // Update radial deadzone anchor.
            state.DeadzoneAnchorXZ = ApplyRadialDeadzone(state.DeadzoneAnchorXZ, playerXZ, deadzoneRadius);

            // Smooth the cursor look-ahead separately so cursor jitter does not flick the camera.
            float laAlpha = ExpSmoothAlpha(lookAheadRate, clampedDt);
            state.LookAheadXZ = Vector2.Lerp(state.LookAheadXZ, desiredLookAheadXZ, laAlpha);

            // The look-ahead is added AFTER the focus-anchor positional update so the look-ahead
            // smoothing can ease fully into place; once it converges the camera tracks the
            // player normally.
            Vector2 targetFocus = state.DeadzoneAnchorXZ + state.LookAheadXZ;
            // The clamp bounds the target rather than FocusXZ, so the focus eases toward a bounded
            // point instead of being hard-clamped each tick.
            targetFocus = ClampFocusToMapBounds(targetFocus, playerXZ, visualBoundsHalfExtent, westExtentX, eastExtentX, southExtentZ, northExtentZ);

            // Position-follow lerp on XZ.
            float followAlpha = ExpSmoothAlpha(followRate, clampedDt);
            state.FocusXZ = Vector2.Lerp(state.FocusXZ, targetFocus, followAlpha);

            // Vertical lerp tracks terrain height (always anchored to ground).
            float vAlpha = ExpSmoothAlpha(verticalRate, clampedDt);
            // Y follows ground on its own rate and is never subject to the XZ bounds clamp.
            state.FocusY = Mathf.Lerp(state.FocusY, groundY, vAlpha);
        }
    }
}
