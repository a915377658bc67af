// Stand-in for the game's custom level handling (CampaignHandler, SaveCampaignSettings, CampaignPlayerDataHolder, LevelType, CustomContentFilePaths), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS.GameMode;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Landfall.TABS.Workshop
{
    public enum LevelType
    {
        Battle
    }

    // Where custom levels live: <FilePathLayout>/<guid>/<guid><ending>. The Host points FilePathLayout at the run's own folder.
    public static partial class CustomContentFilePaths
    {
        public static string FilePathLayout;
        public static string FileEndingBattle = ".battle";
        public static string FileEndingLayout = ".layout";
    }

    // Which sides' layouts a save keeps.
    public partial class SaveCampaignSettings
    {
        public bool SaveRed = true;
        public bool SaveBlue = true;
    }

    // The level being played.
    public static partial class CampaignPlayerDataHolder
    {
        private static TABSCampaignLevelAsset s_currentLevel;

        public static TABSCampaignLevelAsset GetCurrentLevel()
        {
            return s_currentLevel;
        }

        public static void SetCurrentLevel(TABSCampaignLevelAsset level)
        {
            s_currentLevel = level;
        }
    }

    // Saves, reads and lays out custom levels; the game's two-team (Red/Blue) version.
    public static partial class CampaignHandler
    {
        // Level files are JSON of every field, as the engine serialises (no properties).
        private static readonly JsonSerializerSettings s_fileSettings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnlyResolver(),
            Formatting = Formatting.Indented
        };

        // A new level asset from the current scene: the kept sides' layouts and the scene settings.
        public static TABSCampaignLevelAsset CreateCampaignLevelAsset(string fileName, SaveCampaignSettings settings, DatabaseID useThisGuid)
        {
            var layouts = ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts;
            return new TABSCampaignLevelAsset(useThisGuid == default(DatabaseID) ? DatabaseID.NewID() : useThisGuid, fileName)
            {
                RedUnits = settings.SaveRed ? layouts.GetTeamLayout(Team.Red).ToArray() : new TABSCampaignLevelAsset.TABSLayoutUnit[0],
                BlueUnits = settings.SaveBlue ? layouts.GetTeamLayout(Team.Blue).ToArray() : new TABSCampaignLevelAsset.TABSLayoutUnit[0],
                SceneSettings = SceneSettings.SerializedSettings
            };
        }

        // Saves the current scene as a new level file and returns its asset.
        public static TABSCampaignLevelAsset SaveLayout(string fileName, SaveCampaignSettings settings, bool temp, DatabaseID useThisGuid, TABSCampaignLevelAsset loadedAsset, Action<bool> doneCallback)
        {
            TABSCampaignLevelAsset asset = CreateCampaignLevelAsset(fileName, settings, useThisGuid);
            string folder = Path.Combine(CustomContentFilePaths.FilePathLayout, temp ? "Temp" : "", asset.Entity.GUID.ToString());
            asset.FilePath = Path.Combine(folder, asset.Entity.GUID + CustomContentFilePaths.FileEndingBattle);
            asset.IconPath = Path.Combine(folder, asset.Entity.GUID + ".png");
            bool saved = WriteLevel(asset.FilePath, asset.SerializeCampaignLevel(null));
            doneCallback?.Invoke(saved);
            return asset;
        }

        // Saves the current scene over a loaded level's file.
        public static void OverwriteLayout(TABSCampaignLevelAsset campaignLevelAsset, Action<bool> doneCallback)
        {
            TABSCampaignLevelAsset fresh = CreateCampaignLevelAsset(campaignLevelAsset.Entity.Name, new SaveCampaignSettings(), campaignLevelAsset.Entity.GUID);
            campaignLevelAsset.RedUnits = fresh.RedUnits;
            campaignLevelAsset.BlueUnits = fresh.BlueUnits;
            campaignLevelAsset.SceneSettings = fresh.SceneSettings;
            doneCallback?.Invoke(WriteLevel(campaignLevelAsset.FilePath, campaignLevelAsset.SerializeCampaignLevel(null)));
        }

        // Reads a level file; the callback gets null when it can't be read.
        public static void GetLoadedLayoutFromDisk(string path, Action<CampaignLevel> callback)
        {
            CampaignLevel level = null;
            try
            {
                level = JsonConvert.DeserializeObject<CampaignLevel>(File.ReadAllText(path), s_fileSettings);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Could not read level " + path + ": " + ex.Message);
            }
            callback?.Invoke(level);
        }

        // Lays out Red's and Blue's saved units; in the campaign the level becomes the one being played.
        public static void LoadLevel(TABSCampaignLevelAsset level, bool campaign)
        {
            if (campaign)
            {
                CampaignPlayerDataHolder.SetCurrentLevel(level);
            }
            var layouts = ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts;
            layouts.ClearTeamLayout(Team.Red, false);
            layouts.ClearTeamLayout(Team.Blue, false);
            layouts.SetTeamLayout(Team.Red, level.RedUnits);
            layouts.SetTeamLayout(Team.Blue, level.BlueUnits);
        }

        // Takes over the level's team line and win conditions into the scene.
        public static void ApplySceneData(TABSCampaignLevelAsset level, bool campaign)
        {
            if (level.SceneSettings == null)
            {
                return;
            }
            if (SceneSettings.Instance != null)
            {
                SceneSettings.Instance.Apply(level.SceneSettings);
            }
            if (level.SceneSettings.WinEvaluators != null)
            {
                ServiceLocator.GetService<GameModeService>().CurrentGameMode.WinConditionPropagator.InjectWinConditionEvaluators(level.SceneSettings.WinEvaluators);
            }
        }

        private static bool WriteLevel(string path, CampaignLevel level)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(level, s_fileSettings));
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Could not save level " + path + ": " + ex.Message);
                return false;
            }
        }

        private sealed class FieldsOnlyResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }
    }
}
