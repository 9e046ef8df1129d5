// Stand-in for Scrmizu (paged scroll view): the current page and its change event; no scrolling is drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Scrmizu
{
    public enum Direction { Up, Down, Left, Right }

    public class PagedScrollRect : MonoBehaviour
    {
        int page;

        public Direction Direction { get; set; }
        public ScrollRect.MovementType MovementType { get; set; }
        public RectTransform Viewport { get; set; }
        public RectTransform Content { get; set; }
        public UnityEvent<int> OnPageChanged { get; set; } = new UnityEvent<int>();

        // Setting a different page raises OnPageChanged at once.
        public int Page
        {
            get => page;
            set
            {
                if (page == value) return;
                page = value;
                OnPageChanged.Invoke(page);
            }
        }

        // Pages switch at once, so there is no movement to stop.
        public void StopMovement() { }
    }
}
