// Stand-in for Unity's Mask, RectMask2D, Shadow and Outline: masks clip UI raycasts to their rect; effect settings are kept.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Clips children to its Graphic's shape; here a pointer outside its rect misses the children.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>Clips children to its rect; here a pointer outside its rect misses the children.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>Drop shadow of a Graphic (settings kept, nothing drawn).</summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>Outline of a Graphic (settings kept, nothing drawn).</summary>
    public class Outline : Shadow
    {
    }
}
