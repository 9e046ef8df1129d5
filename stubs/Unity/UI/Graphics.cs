// Stand-in for UnityEngine.UI (uGUI): graphics, canvas and layout components as plain storage.
namespace UnityEngine
{
    /// <summary>
    /// Graphic.rectTransform is the transform cast to RectTransform, so it is null on an object
    /// that has a plain Transform.
    /// </summary>
    public class Canvas : Behaviour
    {
        // Nothing is drawn, so there is nothing to update.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class ScrollRect : MonoBehaviour
    {
        /// <summary>
        /// Unity's MovementType also has Clamped, which this stub lacks.
        /// </summary>
        public enum MovementType { Unrestricted, Elastic }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    public static class LayoutRebuilder
    {
        // Layout is plain storage: nothing is computed.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
