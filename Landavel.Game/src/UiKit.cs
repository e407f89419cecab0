/*
 * Creates uGUI objects from code for the game's screens: rectangles, boxes, labels, icons, buttons
 * and progress bars. Rounded corners come from sprites that Rounded draws pixel by pixel and
 * caches per UiKit instance. Box, Button and Bar then nine-slice these sprites to any size. Fill
 * and Pin are static layout helpers that return the RectTransform so calls can be chained. Every
 * button built here raises the static Clicked hook before its own handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landavel.Game {
    /// <summary>
    /// 게임 GUI 전체가 공유하는 UI 팔레트.
    /// 창을 둥글게 하는 건 픽셀 셰이더가 아니라 Image.Type.Sliced 9분할 스프라이트다:
    /// 코드로 한 번 그려 캐시하고, 에셋 한 장 없이 어떤 색·크기에도 적용된다.
    /// 안티앨리어싱은 픽셀당 부드러운 가장자리 추정.
    /// </summary>
    public class UiKit {
        /// <summary>
        /// Keyed by radius and both RGBA colours. Entries are never removed, so each distinct
        /// combination keeps one texture for the life of the instance.
        /// </summary>
        readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        readonly Font font;
        /// <summary>어떤 UiKit 버튼이 눌리든 불린다.</summary>
        public static Action Clicked;

        public UiKit(Font font) {
            this.font = font;
        }

        /// <summary>
        /// bottom defaults to top, giving a solid colour. Texture row 0 is the bottom row, so the
        /// Lerp runs from the bottom colour at y = 0 to the top colour at the last row.
        /// </summary>
        public Sprite Rounded(int radius, Color? top = null, Color? bottom = null) {
            var a = top ?? Color.white;
            var b = bottom ?? a;
            var key = radius + "/" + ColorUtility.ToHtmlStringRGBA(a) + "/" + ColorUtility.ToHtmlStringRGBA(b);
            if (cache.TryGetValue(key, out var hit))
                return hit;
            // Adds two pixels per side beyond the corners, so radius 12 gives a 28-pixel texture.
            var size = radius * 2 + 4;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            for (var y = 0; y < size; y++) {
                for (var x = 0; x < size; x++) {
                    // dx and dy are how far the pixel centre lies past the nearest corner circle's
                    // centre on each axis. Both are positive only inside a corner square, where
                    // outside becomes the distance from that centre.
                    var dx = Mathf.Max(radius - x - 0.5f, x + 0.5f - (size - radius));
                    var dy = Mathf.Max(radius - y - 0.5f, y + 0.5f - (size - radius));
                    var outside = dx > 0 && dy > 0 ? Mathf.Sqrt(dx * dx + dy * dy) : 0;
                    var color = Color.Lerp(b, a, y / (float)(size - 1));
                    // Alpha fades over one pixel at the circle's edge. With radius 12, a pixel
                    // centre 12 units from the corner centre gets alpha 0.5, and the texture's
                    // corner pixel, about 16.3 away, gets 0.
                    color.a *= Mathf.Clamp01(radius - outside + 0.5f);
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            // A border of radius + 1 on every side keeps the corners unscaled under Sliced mode,
            // leaving a 2-pixel centre that stretches.
            var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(radius + 1, radius + 1, radius + 1, radius + 1));
            cache[key] = sprite;
            return sprite;
        }

        public RectTransform Rect(string name, Transform parent) {
            var o = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of compensating for
            // the parent's transform.
            o.transform.SetParent(parent, false);
            return (RectTransform)o.transform;
        }

        public Image Box(string name, Transform parent, Color color, int radius = 0) {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            // With a radius, the colour is baked into the sprite and the tint stays white so it
            // isn't applied twice. Without one, the Image has no sprite and is a flat tinted
            // rectangle.
            image.color = radius > 0 ? Color.white : color;
            if (radius > 0) {
                image.sprite = Rounded(radius, color);
                image.type = Image.Type.Sliced;
            }
            // Boxes ignore raycasts by default; callers that need clicks, such as LoginScreen's
            // fields, switch it back on.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Stretches r over its parent with insets in parent units: l and b move the lower-left
        /// corner inward, and rt and t move the upper-right corner inward.
        /// </summary>
        public static RectTransform Fill(RectTransform r, float l = 0, float b = 0, float rt = 0, float t = 0) {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b);
            r.offsetMax = new Vector2(-rt, -t);
            return r;
        }

        /// <summary>
        /// Anchors and pivot share one point, so (x, y) runs from that point of the parent to the
        /// same point of the child. For example, ax 0.5, ay 1 and y -160 put the child's top centre
        /// 160 units below the parent's top centre.
        /// </summary>
        public static RectTransform Pin(Transform t, float ax, float ay, float w, float h, float x = 0, float y = 0) {
            var r = (RectTransform)t;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(ax, ay);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x, y);
            return r;
        }

        public Text Label(Transform parent, string value, int size, Color color, TextAnchor anchor = TextAnchor.MiddleCenter, bool outline = false) {
            var rect = Fill(Rect("Text", parent));
            var text = rect.gameObject.AddComponent<Text>();
            text.font = font;
            text.text = value;
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            // Text neither wraps nor clips by default; callers set Wrap where they need it.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            if (outline) {
                var o = rect.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.85f);
                o.effectDistance = new Vector2(2, -2);
            }
            return text;
        }

        public Image Icon(Transform parent, string path) {
            var img = Rect("Icon", parent).gameObject.AddComponent<Image>();
            img.sprite = Resources.Load<Sprite>(path);
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        public Button Button(Transform parent, Color top, Color bottom, int radius, Action onClick) {
            var image = Rect("Button", parent).gameObject.AddComponent<Image>();
            image.sprite = Rounded(radius, top, bottom);
            image.type = Image.Type.Sliced;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            // These tints multiply the baked sprite colours, darkening the button while pressed or
            // disabled.
            colors.pressedColor = new Color(0.78f, 0.78f, 0.78f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.58f);
            button.colors = colors;
            button.onClick.AddListener(() => {
                // The shared Clicked hook fires before the button's own handler.
                Clicked?.Invoke();
                onClick();
            });
            return button;
        }

        public RectTransform Bar(Transform parent, Color back, Color fillTop, Color fillBottom,
                int radius, out Text label, int fontSize) {
            var track = Box("Bar", parent, back, radius);
            Fill(track.rectTransform);
            // 채우기 조각을 3px 안으로 넣고 잘라 그 라운드와 겹치지 않게 한다.
            var clip = Fill(Rect("Clip", track.transform), 3, 3, 3, 3);
            // RectMask2D clips the fill to the area 3 units inside the track.
            clip.gameObject.AddComponent<RectMask2D>();
            var fill = Rect("Fill", clip.transform);
            var image = fill.gameObject.AddComponent<Image>();
            // The fill's corners are 3 smaller to follow the inset, but never below radius 1.
            image.sprite = Rounded(Mathf.Max(1, radius - 3), fillTop, fillBottom);
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            fill.anchorMin = Vector2.zero;
            // With anchorMax.x at 0 the fill starts at zero width, and SetRatio later moves only
            // that anchor.
            fill.anchorMax = new Vector2(0, 1);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            // The label sits on the track outside the clip, so the mask never cuts it. Being
            // created last, it draws above the fill.
            label = Label(track.transform, "", fontSize, Color.white, TextAnchor.MiddleCenter, true);
            return fill;
        }

        /// <summary>채우기 조각의 오른쪽 끝을 비율(0~1)에 맞춘다 — 비율만 애니메이션하면 된다.</summary>
        public static void SetRatio(RectTransform fill, double ratio) {
            // Clamping keeps out-of-range ratios at empty or full. For example, 0.25 puts the
            // right edge a quarter of the way across the clip area, and 1.4 behaves as 1.
            fill.anchorMax = new Vector2(Mathf.Clamp01((float)ratio), 1);
        }
    }

    /// <summary>
    /// Holds the Submitted and Tabbed delegates that LoginScreen assigns to link its two fields.
    /// </summary>
    public class WebTextField : MonoBehaviour, IPointerClickHandler {
        public System.Action Submitted; // 엔터 → 게임별 제출
        public System.Action Tabbed;    // Tab → 다음 WebTextField로 포커스
        public void OnPointerClick(PointerEventData e) {}
        public void Open() {}
    }
}
