/*
 * Builds a login screen entirely in code on an overlay canvas: a background, a centred panel with
 * nickname and password fields, a message line, and login, register and guest buttons. Init must
 * run first, because it creates every object that Update, Submit and SetBusy later read. The login
 * and register buttons, the Enter key and the WebTextField Submitted delegates all lead to Submit.
 * Submit validates locally, sends the action through AccountClient, and passes a successful reply
 * to the onEntered callback. The busy flag, held by SetBusy while a request is running, blocks
 * further submits and all key handling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Landavel.Core;

namespace Landavel.Game {
    public class LoginScreen : MonoBehaviour {
        private readonly static Color Ink = new Color32(38, 40, 48, 255);
        private readonly static Color Paper = new Color32(247, 248, 250, 255);
        private readonly static Color Field = new Color32(232, 234, 240, 255);
        private readonly static Color Error = new Color32(200, 50, 60, 255);

        UiKit ui;
        UnityEngine.UI.InputField nickField;
        UnityEngine.UI.InputField passwordField;
        Button loginButton;
        Button registerButton;
        Button guestButton;
        RectTransform panel;
        Text message;
        bool busy;
        Action guest;
        /// <summary>
        /// Receives the server reply, plus true when the action was register rather than login.
        /// </summary>
        Action<AccountReply, bool> entered;

        /// <summary>
        /// notice fills the message line at start, or leaves it empty when null. onGuest runs from
        /// the guest button with no validation, and onEntered runs only after a successful reply.
        /// </summary>
        public void Init(string notice, Action onGuest, Action<AccountReply, bool> onEntered) {
            guest = onGuest;
            entered = onEntered;
            ui = new UiKit(Resources.Load<Font>("Fonts/Pretendard-Bold"));
            // An EventSystem is created only when the scene has none. It uses
            // InputSystemUIInputModule to match the Input System used in Update, and it is
            // parented here so it goes away with this screen.
            if (FindAnyObjectByType<EventSystem>() == null) {
                var es = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)).transform;
                es.SetParent(transform);
            }

            var canvasObject = new GameObject("Login", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform);
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            // Scaling follows height against 1920x1080, so every size below is in reference units.
            // On a 1280x720 screen everything is drawn at 720/1080 ≈ 0.67 scale, whatever the
            // width.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            var root = (RectTransform)canvasObject.transform;

            // The flat sky-coloured box is created first, so it draws beneath the background
            // image.
            UiKit.Fill(ui.Box("Sky", root, new Color32(57, 174, 245, 255)).rectTransform);
            var back = ui.Rect("Back", root).gameObject.AddComponent<Image>();
            back.sprite = Resources.Load<Sprite>("Sprites/bg/bg1");
            back.raycastTarget = false;
            // EnvelopeParent scales the image to cover the whole canvas at the sprite's aspect
            // ratio, letting the excess fall outside. It falls back to 16:9 when the sprite did
            // not load.
            back.gameObject.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            back.GetComponent<AspectRatioFitter>().aspectRatio = back.sprite != null
                ? back.sprite.rect.width / back.sprite.rect.height : 16f / 9f;

            // Pinned at the bottom centre: 260x290 units, placed 640 left of centre and 110 up.
            UiKit.Pin(ui.Icon(root, "Sprites/hero/warrior_0").rectTransform, 0.5f, 0f, 260, 290, -640, 110);

            var panelTransform = ui.Box("Panel", root, Paper, 22).transform;
            // The panel's RectTransform is kept so Update can slide it vertically. Its children
            // are pinned to its top centre with negative y offsets, stacking down to the note,
            // whose bottom lands at 678 + 80 = 758, inside the 780 height.
            panel = UiKit.Pin(panelTransform, 0.5f, 0.5f, 780, 780);
            var title = UiKit.Pin(ui.Rect("Title", panelTransform), 0.5f, 1f, 700, 100, 0, -36);
            ui.Label(title, "뽀송 키우기", 66, Ink, TextAnchor.MiddleCenter);

            // The nickname is capped at 12 characters and the password at 64; the content rules
            // are checked later in Submit.
            nickField = Input(panelTransform, "NickField", "닉네임 (한글, 영문, 숫자 2~12자)", -160, 12,
                InputField.ContentType.Standard);
            passwordField = Input(panelTransform, "PasswordField", "비밀번호 (6자 이상)", -272, 64,
                InputField.ContentType.Password);
            var nickTab = nickField.gameObject.AddComponent<WebTextField>();
            var passwordTab = passwordField.gameObject.AddComponent<WebTextField>();
            // Both fields' Submitted delegates run the same login submit as Enter, and each
            // field's Tabbed delegate points at the other field's Open.
            nickTab.Submitted = passwordTab.Submitted = () => Submit("login");
            nickTab.Tabbed = passwordTab.Open;
            passwordTab.Tabbed = nickTab.Open;

            var msg = UiKit.Pin(ui.Rect("Message", panelTransform), 0.5f, 1f, 700, 70, 0, -378);
            // Starts with the Init notice, then shows validation or server errors. Wrapping lets
            // long errors break within the 700-unit width.
            message = ui.Label(msg, notice ?? "", 25, Error, TextAnchor.MiddleCenter);
            message.horizontalOverflow = HorizontalWrapMode.Wrap;

            loginButton = ui.Button(panelTransform, new Color32(255, 180, 80, 255), new Color32(235, 110, 30, 255), 12,
                () => Submit("login"));
            UiKit.Pin(loginButton.transform, 0.5f, 1f, 340, 92, -180, -460);
            ui.Label(loginButton.transform, "로그인", 34, Color.white, TextAnchor.MiddleCenter, true);

            registerButton = ui.Button(panelTransform, new Color32(50, 205, 215, 255), new Color32(15, 150, 175, 255), 12,
                () => Submit("register"));
            UiKit.Pin(registerButton.transform, 0.5f, 1f, 340, 92, 180, -460);
            ui.Label(registerButton.transform, "계정 만들기", 34, Color.white, TextAnchor.MiddleCenter, true);

            // Guest goes straight to the callback, bypassing Submit, so there is no validation or
            // request. It is guarded only by the button being disabled while busy.
            guestButton = ui.Button(panelTransform, new Color32(120, 125, 140, 255), new Color32(85, 90, 105, 255), 12,
                () => guest());
            UiKit.Pin(guestButton.transform, 0.5f, 1f, 700, 92, 0, -574);
            ui.Label(guestButton.transform, "게스트로 시작", 34, Color.white, TextAnchor.MiddleCenter, true);

            var note = UiKit.Pin(ui.Rect("Note", panelTransform), 0.5f, 1f, 700, 80, 0, -678);
            var hint = ui.Label(note, "게스트 진행은 이 기기에만 저장돼요. 계정을 만들면 지금까지의 게스트 진행을 그대로 옮겨요.",
                24, new Color32(100, 104, 115, 255), TextAnchor.MiddleCenter);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        /// <summary>
        /// Builds one rounded field. The box is made a raycast target again, because Box turns that
        /// off, so taps reach the InputField. The value label is created after the placeholder, so
        /// it draws above it in the shared inset area.
        /// </summary>
        InputField Input(Transform parent, string name, string hint, float y, int limit, InputField.ContentType type) {
            var box = ui.Box(name, parent, Field, 12);
            box.raycastTarget = true;
            UiKit.Pin(box.rectTransform, 0.5f, 1f, 700, 96, 0, y);
            var textArea = UiKit.Fill(ui.Rect("Area", box.transform), 24, 6, 24, 6);
            var placeholder = ui.Label(textArea, hint, 28, new Color32(120, 124, 135, 255), TextAnchor.MiddleLeft);
            var value = ui.Label(textArea, "", 32, Ink, TextAnchor.MiddleLeft);
            // Rich text is off, so typed angle brackets show as entered instead of being parsed as
            // tags.
            value.supportRichText = false;
            var field = box.gameObject.AddComponent<InputField>();
            field.targetGraphic = box;
            field.textComponent = value;
            field.placeholder = placeholder;
            field.characterLimit = limit;
            field.contentType = type;
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }

        /// <summary>
        /// Runs every frame to move the panel and handle Tab and Enter, using objects that only
        /// Init creates.
        /// </summary>
        void Update() {
            float target = 0;
            // On native mobile builds only, the panel lifts while a field has focus: 240 units for
            // the nickname, 350 for the password, and back to 0 otherwise.
            if (Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer) {
                if (nickField.isFocused)
                    target = 240;
                else if (passwordField.isFocused)
                    target = 350;
            }
            var current = panel.anchoredPosition;
            // Moves at 3000 units per second of unscaled time. A lift to 350 takes about 0.12 s,
            // and the motion still runs when Time.timeScale is 0.
            panel.anchoredPosition = new Vector2(current.x, Mathf.MoveTowards(current.y, target, 3000 * Time.unscaledDeltaTime));

            var keyboard = Keyboard.current;
            // With no keyboard device, or while a request is in flight, all key handling is
            // skipped.
            if (keyboard == null || busy)
                return;
            if (keyboard.tabKey.wasPressedThisFrame) {
                // Explicit 포커스 이동으로, Unity 자체의 Tab 네비게이션에 맡기지 않습니다.
                if (nickField.isFocused)
                    passwordField.ActivateInputField();
                else
                    nickField.ActivateInputField();
            } else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) {
                // Enter submits only when at least one field has text, so an empty form shows no
                // error; Submit still validates both fields.
                if (nickField.text.Length > 0 || passwordField.text.Length > 0)
                    Submit("login");
            }
        }

        /// <summary>
        /// action goes unchanged to AccountClient.Call. The buttons pass login or register, while
        /// Enter and the field delegates always pass login.
        /// </summary>
        void Submit(string action) {
            if (busy)
                return;
            // Only the nickname is trimmed; the password is checked and sent exactly as typed.
            var nick = nickField.text.Trim();
            var password = passwordField.text;
            // The ?? chain checks the password only after the nickname passes, so at most one
            // error shows at a time.
            var error = Core.Account.CheckNick(nick) ?? Core.Account.CheckPassword(password);
            if (error != null) {
                message.text = error;
                return;
            }
            // Busy is set before the coroutine starts and cleared first in the reply callback, so
            // repeated clicks or Enter presses during a request are ignored.
            SetBusy(true);
            message.text = "";
            StartCoroutine(AccountClient.Call(action, new Dictionary<string, string> {
                ["nick"] = nick,
                ["password"] = password
            }, reply => {
                SetBusy(false);
                // The flag passed to entered is true only when this request was register.
                if (reply.ok)
                    entered(reply, action == "register");
                else
                    message.text = reply.error;
            }));
        }

        void SetBusy(bool value) {
            busy = value;
            // Only the buttons are disabled. The fields stay editable, which is why Update and
            // Submit check busy themselves.
            loginButton.interactable = registerButton.interactable = guestButton.interactable = !value;
        }
    }
}
