using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    // a text box drawn on its own UI canvas, shown for as long as it is drawn every frame
    internal sealed class TextBox
    {
        // the size of the text
        public const float FontSize = 18f;

        // the box behind the text; IMGUI's default box texture. Null - there is no box to
        // borrow - falls back to a flat one.
        private static Sprite _boxSprite;
        /// <summary>
        /// Set once BoxSprite has looked, so a missing IMGUI box is looked for only once and a null
        /// sprite is kept rather than searched again.
        /// </summary>
        private static bool _lookedForBox;

        // a left-aligned one for the little box, a centered one for the warning
        public TextBox(string name, TextAlignmentOptions alignment)
        {
            _name = name;
            _alignment = alignment;
        }

        private readonly string _name;
        private readonly TextAlignmentOptions _alignment;

        private GameObject _root;
        private RectTransform _box;
        private TextMeshProUGUI _text;

        // the last size measured, so something measured every frame isn't measured again
        // every frame
        private string _measured;
        /// <summary>
        /// The font is part of the cache key because the same text measures differently once the
        /// name tag font replaces TMP's default.
        /// </summary>
        private TMP_FontAsset _measuredFont;
        private Vector2 _measuredSize;

        // the name tags' font, when the game has been loaded long enough to be asked
        public TMP_FontAsset Font { get; set; }

        // the size this box comes out at for `text`, padding included, rounded up to whole pixels
        public Vector2 Measure(string text)
        {
            Prepare();
            if (text != _measured || _text.font != _measuredFont)
            {
                // Measured with the label's current font and size, so Prepare must run first or a
                // newly built label would not exist yet.
                var size = _text.GetPreferredValues(text);
                // Each axis is rounded up before padding is added, so "Hi" measuring 17.3 by 21.6
                // becomes 18+24 = 42 wide and 22+20 = 42 high.
                _measuredSize = new Vector2(Mathf.Ceil(size.x) + Padding.horizontal, Mathf.Ceil(size.y) + Padding.vertical);
                _measured = text;
                _measuredFont = _text.font;
            }
            return _measuredSize;
        }

        // the edges are drawn where they are given, so a box drawn here lands exactly there
        public void Draw(Rect rect, string text)
        {
            Prepare();
            // Assigned only on a change, because setting TMP text marks it dirty and it would be
            // laid out again every frame.
            if (_text.text != text)
            {
                _text.text = text;
            }
            // The rect's y runs down the screen and the box is anchored at the canvas's top-left,
            // so y is negated to run down from the top.
            _box.anchoredPosition = new Vector2(rect.x, -rect.y);
            _box.sizeDelta = rect.size;
            // LateUpdate compares against this to decide whether the box was drawn this frame or
            // the one before.
            _drawnFrame = Time.frameCount;
        }

        /// <summary>
        /// Far enough in the past that a box never drawn counts as not drawn on frame zero and the
        /// frames after it.
        /// </summary>
        private int _drawnFrame = -100;

        // once a frame, after everything has been drawn. A box drawn this frame stays up, one
        // that wasn't goes, and so does the canvas while the panels are hidden
        public void LateUpdate()
        {
            if (_root == null)
            {
                return;
            }
            // A gap of at most one frame is allowed, so a box drawn in OnGUI or Update still
            // counts when LateUpdate runs before the next draw.
            var show = Time.frameCount - _drawnFrame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != show)
            {
                _root.SetActive(show);
            }
        }

        public void Destroy()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
        }

        // the canvas the first time; the game's font (taken from its name tags) as soon as it
        // has any, otherwise TMP's own default font
        private void Prepare()
        {
            if (_root == null)
            {
                Build();
            }
            // A font set on the box is used first; otherwise the name tag font, which may still be
            // null early in loading and leaves TMP's default in place.
            var font = Font != null ? Font : PlayerNames.NameTagFont();
            if (font != null && _text.font != font)
            {
                _text.font = font;
            }
            // building leaves the canvas off, to keep its first layout from being drawn anywhere
            if (!_root.activeSelf && !PanelStack.Hidden)
            {
                _root.SetActive(true);
            }
        }

        private void Build()
        {
            _root = new GameObject("OnTogetherMods " + _name);
            // The canvas outlives scene loads, so Destroy is the only thing that removes it.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // high up the sorting order, so it is drawn over the game's own canvases
            canvas.sortingOrder = 32766;

            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With a match value of 1 only height is scaled, so at 1440 pixels high every size
            // here is drawn 1.33 times larger, whatever the width.
            scaler.matchWidthOrHeight = 1;

            var boxObject = new GameObject("Box", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            boxObject.transform.SetParent(_root.transform, false);
            _box = (RectTransform)boxObject.transform;
            // the top-left corner, because the rect a box is drawn at has y running down and
            // a UI canvas's y runs up
            _box.pivot = _box.anchorMin = _box.anchorMax = new Vector2(0, 1);
            var background = boxObject.GetComponent<Image>();
            background.raycastTarget = false;
            var sprite = BoxSprite();
            if (sprite != null)
            {
                background.sprite = sprite;
                background.type = Image.Type.Sliced;
            }
            else
            {
                // Without the sprite, a translucent black panel is drawn instead.
                background.color = new Color(0, 0, 0, 0.65f);
            }

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer));
            textObject.transform.SetParent(boxObject.transform, false);
            var textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text fills the box minus the padding, which Measure adds back on, so a measured
            // size holds its text exactly.
            textRect.offsetMin = new Vector2(Padding.left, Padding.bottom);
            textRect.offsetMax = new Vector2(-Padding.right, -Padding.top);

            _text = textObject.AddComponent<TextMeshProUGUI>();
            _text.raycastTarget = false;
            _text.richText = true;
            _text.fontSize = FontSize;
            _text.color = Color.white;
            _text.alignment = _alignment;
            // No wrapping, so the width Measure reports is the whole line and Draw's rect never
            // folds it.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;

            // Prepare shows the canvas the first time it is drawn, unless the panels are hidden.
            _root.SetActive(false);
        }

        private static Sprite BoxSprite()
        {
            if (!_lookedForBox)
            {
                _lookedForBox = true;
                // GUI.skin's `box` is the texture an IMGUI box draws
                GUIStyle style;
                try
                {
                    style = GUI.skin.box;
                }
                catch (ArgumentException)
                {
                    // Unity lets the skin be read only inside OnGUI, so a box first drawn or measured
                    // from Update goes without the texture, and the next one built looks again.
                    _lookedForBox = false;
                    return null;
                }
                // A skin without a background texture leaves the sprite null, and Build falls back
                // to a flat colour.
                var texture = style.normal.background;
                if (texture != null)
                {
                    var border = style.border;
                    // centred, and 100 pixels to a Unity unit
                    _boxSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect,
                        // left, bottom, right, top, the order a sprite's border is read in
                        new Vector4(border.left, border.bottom, border.right, border.top));
                }
            }
            return _boxSprite;
        }

        // the space between the box's edges and its text, in pixels
        private static readonly RectOffset Padding = new RectOffset(12, 12, 10, 10);
    }
}
