// Stand-in for Unity's UI, events and event system: the controls hold their values and call their
// listeners when set, or when the host clicks them; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public Canvas rootCanvas { get { Canvas root = this; for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) root = c; } return root; } }
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unlike Unity, which gives null for a shader it can't find, this stub always returns a
        /// new Shader carrying the given name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity projects the point through the camera; this stub returns the world position
        /// unchanged.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> calls = new List<Action>();
        public void AddListener(Action call) { calls.Add(call); }
        public void RemoveListener(Action call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { foreach (Action call in calls.ToList()) call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> calls = new List<Action<T>>();
        public void AddListener(Action<T> call) { calls.Add(call); }
        public void RemoveListener(Action<T> call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke(T value) { foreach (Action<T> call in calls.ToList()) call(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData
    {
        public GameObject selectedObject { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int clickCount { get; set; } = 1;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : Behaviour
    {
        private static EventSystem shared;
        /// <summary>
        /// Unity gives null when no event system is active; this stub creates one on a new
        /// GameObject at first read.
        /// </summary>
        public static EventSystem current { get => shared ?? (shared = new GameObject("EventSystem").AddComponent<EventSystem>()); set => shared = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
        public bool useGraphicAlpha { get; set; } = true;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A click, as the event system sends it; a button that can't be used ignores it.</summary>
        public void OnPointerClick(PointerEventData eventData) { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { on = value; }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float current;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        /// <summary>
        /// Unity also rounds the clamped value when wholeNumbers is set; this stub only clamps, so
        /// with min 0 and max 10, setting 3.6 stores 3.6 rather than 4.
        /// </summary>
        public float value { get => current; set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == current) return; current = v; onValueChanged.Invoke(v); } }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        /// <summary>
        /// Unity clamps a scrollbar's value to 0 to 1 and reports changes through its
        /// onValueChanged; here it is a plain property with no event.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
    }

    public class RectMask2D : Behaviour { public Vector4 padding { get; set; } }

    public abstract class LayoutGroup : Behaviour { }

    public abstract class BaseMeshEffect : Behaviour { }

    public static class LayoutUtility
    {
        /// <summary>The sum of the preferred heights of a rect's active layout children.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            float height = 0f;
            foreach (Transform child in rect)
            {
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (child.gameObject.activeSelf && element != null) height += Mathf.Max(element.preferredHeight, element.minHeight);
            }
            return height;
        }
    }
    public class Mask : Behaviour { public bool showMaskGraphic { get; set; } = true; }
    public class GraphicRaycaster : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; set; }
    }
}
