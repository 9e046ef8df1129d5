// Stand-in for UnityEngine.UI (uGUI): selectable controls; a click comes from the player program.
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// A click reaches onClick through OnPointerClick. OnClickAsync adds a one-shot listener that
    /// removes itself and completes its UniTask on the first click.
    /// </summary>
    public class PointerEventData
    {
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A click counts only on an interactable button that is active in the hierarchy.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!interactable || !gameObject.activeInHierarchy) return;
            onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        // Like Unity's, a null text reads back as empty.
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// Unity's Slider clamps value to its range and raises onValueChanged. This stub stores any
        /// number and raises nothing.
        /// </summary>
        public float value { get; set; }
    }
}

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        // Completes at the next click of the button.
        public static UniTask OnClickAsync(this UnityEngine.UI.Button button)
        {
            var source = new UniTaskCompletionSource();
            UnityAction handler = null;
            handler = () =>
            {
                button.onClick.RemoveListener(handler);
                source.TrySetResult();
            };
            button.onClick.AddListener(handler);
            return source.Task;
        }
    }
}
