using System;
using UnityEngine;
using UnityEngine.UI;

namespace StarSystemExplorer
{
    /// <summary>
    /// Puts one uGUI button labelled Explorer into the game's low UI group once a game runs.
    /// Clicking it calls the toggle callback, the same path as the toggle key, and the button is
    /// shown only while the game menu is active. Dispose removes it.
    /// </summary>
    public sealed class ExplorerLauncher : IDisposable
    {
        private readonly Action onToggle;
        private readonly Action<string> report;
        private GameObject buttonObject;

        public ExplorerLauncher(Action onToggle, Action<string> report)
        {
            this.onToggle = onToggle;
            this.report = report;
        }

        /// <summary>
        /// Creates the button under lowGroup when it is missing, for example after the game UI was
        /// rebuilt, and shows it while the game menu is active. Without a menu or group it waits.
        /// </summary>
        public void Update(UIGameMenu gameMenu, Transform lowGroup)
        {
            if (gameMenu == null || lowGroup == null) return;

            if (buttonObject == null)
            {
                CreateButton(lowGroup);
            }

            bool show = gameMenu.active;
            if (buttonObject.activeSelf != show)
            {
                buttonObject.SetActive(show);
            }
        }

        /// <summary>
        /// Builds a 110 by 32 px button in the bottom-left corner of the group: an Image that takes
        /// the clicks and a centered Text child.
        /// </summary>
        private void CreateButton(Transform lowGroup)
        {
            buttonObject = new GameObject("Star System Explorer - Launcher");
            buttonObject.transform.SetParent(lowGroup, false);

            RectTransform rect = buttonObject.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(12f, 12f);
            rect.sizeDelta = new Vector2(110f, 32f);

            Image background = buttonObject.AddComponent<Image>();
            background.color = new Color(0.14f, 0.23f, 0.38f, 0.9f);
            background.raycastTarget = true;

            Button button = buttonObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(() => onToggle());

            GameObject labelObject = new GameObject("Text");
            labelObject.transform.SetParent(buttonObject.transform, false);
            Text label = labelObject.AddComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            label.fontSize = 16;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.raycastTarget = false;
            label.text = "Explorer";

            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.sizeDelta = Vector2.zero;

            report("Explorer launcher button added to the game UI.");
        }

        public void Dispose()
        {
            if (buttonObject != null)
            {
                UnityEngine.Object.Destroy(buttonObject);
            }

            buttonObject = null;
        }
    }
}
