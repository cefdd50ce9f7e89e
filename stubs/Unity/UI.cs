// Stand-in for the game engine's UI (UnityEngine.UI, UnityEngine.Events): graphics, legacy texts, buttons and the
// layout components. No layout engine and no renderer: the components hold their settings, buttons run their
// listeners when clicked, and a legacy text shows the text it stores.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class UIBehaviour : MonoBehaviour { }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = new Color(1, 1, 1);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        // No renderer to fade: the colour is what would be drawn.
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    // The legacy text: what it stores is what it shows.
    public class Text : MaskableGraphic
    {
        protected string m_Text = "";

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_Text;
            [MethodImpl(MethodImplOptions.NoInlining)] set => m_Text = value ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }

    public class InputField : Selectable { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float colorMultiplier;
    }

    public class Selectable : UIBehaviour
    {
        /// <summary>
        /// This starts as an all-zero block, multiplier included, whereas Unity's Selectable starts
        /// from ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public void OnPointerClick() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class Outline : Shadow { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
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

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public class RectMask2D : UIBehaviour { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        /// <summary>
        /// These start as Unrestricted and 0 here, while Unity's ScrollRect defaults to Elastic and
        /// a sensitivity of 1.
        /// </summary>
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
    }

    public static class LayoutRebuilder
    {
        // No layout engine: rects keep the sizes they were given.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
