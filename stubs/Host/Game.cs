// Stand-in for the game's start and BepInEx's loader, written from the plug-in's calls: it builds the scene
// the plug-in looks for, loads the plug-in class by its [BepInPlugin] attribute and runs frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Landfall.TABS.GameState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Game
    {
        /// <summary>The object that holds the game's services (ServiceLocator.GetService finds them here).</summary>
        public static GameObject Services;
        public static Canvas Canvas;
        /// <summary>The additional-settings button container the plug-in adds its "Teams" button to.</summary>
        public static Transform ButtonContainer;
        private static BaseUnityPlugin s_plugin;

        public static void Boot(Localizer.Language language = Localizer.Language.English)
        {
            if (s_plugin != null)
                return;
            Localizer.SetLanguage(language);
            BuildCore();
            BuildGame();
            BuildPlacement();
            BuildWinConditions();
            BuildCampaign();
            BuildAI();
            s_plugin = LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MultiTeam.dll"));
            // The plug-in waits for the ServiceLocator and half a second of real time, then the team menu
            // waits another half second: two seconds of frames cover both.
            Frames.RunSeconds(2f);
        }

        /// <summary>Loads the plug-in class as BepInEx does: the BaseUnityPlugin with a [BepInPlugin] attribute.</summary>
        private static BaseUnityPlugin LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(type);
        }

        private static void BuildCore()
        {
            Services = new GameObject("ServiceLocator");
            Services.AddComponent<ServiceLocator>();
            AddService<GameStateManager>();

            var canvasObject = new GameObject("ScreenCanvas", typeof(RectTransform));
            Canvas = canvasObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            var consoleUI = new GameObject("ConsoleGameUI", typeof(RectTransform));
            consoleUI.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform parent = consoleUI.transform;
            foreach (string name in new[] { "TitleSafe", "TitleSafeScale", "AdditionalSettingsUIPanel", "SlidableContent", "ButtonContainer" })
                parent = NewUI(name, parent).transform;
            ButtonContainer = parent;
            NewUI("Header", ButtonContainer);
            GameObject winConditions = NewUI("WinConditions", ButtonContainer);
            winConditions.AddComponent<Image>();
            winConditions.AddComponent<Button>();
            NewUI("Icon", winConditions.transform).AddComponent<Image>();
            GameObject label = NewUI("Text", winConditions.transform);
            label.AddComponent<TextMeshProUGUI>().text = "Win Conditions";
            label.AddComponent<LocalizeText>();
        }

        /// <summary>Adds a service component under the ServiceLocator object.</summary>
        public static T AddService<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(Services.transform, false);
            return go.AddComponent<T>();
        }

        private static GameObject NewUI(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        static partial void BuildGame();
        static partial void BuildPlacement();
        static partial void BuildWinConditions();
        static partial void BuildCampaign();
        static partial void BuildAI();
    }
}
