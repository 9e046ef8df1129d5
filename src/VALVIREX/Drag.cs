/*
 * Lets a board piece be dragged with the mouse and, when it is not held, eases it toward a target
 * position. On each OnMouseDrag frame the piece follows the cursor shifted by y_offset, draws
 * above other sprites, starts its click and drag sounds once, and calls Shape.DraggingUpdate. On
 * release it plays a placement sound, and only after that sound restores the sorting order, frees
 * the pooled drag source and calls Shape.DragRelease. Update and OnMouseDrag do nothing while the
 * HUD animator plays, the board is matching, or done is true. Other code steers the piece through
 * SetMoveToPosition or UpdateMoveToPosition.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace VALVIREX
{
    public class Drag : MonoBehaviour
    {
        /// <summary>
        /// Shared by every piece; it holds whichever piece last received OnMouseDrag.
        /// </summary>
        public static GameObject draggingObject;
        // starting position of this block
        private Vector3 startPosition;
        // destination position of this block
        public Vector3 moveTo;
        public float y_offset;
        // is object being dragged
        private bool draging = false;
        public float magnet = 0.4f;
        public int holderIndex = -999;
        // block has been placed?
        private bool done = false;
        // true if block is within area of board and placeable
        public bool enable = true;
        public void SetEnable(bool value) => enable = value;
        // frame that holds pieces
        private GameObject piecesFrame;
        public GameObject frame;
        public Vector3 framePosition;
        // frame that holds grid tiles
        private GameObject holders;
        public bool selected;
        private int sortingOrder_base;//非開關的數值
        private int sortingOrder_holdOffset;//開關刪除的數值
        [SerializeField] private GameObject body;//避免遊戲中把腳色本體刪除
        // scale
        private float scale_base;
        private float scale_hold;
        private float scale_done;
        // move to target
        [SerializeField] private float distance;
        [SerializeField] private float distanceHeight;
        // drag sound that is unique and seamlessly played with the same pooled audio source for each dragging event
        private AudioSource dragSFX;

        // Start is called before the first frame update
        void Start()
        {
            // The spawn position is the first target, so an idle piece stays where it was placed.
            startPosition.x = transform.localPosition.x;
            startPosition.y = transform.localPosition.y;
            startPosition.z = transform.localPosition.z;

            scale_base = 0.65f;
            // The held scale equals the base scale, so picking a piece up does not resize it.
            scale_hold = scale_base;

            moveTo = startPosition;
            // The body must carry a SpriteRenderer, because its sorting order is read here and
            // changed while dragging.
            if (body == null) body = gameObject;
            sortingOrder_base = body.GetComponent<SpriteRenderer>().sortingOrder;
            // Raises a held piece above the board and the other pieces.
            sortingOrder_holdOffset = 100;
            SetScale(new Vector3(scale_base, scale_base, 1));

        }

        // Update is called once per frame
        void Update()
        {
            // These guards freeze easing mid-way; the piece resumes from where it stopped once
            // they clear.
            if (GenericMonoSingleton<GameHUD>.Instance.IsAnimatorPlaying)
                return;

            if (GenericMonoSingleton<BoardManager>.Instance.IsMatching)
                return;


            if (done)
            {
                return;
            }

            if (draging)
            {
                // While held, MagnetUpdate runs instead of easing, and its body is empty, so
                // nothing pulls against the cursor.
                MagnetUpdate();
            }
            else
            {
                MoveToUpdate();
            }
        }

        private void MagnetUpdate()
        {
        }

        private void MoveToUpdate()
        {
            // Each frame the piece covers a quarter of the remaining gap, so a gap of 1.0 shrinks
            // to 0.75, then 0.5625, and once it falls to 0.01 or less the position snaps onto
            // moveTo.
            if (Vector3.Distance(transform.localPosition, moveTo) > 0.01)
            {
                SetScale(new Vector3(scale_base, scale_base, 1f));

                transform.localPosition +=
                    ((moveTo - transform.localPosition) / 4);

                if (Vector3.Distance(transform.localPosition, moveTo)
                    <= 0.01)
                {
                    transform.localPosition = moveTo;
                }
            }
        }

        private void SetScale(Vector3 newScale)
        {
            transform.localScale = newScale;
        }

        void OnMouseDrag()
        {
            if (GenericMonoSingleton<BoardManager>.Instance.gameOver)
                return;
            if (GenericMonoSingleton<BoardManager>.Instance.IsMatching)
                return;

            if (done)
                return;

            if (GenericMonoSingleton<GameHUD>.Instance.IsAnimatorPlaying)
                return;

            if (!draging)
            {
                // Sounds start only on the first drag frame; dragSFX is kept so release can return
                // it to the pool.
                draging = true;
                GenericMonoSingleton<SoundManager>.Instance.PlaySound("點擊方塊音效").Forget();
                // If the pool has no free source, dragSFX stays null and the release step skips
                // it.
                if (GenericMonoSingleton<SoundManager>.Instance.GetPooledSFXAudioSource("方塊移動時", out dragSFX))
                    dragSFX.Play();
            }

            SetScale(new Vector3(scale_hold, scale_hold, 1f));

            Vector3 pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            pos.y += y_offset;
            // The current z is kept, so only x and y follow the cursor.
            transform.SetPositionAndRotation(new Vector3(pos.x, pos.y, transform.position.z), Quaternion.identity);


            // move to top
            body.GetComponent<SpriteRenderer>().sortingOrder = sortingOrder_base + sortingOrder_holdOffset;
            draggingObject = gameObject;

            GetComponent<Shape>().DraggingUpdate();
        }

        void OnMouseUp()
        {
            // A release during matching is ignored, leaving draging true and the raised sorting
            // order in place.
            if (GenericMonoSingleton<BoardManager>.Instance.IsMatching)
                return;

            // 使用 Cysharp.Threading.Tasks 的 UniTaskExtensions 來處理非同步操作
            GenericMonoSingleton<SoundManager>.Instance.PlaySound("放置方塊音效")
                .ContinueWith(() =>
                {
                    // restore sorting layer
                    body.GetComponent<SpriteRenderer>().sortingOrder = sortingOrder_base;
                    // Dragging is cleared only after the placement sound finishes, so until then
                    // Update still skips easing.
                    draging = false;
                    if (dragSFX != null)
                    {
                        GenericMonoSingleton<SoundManager>.Instance.ReleasePooledSFXAudioSource(dragSFX);
                        dragSFX = null;
                    }
                    GetComponent<Shape>().DragRelease();
                }).Forget(); // 這樣確保非同步操作正確處理
        }

        public void UpdateMoveToPosition()
        {
            // Making the current spot the target stops any further easing.
            moveTo = transform.localPosition;
        }

        public void SetMoveToPosition(Vector3 newPosition)
        {
            moveTo = newPosition;
        }

        public bool IsDragging()
        {
            return draging;
        }

        public float GetDistanceTotal()
        {
            // The result is also stored in the serialized field, so the latest value can be seen
            // in the inspector.
            distance = Vector3.Distance(transform.localPosition, moveTo);
            return distance;
        }

        public float GetDistanceHeight()
        {
            // This measures only the vertical gap to moveTo, taken as an absolute value.
            distanceHeight = Mathf.Abs(transform.localPosition.y - moveTo.y);
            return distanceHeight;
        }
    }
}
