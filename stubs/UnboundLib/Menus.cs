// Stand-in for UnboundLib's Mods menu: menus registered by name, and the menu builders that make
// text, buttons, sliders and toggles under a menu and wire their callbacks, so that a click, a
// slide or a toggle by the host calls them. Nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        private static readonly Dictionary<string, (UnityAction open, Action<GameObject> build, GameObject parent)> Menus =
            new Dictionary<string, (UnityAction, Action<GameObject>, GameObject)>();

        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject menu, bool showInPauseMenu)
        {
            // showInPauseMenu is ignored here, and the menu is only stored for OpenMenu.
            // UnboundLib also adds a button for it to the Mods menu, and to the pause menu when
            // asked.
            Menus[name] = (buttonAction, guiAction, menu);
        }

        /// <summary>Stand-in only: opens a registered menu as a click on its name would, and
        /// returns the page its build action filled.</summary>
        public static GameObject OpenMenu(string name)
        {
            var (open, build, parent) = Menus[name];
            var page = new GameObject(name, typeof(RectTransform));
            if (parent != null) page.transform.SetParent(parent.transform, false);
            open?.Invoke();
            build(page);
            return page;
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60, bool forceUpper = true,
            Color? color = null, TMP_FontAsset font = null, Material fontMaterial = null, TextAlignmentOptions? alignmentOptions = null)
        {
            GameObject go = Make("Text", parent);
            uGUI = Label(go, text, fontSize, forceUpper);
            uGUI.color = color ?? Color.white;
            // fontMaterial is never applied in this stub, while UnboundLib sets it on the text
            // when one is given.
            if (font != null) uGUI.font = font;
            uGUI.alignment = alignmentOptions ?? TextAlignmentOptions.Center;
            return go;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction, int fontSize, bool forceUpper)
        {
            GameObject go = Make("Button", parent, typeof(Button));
            Label(Make("Text", go), text, fontSize, forceUpper);
            go.GetComponent<Button>().onClick.AddListener(onClickAction);
            return go;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
            UnityAction<float> onValueChangedAction, out Slider slider, bool wholeNumbers)
        {
            GameObject go = Make("Slider", parent, typeof(Slider));
            Label(Make("Text", go), text, fontSize, false);
            slider = go.GetComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            slider.value = defaultValue;
            slider.onValueChanged.AddListener(onValueChangedAction);
            return go;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction)
        {
            GameObject go = Make("Toggle", parent, typeof(Toggle));
            Label(Make("Text", go), text, 30, false);
            Toggle toggle = go.GetComponent<Toggle>();
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(onValueChangedAction);
            return go;
        }

        private static GameObject Make(string name, GameObject parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static TextMeshProUGUI Label(GameObject go, string text, int fontSize, bool forceUpper)
        {
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.text = forceUpper ? text.ToUpperInvariant() : text;
            label.fontSize = fontSize;
            return label;
        }
    }
}
