// Stand-in for Unity's UI, EventSystems and TextMeshPro (not the real packages): plain components
// holding the values that the plug-in reads and writes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { public BaseEventData(EventSystem es) { } }
    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Vector2 scrollDelta;
        public PointerEventData(EventSystem es) : base(es) { }
    }
    public struct RaycastResult { public GameObject gameObject; }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>Stand-in only: what lies under the pointer, topmost first, as the caller sets it.</summary>
        public readonly List<GameObject> objectsUnderPointer = new List<GameObject>();
        public GameObject currentSelectedGameObject { get; private set; }
        private void Awake() { if (current == null) current = this; }
        /// <summary>
        /// This stub only records the object. Unity's EventSystem also sends deselect and select
        /// events to the old and new objects, which this stub never does.
        /// </summary>
        public void SetSelectedGameObject(GameObject go) { currentSelectedGameObject = go; }
        /// <summary>
        /// Returns the caller-filled objectsUnderPointer in list order, skipping null and inactive
        /// objects, and ignores the event's position. Unity instead asks its registered raycasters
        /// and sorts their hits.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var go in objectsUnderPointer)
                if (go != null && go.activeInHierarchy) raycastResults.Add(new RaycastResult { gameObject = go });
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual void SetAllDirty() { }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }
    public class RectMask2D : UIBehaviour { }
    public class Mask : UIBehaviour { }
    public abstract class LayoutGroup : UIBehaviour { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class LayoutElement : UIBehaviour
    {
        public float minHeight = -1, preferredHeight = -1, flexibleHeight = -1, minWidth = -1, preferredWidth = -1;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public int numberOfSteps;
        public float value;
        public RectTransform handleRect;
    }

    /// <summary>Scroll position lives in content.anchoredPosition; normalized values derive from it.</summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content;
        public RectTransform viewport;
        public bool vertical = true, horizontal;
        public MovementType movementType = MovementType.Elastic;

        private float RangeY => content.rect.height - (viewport != null ? viewport.rect.height : 0f);
        private float RangeX => content.rect.width - (viewport != null ? viewport.rect.width : 0f);
        /// <summary>
        /// Both normalized positions come only from content.anchoredPosition and the rect sizes,
        /// with no bounds or pivots, unlike Unity. For example, content 1000 high in a 600 viewport
        /// at y 100 gives 1 - 100/400 = 0.75.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => RangeY <= 0f ? 0f : 1f - content.anchoredPosition.y / RangeY;
            set { if (RangeY > 0f) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * RangeY); }
        }
        public float horizontalNormalizedPosition
        {
            get => RangeX <= 0f ? 0f : -content.anchoredPosition.x / RangeX;
            set { if (RangeX > 0f) content.anchoredPosition = new Vector2(-value * RangeX, content.anchoredPosition.y); }
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left, Center }
    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public int maxVisibleCharacters = 99999;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IScrollHandler, ISelectHandler, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        private string m_Text = "";
        private int m_CharacterLimit;
        private int m_LineLimit;
        private bool m_RichText = true;
        public TMP_Text textComponent;
        public RectTransform textViewport;
        public Scrollbar verticalScrollbar;
        public LineType lineType;

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
                m_Text = v;
                UpdateLabel();
            }
        }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = value; }
        public int lineLimit { get => m_LineLimit; set => m_LineLimit = value; }
        public bool richText { get => m_RichText; set => m_RichText = value; }

        /// <summary>
        /// Empty in this stub, whereas Unity's TMP_InputField starts editing when selected and ends
        /// editing when deselected.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        /// <summary>The wheel moves the vertical scroll bar, one tenth per notch.</summary>
        public virtual void OnScroll(PointerEventData eventData)
        {
            if (verticalScrollbar != null) verticalScrollbar.value = Mathf.Clamp01(verticalScrollbar.value + eventData.scrollDelta.y * 0.1f);
        }

        private void UpdateLabel()
        {
            if (textComponent != null) { textComponent.richText = m_RichText; textComponent.text = m_Text; }
        }
    }
}
