// Stand-in for the game's placement scene (brush, deployment zones, unit blueprints), its settings, its Steam
// achievements and the shaders it ships, written from the plug-in's calls.
using Landfall.TABC;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Game
    {
        public static UnitPlacementBrush Brush;
        public static UnitBlueprint Farmer;
        public static UnitBlueprint Archer;
        /// <summary>The Red and Blue unit materials (the unit shader carries _Color, _MainTex and the tint a defeat fades).</summary>
        public static Material RedUnitMaterial;
        public static Material BlueUnitMaterial;
        public static TeamColorPaletteData Palette;
        public static GlobalSettingsHandler Settings;
        public static SteamTabsAchievements Achievements;

        static partial void BuildPlacement()
        {
            Shader.Register("Standard", "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_MetallicGlossMap",
                "_EmissionColor", "_SrcBlend", "_DstBlend", "_Mode");
            Shader unitShader = Shader.Register("Custom/Unit", "_Color", "_MainTex", "_TintColor", "_TintLerp");
            RedUnitMaterial = new Material(unitShader) { name = "UnitRed", color = new Color(0.8f, 0.2f, 0.2f, 1f) };
            BlueUnitMaterial = new Material(unitShader) { name = "UnitBlue", color = new Color(0.2f, 0.3f, 0.8f, 1f) };
            Palette = new TeamColorPaletteData { m_materialRed = RedUnitMaterial, m_materialBlue = BlueUnitMaterial };

            Settings = AddService<GlobalSettingsHandler>();
            Settings.AddSetting("GAMEPLAY_FLIP_COLORS", 0);
            Achievements = new SteamTabsAchievements();

            Brush = new GameObject("UnitPlacementBrush").AddComponent<UnitPlacementBrush>();
            Brush.DeploymentZones.Add(new DeploymentZone
            {
                Team = Team.Red, Min = new Vector3(-30f, 0f, -20f), Max = new Vector3(-5f, 0f, 20f), Facing = Quaternion.Euler(0f, 90f, 0f)
            });
            Brush.DeploymentZones.Add(new DeploymentZone
            {
                Team = Team.Blue, Min = new Vector3(5f, 0f, -20f), Max = new Vector3(30f, 0f, 20f), Facing = Quaternion.Euler(0f, -90f, 0f)
            });
            // The ground the brush hovers.
            Brush.HoveredObject = new GameObject("Ground");

            Farmer = NewBlueprint(1, "Farmer", 70);
            Archer = NewBlueprint(2, "Archer", 140);
            Brush.SelectedBlueprint = Farmer;
        }

        /// <summary>A blueprint whose unit has its data, a team-coloured body and a health bar.</summary>
        private static UnitBlueprint NewBlueprint(int id, string name, uint cost)
        {
            var unitBase = new GameObject(name);
            unitBase.SetActive(false);
            unitBase.AddComponent<Unit>();
            unitBase.AddComponent<DataHandler>();
            TeamColor teamColor = unitBase.AddComponent<TeamColor>();
            teamColor.redMaterial = RedUnitMaterial;
            teamColor.blueMaterial = BlueUnitMaterial;
            var body = new GameObject("Body");
            body.transform.SetParent(unitBase.transform, false);
            body.AddComponent<Renderer>();
            var unitUI = new GameObject("UnitUI", typeof(RectTransform));
            unitUI.transform.SetParent(unitBase.transform, false);
            var healthBar = new GameObject("HealthBar", typeof(RectTransform));
            healthBar.transform.SetParent(unitUI.transform, false);
            unitUI.AddComponent<TABCUnitUI>().m_HealthBar = healthBar.AddComponent<Image>();
            return new UnitBlueprint { Entity = new DatabaseEntity(new DatabaseID(0, id), name), Cost = cost, UnitBase = unitBase };
        }
    }
}
