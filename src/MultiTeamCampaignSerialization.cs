/*
 * Harmony patches that let saved battle levels keep teams beyond Red and Blue, together with each
 * team's colour, alpha, emission, name, unit layout and the level's win conditions. On save, the
 * asset-creation postfix snapshots every team layout that has units into a cache keyed by the
 * level's GUID. The serialize postfix then turns that snapshot into hand-built JSON plus a Base64
 * win-condition blob and wraps both around the level's IconPath string; overwriting an existing
 * file also writes a binary .multiteam sidecar beside it. On load, the deserialize prefix strips
 * the wrapper off IconPath before the game reads it, and the postfix registers the teams and
 * rebuilds scene settings, falling back to a legacy BattleDescription tag or the sidecar. The
 * level-load, scene-data and placement-state postfixes then push the cached non-Red/Blue layouts
 * into the live game mode, so the prefix must run before its postfix and the cache must be filled
 * before the scene patches read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using Landfall.TABS.WinConditions;
using DM;
using TFBGames;

namespace Mod_Name
{
    /// <summary>
    /// 多队伍战役序列化/反序列化补丁
    /// 支持保存和加载包含多个队伍的自定义场景
    /// </summary>
    static class MultiTeamCampaignSerialization
    {
        // 存储CampaignLevel对象到文件路径的映射（用于后续保存）
        private static Dictionary<CampaignLevel, string> s_campaignLevelFilePathMap = new Dictionary<CampaignLevel, string>();
        
        // 存储文件路径到扩展数据的映射（用于编辑模式重复保存）
        private static Dictionary<string, ExtendedCampaignData> s_filePathToExtendedData = new Dictionary<string, ExtendedCampaignData>();
        
        // 存储原始IconPath（用于提取扩展数据）
        private static Dictionary<CampaignLevel, string> s_originalIconPaths = new Dictionary<CampaignLevel, string>();
        
        // 临时存储反序列化后的扩展数据（在DeserializeCampaignLevel的前缀补丁中处理，在后缀补丁中使用）
        private static Dictionary<CampaignLevel, ExtendedCampaignData> s_deserializedExtendedData = new Dictionary<CampaignLevel, ExtendedCampaignData>();
        
        // 序列化时临时存储队伍材质信息（用于保存）
        [System.Serializable]
        public class SerializedTeamData
        {
            /// <summary>
            /// Per-team colour channels, alpha, emission and name, with no units.
            /// SerializeTeamMaterials fills it from the team menu, and DeserializeTeamMaterials
            /// registers teams from it or queues it in s_pendingTeamMaterials until the menu
            /// exists.
            /// </summary>
            public int TeamID;
            public string TeamName;
            public float ColorR;
            public float ColorG;
            public float ColorB;
            public float Alpha;
            public float Emission;
        }
        
        // 反序列化时临时存储队伍材质信息（如果TeamMenuUI.Instance还未初始化）
        private static List<SerializedTeamData> s_pendingTeamMaterials = new List<SerializedTeamData>();

        /// <summary>
        /// 应用补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // All registrations share one try, so an exception while patching one target stops
            // every later target from being patched, while a target that GetMethod cannot find is
            // only skipped. Harmony binds patch parameters by name (__result for the return value,
            // __instance for the object, or the patched method's own parameter names), so the
            // postfix signatures below must keep exactly those names.
            try
            {
                UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 正在应用多队伍战役序列化补丁...");
                // This ID tags every patch made through this instance, which keeps them apart from
                // patches other code places on the same methods.
                var harmony = new Harmony("Mod_Name.MultiTeamCampaignSerialization");

                // 补丁CampaignHandler.CreateCampaignLevelAsset（序列化）
                // 策略：在创建CampaignLevel后，存储额外的队伍信息到独立字段
                var createCampaignLevelAssetMethod = typeof(CampaignHandler).GetMethod("CreateCampaignLevelAsset", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (createCampaignLevelAssetMethod != null)
                {
                    // Postfix only: it needs the asset the original returns, and it reads the team
                    // layouts from the current game mode at that moment.
                    harmony.Patch(createCampaignLevelAssetMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignHandler_CreateCampaignLevelAsset_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignHandler.CreateCampaignLevelAsset");
                }

                // 补丁TABSCampaignLevelAsset.SerializeCampaignLevel（序列化）
                // 存储额外队伍信息（支持反射字段或临时方案）
                var serializeMethod = typeof(TABSCampaignLevelAsset).GetMethod("SerializeCampaignLevel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (serializeMethod != null)
                {
                    // SerializeCampaignLevel is looked up as an instance method, unlike the static
                    // CampaignHandler targets, so its postfix receives both the asset (__instance)
                    // and the CampaignLevel it produced (__result).
                    harmony.Patch(serializeMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(TABSCampaignLevelAsset_SerializeCampaignLevel_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 TABSCampaignLevelAsset.SerializeCampaignLevel");
                }

                // 补丁CampaignHandler.SaveLayout（保存文件后保存扩展数据）
                var saveLayoutMethod = typeof(CampaignHandler).GetMethod("SaveLayout", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (saveLayoutMethod != null)
                {
                    // The SaveLayout postfix only logs; extended data reaches disk through the
                    // IconPath text that SerializeCampaignLevel writes.
                    harmony.Patch(saveLayoutMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignHandler_SaveLayout_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignHandler.SaveLayout");
                }

                // 补丁CampaignHandler.OverwriteLayout（保存现有文件时保存扩展数据）
                var overwriteLayoutMethod = typeof(CampaignHandler).GetMethod("OverwriteLayout", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (overwriteLayoutMethod != null)
                {
                    // OverwriteLayout is the one save path here that also writes the .multiteam
                    // sidecar file next to the level.
                    harmony.Patch(overwriteLayoutMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignHandler_OverwriteLayout_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignHandler.OverwriteLayout");
                }

                // 补丁TABSCampaignLevelAsset.DeserializeCampaignLevel（反序列化）
                // 添加前缀补丁在IconPath被覆盖之前提取扩展数据
                var deserializeMethod = typeof(TABSCampaignLevelAsset).GetMethod("DeserializeCampaignLevel", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (deserializeMethod != null)
                {
                    // The only target with both a prefix and a postfix: the prefix must restore
                    // the plain IconPath before the original reads it and stash the parsed data,
                    // which the postfix then collects for the same CampaignLevel.
                    harmony.Patch(deserializeMethod,
                        prefix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(TABSCampaignLevelAsset_DeserializeCampaignLevel_Prefix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(TABSCampaignLevelAsset_DeserializeCampaignLevel_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 TABSCampaignLevelAsset.DeserializeCampaignLevel");
                }
                
                // 补丁CampaignHandler.LoadLevel（加载关卡时应用扩展队伍单位）
                var loadLevelMethod = typeof(CampaignHandler).GetMethod("LoadLevel", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (loadLevelMethod != null)
                {
                    // As a postfix it runs after the original LoadLevel has returned and fills
                    // extended team layouts from the GUID cache.
                    harmony.Patch(loadLevelMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignHandler_LoadLevel_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignHandler.LoadLevel");
                }
                
                // 补丁CampaignHandler.ApplySceneData（应用场景数据时加载/清除扩展队伍单位）
                var applySceneDataMethod = typeof(CampaignHandler).GetMethod("ApplySceneData", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (applySceneDataMethod != null)
                {
                    // ApplySceneData is where layouts left from the previous level are cleared and
                    // the current level's extended teams are chosen, differently in play mode and
                    // edit mode.
                    harmony.Patch(applySceneDataMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignHandler_ApplySceneData_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignHandler.ApplySceneData");
                }
                
                // 补丁CampaignGameMode.OnEnterPlacementState（進入部署狀態時恢復扩展队伍单位）
                var onEnterPlacementStateMethod = typeof(CampaignGameMode).GetMethod("OnEnterPlacementState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (onEnterPlacementStateMethod != null)
                {
                    // An instance method on CampaignGameMode; its postfix refills extended teams
                    // whose layouts are still empty when placement starts.
                    harmony.Patch(onEnterPlacementStateMethod,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(MultiTeamCampaignSerialization).GetMethod(nameof(CampaignGameMode_OnEnterPlacementState_Postfix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                    UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 已补丁 CampaignGameMode.OnEnterPlacementState");
                }

                UnityEngine.Debug.Log("[MultiTeamCampaignSerialization] 多队伍战役序列化补丁应用完成！");
            }
            catch (Exception ex)
            {
                // The message and stack are logged and the game continues with whichever patches
                // were registered before the failure.
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }


        // 游玩模式下从磁盘加载关卡后，从IconPath提取扩展队伍数据并应用到场景
        private sealed class LayoutLoadContext
        {
            /// <summary>
            /// Holds the level and game mode for OnLayoutLoaded, which GetLoadedLayoutFromDisk
            /// calls back, so both values are still available after the ApplySceneData postfix has
            /// returned.
            /// </summary>
            public global::Landfall.TABS.Workshop.TABSCampaignLevelAsset level;
            public global::Landfall.TABS.GameMode.BaseGameMode currentGameMode;
            /// <summary>
            /// Parses the same IconPath wrapper as the deserialize prefix, but from a copy read
            /// fresh from disk, and applies the result straight to the scene. Example: for
            /// "&lt;MULTITEAM_DATA&gt;a.png&lt;/MULTITEAM_ICON_PATH&gt;J&lt;/MULTITEAM_DATA&gt;",
            /// startIndex is 0, middleIndex is 16 + 5 = 21 and the JSON starts at 21 + 22 = 43, 16
            /// and 22 being the lengths of the start and middle tags.
            /// </summary>
            internal void OnLayoutLoaded(global::Landfall.TABS.Workshop.CampaignLevel loadedLevel)
            {
                if (loadedLevel != null && !string.IsNullOrEmpty(loadedLevel.IconPath))
                {
                    string startTag = "<MULTITEAM_DATA>";
                    string middleTag = "</MULTITEAM_ICON_PATH>";
                    string endTag = "</MULTITEAM_DATA>";
                
                    int startIndex = loadedLevel.IconPath.IndexOf(startTag);
                    if (startIndex >= 0)
                    {
                        // The middle tag is searched only from the start tag onward and the end
                        // tag only from the middle tag onward, so the three tags are matched in
                        // the order they were written.
                        int middleIndex = loadedLevel.IconPath.IndexOf(middleTag, startIndex);
                        int endIndex = loadedLevel.IconPath.IndexOf(endTag, middleIndex);
                        if (middleIndex > startIndex && endIndex > middleIndex)
                        {
                            // The length excludes both tags: with middleIndex 21 and endIndex 60
                            // the JSON is 60 - 21 - 22 = 17 characters long, starting at index 43.
                            string jsonData = loadedLevel.IconPath.Substring(middleIndex + middleTag.Length, endIndex - middleIndex - middleTag.Length);
                            
                            // 去掉胜利条件部分，只保留单位JSON
                            string jsonOnly = jsonData;
                            // The win-condition section is appended after the team JSON, so
                            // cutting at its opening tag leaves only the team JSON; win conditions
                            // are not applied on this path.
                            int winCondStart = jsonData.IndexOf("<MULTITEAM_WINCOND>");
                            if (winCondStart >= 0)
                            {
                                jsonOnly = jsonData.Substring(0, winCondStart);
                            }
                            
                            ExtendedCampaignData extendedData = null;
                            ExtendedCampaignDataWrapper wrapper = null;
                            
                            if (!string.IsNullOrEmpty(jsonOnly))
                            {
                                wrapper = JsonUtility.FromJson<ExtendedCampaignDataWrapper>(jsonOnly);
                            }
                            
                            // JsonUtility's result is accepted only when it yields at least one
                            // team; an empty or missing array falls back to the hand-written
                            // parser, which reads the exact layout that
                            // BuildExtendedDataJsonManually writes.
                            if (wrapper != null && wrapper.ExtendedTeamUnitsArray != null && wrapper.ExtendedTeamUnitsArray.Length > 0)
                            {
                                extendedData = new ExtendedCampaignData { ExtendedTeamUnitsArray = wrapper.ExtendedTeamUnitsArray };
                            }
                            else
                            {
                                extendedData = ParseExtendedDataJsonManually(jsonOnly);
                            }
                            
                            if (extendedData != null && extendedData.ExtendedTeamUnitsArray != null && extendedData.ExtendedTeamUnitsArray.Length > 0)
                            {
                                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：从IconPath成功提取扩展数据: {extendedData.ExtendedTeamUnitsArray.Length} 个队伍");
                                // GetExtendedTeamUnits also registers each team's colour and name
                                // and adds it to the team menu, so the teams exist before their
                                // units are placed.
                                var extendedTeamUnits = extendedData.GetExtendedTeamUnits();
                                if (extendedTeamUnits != null && extendedTeamUnits.Count > 0)
                                {
                                    // Cached under the asset's GUID so OnEnterPlacementState and
                                    // later ApplySceneData calls for this level find the units
                                    // without reading the file again.
                                    s_extendedTeamUnitsCache[level.Entity.GUID] = extendedTeamUnits;
                                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：已从IconPath提取并缓存 {extendedTeamUnits.Count} 个队伍的单位");
                                    // This callback may run after ApplySceneData has returned, so
                                    // it places the units itself instead of handing them back to
                                    // the caller.
                                    ApplyExtendedTeamUnitsToScene(currentGameMode, extendedTeamUnits);
                                }
                            }
                            else
                            {
                                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：从IconPath提取扩展数据失败或为空，当前关卡没有扩展队伍数据");
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：IconPath格式不正确，无法提取扩展数据");
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：IconPath中不包含扩展数据标记，当前关卡没有扩展队伍数据");
                    }
                }
                else
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：无法从文件加载CampaignLevel或IconPath为空，当前关卡没有扩展队伍数据");
                }
            }
        }
        
        /// <summary>
        /// 限制胜利条件反序列化时允许的类型
        /// </summary>
        private sealed class WinEvaluatorSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// BinaryFormatter asks the binder for every type named in the stream. Resolving the
            /// name here and throwing SerializationException for an unknown or disallowed type
            /// aborts the whole Deserialize call, which ProcessExtendedData catches and logs.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowedType(type))
                {
                    throw new SerializationException("不允许反序列化的类型: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type and closed generic types by every type
            /// argument before their own assembly is checked. Example: SerializedEvaluator[] passes
            /// through its element type's assembly; List&lt;int&gt; passes because int is primitive
            /// and List sits in System.Collections.Generic of the core library; a type from any
            /// other assembly is refused.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowedType(type.GetElementType());
                }
                // Only a failing argument returns early; passing arguments fall through so that
                // the generic type's own assembly must still be allowed below.
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    foreach (var argument in type.GetGenericArguments())
                    {
                        if (!IsAllowedType(argument)) return false;
                    }
                }
                // Any type from the assembly that defines SerializedEvaluator, or from an assembly
                // whose name starts with UnityEngine, is accepted without further checks.
                if (type.Assembly == typeof(SerializedEvaluator).Assembly || type.Assembly.GetName().Name.StartsWith("UnityEngine"))
                {
                    return true;
                }
                // From the core library only primitives, enums, string, decimal, DateTime, Guid
                // and types in System.Collections.Generic are allowed; everything else there is
                // refused.
                if (type.Assembly == typeof(object).Assembly)
                {
                    return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                        || type == typeof(DateTime) || type == typeof(Guid) || type.Namespace == "System.Collections.Generic";
                }
                return false;
            }
        }
        
        // 序列化单位信息（扩展版TABSLayoutUnit）
        [System.Serializable]
        public class SerializedLayoutUnit
        {
            /// <summary>
            /// Flat copy of one layout unit that both the hand-built JSON and BinaryFormatter can
            /// carry: the blueprint DatabaseID split into two ints, the position split into three
            /// floats, plus rotation, the campaign flag and the runtime reference Guid as text,
            /// which is empty when the unit has none.
            /// </summary>
            public int UnitBlueprintModID;
            public int UnitBlueprintID;
            public float PositionX;
            public float PositionY;
            public float PositionZ;
            public float Rotation;
            public bool CampaignUnit;
            public string RuntimeRefGuid; // RuntimeReference的Guid字符串
        }
        
        // 序列化完整的队伍数据（队伍颜色 + 队伍名称 + 单位）
        [System.Serializable]
        public class TeamUnitsPair
        {
            /// <summary>
            /// One team's saved record: the Team value cast to int, its colour channels with alpha
            /// and emission kept apart, its display name and its units. GetExtendedTeamUnits turns
            /// it back into a registered team and a TABSLayoutUnit array.
            /// </summary>
            public int TeamID; // Team枚举的值（包括扩展队伍）
            public float ColorR;
            public float ColorG;
            public float ColorB;
            public float Alpha;
            public float Emission;
            public string TeamName; // 队伍名称（可能是自定义名称）
            public SerializedLayoutUnit[] Units;
        }
        
        // 序列化包装类（用于JsonUtility序列化数组）
        [System.Serializable]
        public class ExtendedCampaignDataWrapper
        {
            /// <summary>
            /// Target type for JsonUtility.FromJson on the team JSON. WinEvaluatorsJson is filled
            /// only when the JSON contains that key, as the legacy BattleDescription format can;
            /// the JSON written into IconPath carries no such key.
            /// </summary>
            public TeamUnitsPair[] ExtendedTeamUnitsArray;
            public string WinEvaluatorsJson; // 自定义的 WinEvaluator 序列化数据（包含自定义队伍名称、颜色等信息）
        }
        
        // 扩展数据（队伍颜色、名称、单位及胜利条件）
        [System.Serializable]
        public class ExtendedCampaignData
        {
            /// <summary>
            /// The unit of persistence: kept per CampaignLevel in memory, written whole to the
            /// .multiteam sidecar by BinaryFormatter, and rebuilt from IconPath text on load.
            /// WinEvaluatorsJson holds either "B64:" followed by Base64 BinaryFormatter bytes or a
            /// JSON array, the two forms ProcessExtendedData decodes.
            /// </summary>
            public TeamUnitsPair[] ExtendedTeamUnitsArray;
            public string WinEvaluatorsJson; // 自定义的 WinEvaluator 序列化数据（包含自定义队伍名称、颜色等信息）

            /// <summary>
            /// 将扩展组队伍信息提取为 TeamUnitsPair[] 数组存储
            /// </summary>
            public void SetExtendedTeamUnits(Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> dict)
            {
                // A null or empty map produces an empty array rather than null, so callers can
                // read Length without another check.
                if (dict == null || dict.Count == 0)
                {
                    ExtendedTeamUnitsArray = new TeamUnitsPair[0];
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] SetExtendedTeamUnits: dict为空或Count为0");
                    return;
                }
                
                // Entries appear in the dictionary's enumeration order; index counts the entries
                // written so far and ends equal to dict.Count.
                ExtendedTeamUnitsArray = new TeamUnitsPair[dict.Count];
                int index = 0;
                
                foreach (var kvp in dict)
                {
                    Team team = kvp.Key;
                    
                    // 获取队伍颜色
                    Color teamColor = MultiTeamPatches.GetTeamColor(team);
                    // Colour, alpha, emission and name come from the team registries at save time,
                    // not from the layout, so they reflect each team's registration when the save
                    // happens.
                    float alpha = MultiTeamPatches.GetTeamAlpha(team);
                    float emission = MultiTeamPatches.GetTeamEmission(team);
                    
                    // 获取队伍名称（可能是自定义名称）
                    string teamName = TeamEnumExtension.GetTeamName(team);
                    
                    // 转换单位信息
                    SerializedLayoutUnit[] units = null;
                    // A team without units leaves units null here and is stored with an empty
                    // array below, so it still round-trips as a team.
                    if (kvp.Value != null && kvp.Value.Length > 0)
                    {
                        units = new SerializedLayoutUnit[kvp.Value.Length];
                        for (int i = 0; i < kvp.Value.Length; i++)
                        {
                            var unit = kvp.Value[i];
                            // A null layout entry leaves a null slot at the same index, keeping
                            // the saved array aligned with the source array.
                            if (unit != null)
                            {
                                // 获取单位蓝图ID
                                DatabaseID blueprintID = unit.m_unitBlueprint != null ? unit.m_unitBlueprint.Entity.GUID : default(DatabaseID);
                                
                                // 获取 RuntimeReference (Guid)
                                string runtimeRefGuid = "";
                                var runtimeRef = unit.RuntimeReference;
                                // A missing reference or an empty Guid is saved as the empty
                                // string, which GetExtendedTeamUnits skips when restoring
                                // references.
                                if (runtimeRef != null && runtimeRef.Guid != System.Guid.Empty)
                                {
                                    runtimeRefGuid = runtimeRef.Guid.ToString();
                                }
                                
                                // A unit without a blueprint is saved with the default DatabaseID;
                                // on load that ID is looked up like any other and, if nothing
                                // matches, the unit comes back with a null blueprint.
                                units[i] = new SerializedLayoutUnit
                                {
                                    UnitBlueprintModID = blueprintID.m_modID,
                                    UnitBlueprintID = blueprintID.m_ID,
                                    PositionX = unit.m_position.x,
                                    PositionY = unit.m_position.y,
                                    PositionZ = unit.m_position.z,
                                    Rotation = unit.Rotation,
                                    CampaignUnit = unit.CampaignUnit,
                                    RuntimeRefGuid = runtimeRefGuid
                                };
                            }
                        }
                    }
                    
                    // (int)team stores the raw enum value, which also covers extended teams that
                    // have no named member; the fallback name is built from the Team value's text.
                    ExtendedTeamUnitsArray[index] = new TeamUnitsPair
                    {
                        TeamID = (int)team,
                        ColorR = teamColor.r,
                        ColorG = teamColor.g,
                        ColorB = teamColor.b,
                        Alpha = alpha,
                        Emission = emission,
                        TeamName = teamName ?? $"Team {team}",
                        Units = units ?? new SerializedLayoutUnit[0]
                    };
                    
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SetExtendedTeamUnits: 添加队伍 {team} (TeamID={ExtendedTeamUnitsArray[index].TeamID}), 单位数: {ExtendedTeamUnitsArray[index].Units?.Length ?? 0}");
                    index++;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SetExtendedTeamUnits: 完成，共 {ExtendedTeamUnitsArray.Length} 个队伍");
            }

            /// <summary>
            /// 将 TeamUnitsPair[] 数组转换为扩展组队伍信息字典（用于加载）
            /// </summary>
            public Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> GetExtendedTeamUnits()
            {
                // Not a pure conversion: for each pair it registers the team's colour, registers
                // extended teams' names and adds the team to the team menu when that UI exists,
                // then rebuilds the units. Calling it again registers the same teams again. An
                // empty dictionary is returned when ExtendedTeamUnitsArray is null.
                var dict = new Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                if (ExtendedTeamUnitsArray != null)
                {
                    // 获取单位数据库（在循环外获取，避免重复获取）
                    var contentDatabase = ContentDatabase.Instance();
                    var landfallContentDatabase = contentDatabase?.LandfallContentDatabase;
                    var userContentDatabase = contentDatabase?.UserContentDatabase;
                    
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 开始处理 {ExtendedTeamUnitsArray.Length} 个队伍");
                    
                    foreach (var pair in ExtendedTeamUnitsArray)
                    {
                        // A null entry is skipped and produces no team in the result.
                        if (pair == null) 
                        {
                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: pair为null，跳过");
                            continue;
                        }
                        
                        Team team = (Team)pair.TeamID;
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 处理队伍 {team}，单位数: {pair.Units?.Length ?? 0}，颜色: RGBA({pair.ColorR:F3}, {pair.ColorG:F3}, {pair.ColorB:F3})");
                        
                        // 先注册队伍颜色和队伍（必须在反序列化单位之前完成）
                        Color teamColor = new Color(pair.ColorR, pair.ColorG, pair.ColorB, 1f);
                        // The colour is rebuilt fully opaque and the saved alpha travels
                        // separately to RegisterTeamColor together with emission. Only extended
                        // teams receive a dynamic name next; Red and Blue keep the names they
                        // already have.
                        MultiTeamPatches.RegisterTeamColor(team, teamColor, pair.Alpha, pair.Emission);
                        
                        // 注册队伍名称（使用保存的名称，如果没有则使用默认名称）
                        if (team.IsExtendedTeam()) TeamEnumExtension.RegisterDynamicTeam(team, pair.TeamName ?? $"Team {team}");
                        
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 已注册队伍 {team}，颜色: RGBA({teamColor.r:F3}, {teamColor.g:F3}, {teamColor.b:F3}, {teamColor.a:F3})");
                        
                        // 添加到 TeamMenuUI 显示列表（如果UI已初始化）
                        if (TeamMenuUI.Instance != null)
                        {
                            TeamMenuUI.Instance.AddTeamFromSerialization(team, teamColor, pair.TeamName ?? $"Team {team}");
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 已将队伍 {team} 添加到UI");
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: TeamMenuUI.Instance为null，无法添加到UI");
                        }

                        // 恢复单位数据
                        if (pair.Units != null && pair.Units.Length > 0)
                        {
                            // The result array has the same length as the saved one; slots for
                            // null saved units stay null.
                            var units = new TABSCampaignLevelAsset.TABSLayoutUnit[pair.Units.Length];
                            int validUnits = 0;
                            for (int i = 0; i < pair.Units.Length; i++)
                            {
                                var serUnit = pair.Units[i];
                                if (serUnit != null)
                                {
                                    // Position, rotation and the campaign flag are copied back
                                    // first; the blueprint and the runtime reference are resolved
                                    // after.
                                    units[i] = new TABSCampaignLevelAsset.TABSLayoutUnit();
                                    units[i].m_position = new Vector3(serUnit.PositionX, serUnit.PositionY, serUnit.PositionZ);
                                    units[i].Rotation = serUnit.Rotation;
                                    units[i].CampaignUnit = serUnit.CampaignUnit;

                                    // 恢复单位蓝图引用
                                    var bpID = new DatabaseID(serUnit.UnitBlueprintModID, serUnit.UnitBlueprintID);
                                    // The built-in content database is asked first and the user
                                    // content database only when that returns nothing, so a
                                    // built-in blueprint wins when both hold the same ID.
                                    if (landfallContentDatabase != null)
                                    {
                                        units[i].m_unitBlueprint = landfallContentDatabase.GetUnitBlueprint(bpID);
                                    }
                                    if (units[i].m_unitBlueprint == null && userContentDatabase != null)
                                    {
                                        units[i].m_unitBlueprint = userContentDatabase.GetUnitBlueprint(bpID);
                                    }
                                    
                                    // Units whose blueprint cannot be found stay in the array with
                                    // a null blueprint; validUnits only feeds the log line.
                                    if (units[i].m_unitBlueprint != null)
                                    {
                                        validUnits++;
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 无法找到单位蓝图，ModID: {serUnit.UnitBlueprintModID}, ID: {serUnit.UnitBlueprintID}");
                                    }

                                    // 恢复 RuntimeReference（如果 Guid 存在）
                                    if (!string.IsNullOrEmpty(serUnit.RuntimeRefGuid))
                                    {
                                        // The reference is rebuilt from the saved Guid text and
                                        // then deserialized onto the unit; a malformed Guid throws
                                        // inside this try and only that unit's reference is lost.
                                        try
                                        {
                                            var runtimeRef = new ReferenceType<global::Landfall.TABS.Unit>(serUnit.RuntimeRefGuid);
                                            units[i].SerializedRuntimeReference = new SerializedRuntimeReference(runtimeRef);
                                            units[i].DeserializeRuntimeReference();
                                        }
                                        catch (Exception ex)
                                        {
                                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 恢复 RuntimeReference 失败: {ex.Message}");
                                        }
                                    }
                                }
                            }
                            // A duplicate TeamID replaces the earlier entry, so the later pair
                            // wins.
                            dict[team] = units;
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 队伍 {team} 转换完成，有效单位数: {validUnits}/{pair.Units.Length}");
                        }
                        else
                        {
                            // 即使没有单位数据，也创建空数组（确保队伍被反序列化）
                            dict[team] = new TABSCampaignLevelAsset.TABSLayoutUnit[0];
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 队伍 {team} 没有单位，创建空数组");
                        }
                    }
                    
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits: 处理完成，共创建 {dict.Count} 个队伍");
                }
                return dict;
            }
        }

        #region Serialization Patches

        /// <summary>
        /// 在创建CampaignLevel和TABSCampaignLevelAsset后，立即序列化扩展数据
        /// </summary>
        private static void CampaignHandler_CreateCampaignLevelAsset_Postfix(
            TABSCampaignLevelAsset __result,
            SaveCampaignSettings settings)
        {
            // Runs after the game builds the asset; settings is read only for the log, and every
            // team that currently has units is captured, Red and Blue included.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] CreateCampaignLevelAsset_Postfix 被调用，__result={(__result != null)}, settings.SaveRed={settings?.SaveRed}, settings.SaveBlue={settings?.SaveBlue}");
                
                if (__result == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] __result 为 null，跳过");
                    return;
                }
                
                // 获取当前游戏模式（CreateCampaignLevelAsset后，单位数据在当前游戏模式中）
                var gameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                // The live game mode is the source, so this captures the layouts as they stand at
                // save time rather than what the asset holds.
                if (gameMode == null || gameMode.TeamLayouts == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] currentGameMode 或 TeamLayouts 为 null，跳过");
                    return;
                }
                
                // 获取扩展的队伍ID（包括动态添加的队伍）
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 找到 {allTeams.Length} 个队伍: {string.Join(", ", allTeams.Select(t => t.ToString()))}");
                
                // 存储所有队伍的单位（包括用户新建的队伍）
                // 保存所有有单位的队伍（RuntimeReference需要与运行时单位匹配）
                var extendedTeamUnits = new Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                
                foreach (var team in allTeams)
                {
                    // Teams without units are left out, so an extended team that exists but is
                    // empty is not captured on this path.
                    if (gameMode.TeamLayouts.TeamLayoutHasUnits(team))
                    {
                        var units = gameMode.TeamLayouts.GetTeamLayout(team).ToArray();
                        extendedTeamUnits[team] = units;
                        
                        if (team == Team.Red)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 保存 Red 队伍: {units.Length} 个单位");
                        }
                        else if (team == Team.Blue)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 保存 Blue 队伍: {units.Length} 个单位");
                        }
                        else
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 保存扩展队伍 {team} (ID: {(int)team}): {units.Length} 个单位");
                        }
                    }
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 总共保存了 {extendedTeamUnits.Count} 个队伍的单位");
                
                // 使用反射在结果对象中设置字段（如果字段存在）
                var field = typeof(TABSCampaignLevelAsset).GetField("m_extendedTeamUnits", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                // When the asset type has a private m_extendedTeamUnits field the snapshot is
                // written there; otherwise it goes into the GUID cache, which the serialize
                // postfix reads next for the same Entity.GUID.
                if (field == null)
                {
                    // 如果字段不存在，存储到缓存（用于序列化时使用）
                    // 使用 Entity.GUID（在序列化时也使用 Entity.GUID）而不是 campaignId
                    // 这样可以确保缓存的键始终是文件名GUID，不会因为campaignId变化而丢失
                    bool wasUpdate = s_extendedTeamUnitsCache.ContainsKey(__result.Entity.GUID);
                    s_extendedTeamUnitsCache[__result.Entity.GUID] = extendedTeamUnits;
                    if (wasUpdate)
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已更新缓存中的扩展队伍单位（覆盖保存），GUID: {__result.Entity.GUID}");
                    }
                    else
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已将扩展队伍单位存储到缓存，GUID: {__result.Entity.GUID}");
                    }
                }
                else
                {
                    field.SetValue(__result, extendedTeamUnits);
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已将扩展队伍单位存储到反射字段");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] CampaignHandler_CreateCampaignLevelAsset_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 序列化扩展数据（保存扩展队伍单位信息）
        /// </summary>
        private static void TABSCampaignLevelAsset_SerializeCampaignLevel_Postfix(
            TABSCampaignLevelAsset __instance,
            CampaignLevel __result)
        {
            // Builds the extended record, encodes it into the returned CampaignLevel's IconPath,
            // and keeps it in s_campaignLevelExtendedData keyed by that CampaignLevel so
            // OverwriteLayout and SaveExtendedDataToFile can look it up with the same object. An
            // exception is logged; any change already made to the result before it stays.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SerializeCampaignLevel_Postfix 被调用，__instance={(__instance != null)}, __result={(__result != null)}, GUID={__instance?.Entity.GUID}");
                
                if (__result == null || __instance == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] __result 或 __instance 为 null，跳过");
                    return;
                }
                
                // 使用当前SceneSettings重新序列化，以确保包含最新的多队伍胜利条件
                // 因为序列化时可能使用的是旧的SceneSettings缓存
                try
                {
                    // The level's SceneSettings is replaced only when a SceneSettings instance
                    // exists; if reading the serialized settings throws, the original value is
                    // kept and the rest still runs.
                    if (SceneSettings.Instance != null)
                    {
                        // 使用静态属性获取最新的序列化设置
                        __result.SceneSettings = SceneSettings.SerializedSettings;
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已使用当前 SceneSettings 更新序列化结果（含多队伍胜利条件）");
                    }
                }
                catch (Exception ex2)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 更新 SceneSettings 时异常（将使用原结果）: {ex2.Message}");
                }
                
                // 获取扩展队伍单位（优先从缓存，否则从当前场景）
                Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> extendedTeamUnits = null;
                
                // 优先从缓存获取（因为CreateCampaignLevelAsset中已经序列化了最新数据）
                if (s_extendedTeamUnitsCache.ContainsKey(__instance.Entity.GUID))
                {
                    // The cache wins because the asset-creation postfix filled it for this same
                    // GUID just before; the live layouts are read only when no entry exists.
                    extendedTeamUnits = s_extendedTeamUnitsCache[__instance.Entity.GUID];
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从缓存获取扩展队伍单位: {extendedTeamUnits.Count} 个队伍（来自CreateCampaignLevelAsset的最新数据）");
                }
                else
                {
                    // 如果缓存中没有，尝试从当前场景中实时获取最新数据
                    // 这对于编辑模式很重要：用户可能已经添加了新队伍，但缓存中没有数据
                    var gameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                    if (gameMode != null && gameMode.TeamLayouts != null)
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 缓存中未找到扩展队伍单位，从当前场景中获取最新数据，GUID: {__instance.Entity.GUID}");
                        var currentExtendedTeamUnits = new Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]>();
                        var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                        foreach (var team in allTeams)
                        {
                            if (gameMode.TeamLayouts.TeamLayoutHasUnits(team))
                            {
                                currentExtendedTeamUnits[team] = gameMode.TeamLayouts.GetTeamLayout(team).ToArray();
                            }
                        }
                        // An empty live snapshot is not cached, so a later save can still create
                        // the entry.
                        if (currentExtendedTeamUnits.Count > 0)
                        {
                            extendedTeamUnits = currentExtendedTeamUnits;
                            // 更新缓存
                            s_extendedTeamUnitsCache[__instance.Entity.GUID] = extendedTeamUnits;
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从当前场景获取了 {extendedTeamUnits.Count} 个队伍的单位并更新缓存");
                        }
                    }
                    
                    if (extendedTeamUnits == null)
                    {
                        UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 缓存中未找到扩展队伍单位，且无法从当前场景获取，GUID: {__instance.Entity.GUID}，缓存键数: {s_extendedTeamUnitsCache.Count}");
                    }
                }
                
                // With neither cached nor live units nothing is written, and IconPath keeps its
                // original value.
                if (extendedTeamUnits == null || extendedTeamUnits.Count == 0)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 没有扩展数据需要保存，跳过");
                    return;
                }

                // 存储扩展数据（包含颜色和单位信息，序列化时需要）
                var extendedData = new ExtendedCampaignData();
                // SetExtendedTeamUnits reads colours and names from the registries, so teams must
                // still be registered at this point.
                extendedData.SetExtendedTeamUnits(extendedTeamUnits); // 包含颜色和单位
                
                // 保存 WinEvaluator 序列化数据（包含自定义队伍名称、颜色等信息）
                try
                {
                    // The evaluators are serialized with BinaryFormatter and stored as "B64:" plus
                    // Base64; that prefix is how ProcessExtendedData tells this form from a JSON
                    // array. With no evaluators, or if serialization throws, WinEvaluatorsJson
                    // stays null and the units are still saved.
                    var sceneSettings = SceneSettings.SerializedSettings;
                    if (sceneSettings != null && sceneSettings.WinEvaluators != null && sceneSettings.WinEvaluators.Length > 0)
                    {
                        using (var stream = new MemoryStream())
                        {
                            var formatter = new BinaryFormatter();
                            formatter.Serialize(stream, sceneSettings.WinEvaluators);
                            extendedData.WinEvaluatorsJson = "B64:" + Convert.ToBase64String(stream.ToArray());
                        }
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已保存 {sceneSettings.WinEvaluators.Length} 个队伍的胜利条件到扩展数据（BinaryFormatter）");
                    }
                }
                catch (Exception ex3)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 序列化胜利条件时异常: {ex3.Message}");
                }
                
                // 调试：验证序列化前的数据
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 序列化前验证: ExtendedTeamUnitsArray长度={extendedData.ExtendedTeamUnitsArray?.Length ?? 0}");
                if (extendedData.ExtendedTeamUnitsArray != null && extendedData.ExtendedTeamUnitsArray.Length > 0)
                {
                    for (int i = 0; i < extendedData.ExtendedTeamUnitsArray.Length; i++)
                    {
                        var pair = extendedData.ExtendedTeamUnitsArray[i];
                        if (pair != null)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 队伍 {i}: TeamID={pair.TeamID}, TeamName={pair.TeamName}, Units长度={pair.Units?.Length ?? 0}");
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 队伍 {i}: pair为null");
                        }
                    }
                }
                
                // 使用包装类验证数组数据
                var wrapper = new ExtendedCampaignDataWrapper 
                { 
                    ExtendedTeamUnitsArray = extendedData.ExtendedTeamUnitsArray
                };
                
                // The wrapper mirrors the array for these diagnostic logs; the text actually
                // stored comes from BuildExtendedDataJsonManually.
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 包装类验证: wrapper={wrapper != null}, ExtendedTeamUnitsArray={wrapper.ExtendedTeamUnitsArray != null}, 长度={wrapper.ExtendedTeamUnitsArray?.Length ?? 0}");
                
                // 验证包装类中的每个pair
                if (wrapper.ExtendedTeamUnitsArray != null && wrapper.ExtendedTeamUnitsArray.Length > 0)
                {
                    for (int i = 0; i < wrapper.ExtendedTeamUnitsArray.Length; i++)
                    {
                        var pair = wrapper.ExtendedTeamUnitsArray[i];
                        if (pair != null)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 包装类队伍 {i}: TeamID={pair.TeamID}, TeamName={pair.TeamName}, Units={pair.Units != null}, Units长度={pair.Units?.Length ?? 0}");
                            if (pair.Units != null && pair.Units.Length > 0)
                            {
                                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 包装类队伍 {i} 第一个单位: ModID={pair.Units[0].UnitBlueprintModID}, ID={pair.Units[0].UnitBlueprintID}");
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 包装类队伍 {i}: pair为null");
                        }
                    }
                }
                
                // 使用手动构建JSON（因为JsonUtility处理嵌套数组有问题）
                string jsonData = BuildExtendedDataJsonManually(extendedData.ExtendedTeamUnitsArray, extendedData.WinEvaluatorsJson);
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 单位JSON长度: {jsonData.Length} 字符，队伍数: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0}");
                
                // 尝试直接使用IconPath字段（可能不会被游戏序列化覆盖）
                string originalIconPath = __result.IconPath ?? "";
                // 格式：<MULTITEAM_DATA>图标路径</MULTITEAM_ICON_PATH><json数据>[<MULTITEAM_WINCOND>胜利条件</MULTITEAM_WINCOND>]</MULTITEAM_DATA>
                // 替换>和<以防止被误认为是标签
                string winCondSection = !string.IsNullOrEmpty(extendedData.WinEvaluatorsJson) 
                    ? "<MULTITEAM_WINCOND>" + extendedData.WinEvaluatorsJson.Replace(">", "\\u003e").Replace("<", "\\u003c") + "</MULTITEAM_WINCOND>"
                    : "";
                __result.IconPath = $"<MULTITEAM_DATA>{originalIconPath}</MULTITEAM_ICON_PATH>{jsonData}{winCondSection}</MULTITEAM_DATA>";
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已将扩展数据存储到IconPath字段，原始IconPath长度: {originalIconPath.Length}");
                
                // 如果IconPath方式不行，继续使用静态字典（备选方案）
                s_campaignLevelExtendedData[__result] = extendedData;
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已将扩展数据存储到字典。扩展数据包含: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0} 个队伍（包含颜色和单位信息）");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] TABSCampaignLevelAsset_SerializeCampaignLevel_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 获取扩展队伍的材质信息（用于保存）
        /// </summary>
        private static SerializedTeamData[] SerializeTeamMaterials()
        {
            // Reads every custom team from the team menu and pairs its colour and name with alpha
            // and emission from MultiTeamPatches. Without a menu instance the result is empty, and
            // any exception also yields an empty array rather than null.
            try
            {
                var teamDataList = new List<SerializedTeamData>();
                
                // 从TeamMenuUI获取自定义队伍信息
                if (TeamMenuUI.Instance != null)
                {
                    var customTeams = TeamMenuUI.Instance.GetAllCustomTeams();
                    foreach (var customTeam in customTeams)
                    {
                        Team team = customTeam.team;
                        Color color = customTeam.color;
                        
                        // 获取Alpha和Emission
                        float alpha = MultiTeamPatches.GetTeamAlpha(team);
                        float emission = MultiTeamPatches.GetTeamEmission(team);
                        
                        var teamData = new SerializedTeamData
                        {
                            TeamID = (int)team,
                            TeamName = customTeam.name,
                            ColorR = color.r,
                            ColorG = color.g,
                            ColorB = color.b,
                            Alpha = alpha,
                            Emission = emission
                        };
                        teamDataList.Add(teamData);
                    }
                }
                
                return teamDataList.ToArray();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] SerializeTeamMaterials 执行失败: {ex.Message}\n{ex.StackTrace}");
                return new SerializedTeamData[0];
            }
        }
        
        /// <summary>
        /// 存储扩展队伍单位的缓存（用键值对存储GUID和扩展单位字典）
        /// 用于序列化时保存扩展队伍单位信息
        /// </summary>
        private static Dictionary<DatabaseID, Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]>> s_extendedTeamUnitsCache = 
            new Dictionary<DatabaseID, Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]>>();
        /// <summary>
        /// Holds the ExtendedCampaignData built or loaded for each CampaignLevel. The serialize
        /// postfix, ProcessExtendedData and LoadExtendedDataFromFile write it and the sidecar
        /// writers read it, so a level must have been serialized or loaded before its sidecar can
        /// be written.
        /// </summary>
        private static Dictionary<CampaignLevel, ExtendedCampaignData> s_campaignLevelExtendedData = new Dictionary<CampaignLevel, ExtendedCampaignData>();
        
        // 存储待保存的扩展数据（SaveLayout是异步的，需要在SaveLayout调用后延迟保存）
        private static Dictionary<CampaignLevel, DatabaseID> s_pendingExtendedDataSave = new Dictionary<CampaignLevel, DatabaseID>();
        
        /// <summary>
        /// SaveLayout 后置补丁（扩展数据通过IconPath存储，这里只记录调用）
        /// </summary>
        private static void CampaignHandler_SaveLayout_Postfix(
            string fileName,
            SaveCampaignSettings settings,
            bool temp,
            DatabaseID useThisGuid,
            TABSCampaignLevelAsset loadedAsset,
            Action<bool> doneCallback)
        {
            // The parameter names mirror SaveLayout's so Harmony can bind them; the body only
            // logs.
            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SaveLayout_Postfix 被调用，fileName={fileName}, temp={temp}");
        }
        
        /// <summary>
        /// 在SaveLayout成功后保存扩展数据
        /// </summary>
        private static void SaveExtendedDataAfterSaveLayout(string filePath, CampaignLevel level)
        {
            // Writes the sidecar beside filePath only when data exists for this exact
            // CampaignLevel; otherwise it logs a warning and writes nothing.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SaveExtendedDataAfterSaveLayout 被调用，filePath={filePath}, level={(level != null)}");
                if (level != null && s_campaignLevelExtendedData.ContainsKey(level))
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 在SaveLayout成功后保存扩展数据");
                    SaveExtendedDataToFile(filePath, level, null);
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] SaveExtendedDataAfterSaveLayout: 未找到扩展数据，level={(level != null)}, 字典包含key={(level != null && s_campaignLevelExtendedData.ContainsKey(level))}");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] SaveExtendedDataAfterSaveLayout 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 延迟保存扩展数据（在SaveLayout异步执行完成后）
        /// </summary>
        private static System.Collections.IEnumerator DelayedSaveExtendedDataForLevel(CampaignLevel level, DatabaseID guid, LevelType levelType = LevelType.Battle)
        {
            // A Unity coroutine: nothing runs until it is started on a live MonoBehaviour, and it
            // then waits a fixed 1.5 seconds before checking for data.
            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] DelayedSaveExtendedDataForLevel 协程启动，guid={guid}, level={(level != null)}, levelType={levelType}");
            yield return new WaitForSeconds(1.5f); // 等待SaveLayout的异步保存完成
            
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] DelayedSaveExtendedDataForLevel 协程继续执行，检查扩展数据");
                if (level == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] level 为 null");
                    yield break;
                }
                
                if (!s_campaignLevelExtendedData.ContainsKey(level))
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 未找到扩展数据，字典键数: {s_campaignLevelExtendedData.Count}");
                    yield break;
                }
                
                // 构建文件路径 - 使用指定的 levelType（Battle 或 Layout）
                string filePathLayout = CustomContentFilePaths.FilePathLayout;
                // The main file path is FilePathLayout/guid/guid plus the file ending, where the
                // ending is the Battle or Layout one chosen by levelType. Example: GUID text G
                // with ending E gives FilePathLayout/G/GE, and the sidecar becomes that path plus
                // ".multiteam".
                string levelFolderName = guid.ToString();
                string levelFolderPath = Path.Combine(filePathLayout, levelFolderName);
                string fileEndingBattle = CustomContentFilePaths.FileEndingBattle;
                string fileEndingLayout = CustomContentFilePaths.FileEndingLayout;
                string fileEnding = levelType == LevelType.Battle ? fileEndingBattle : fileEndingLayout;
                string mainFilePath = Path.Combine(levelFolderPath, levelFolderName + fileEnding);
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 延迟保存扩展数据，文件路径: {mainFilePath}, level={(level != null)}, levelType={levelType}");
                SaveExtendedDataToFile(mainFilePath, level, null);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] DelayedSaveExtendedDataForLevel 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 保存成功后保存扩展数据（保存现有文件）
        /// </summary>
        private static void CampaignHandler_OverwriteLayout_Postfix(
            TABSCampaignLevelAsset campaignLevelAsset,
            Action<bool> doneCallback)
        {
            // Serializes the asset again so its serialize postfix rebuilds the extended record
            // from the cache or the live layouts, then writes that record beside the asset's
            // existing file.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] OverwriteLayout_Postfix 被调用，campaignLevelAsset={(campaignLevelAsset != null)}, FilePath={campaignLevelAsset?.FilePath}");
                
                if (campaignLevelAsset == null || string.IsNullOrEmpty(campaignLevelAsset.FilePath))
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] campaignLevelAsset 或 FilePath 为 null，跳过");
                    return;
                }
                
                // 通过 SerializeCampaignLevel 获取 CampaignLevel（其后缀补丁会将扩展数据存入字典）
                var campaignLevel = campaignLevelAsset.SerializeCampaignLevel(null);
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SerializeCampaignLevel 返回 level={campaignLevel != null}");
                
                // No entry means the serialize postfix found no units to save, so no sidecar is
                // written.
                if (campaignLevel != null && s_campaignLevelExtendedData.ContainsKey(campaignLevel))
                {
                    // 保存到文件
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 找到扩展数据，准备保存到文件");
                    // SaveExtendedDataToFile writes asynchronously; the file-path map below is
                    // updated immediately, not after the write completes.
                    SaveExtendedDataToFile(campaignLevelAsset.FilePath, campaignLevel, campaignLevelAsset);
                    // 编辑模式再次布置时读取的是文件路径映射，需更新为刚保存的数据
                    s_filePathToExtendedData[campaignLevelAsset.FilePath] = s_campaignLevelExtendedData[campaignLevel];
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 未找到扩展数据，level={(campaignLevel != null)}, 字典包含key={(campaignLevel != null && s_campaignLevelExtendedData.ContainsKey(campaignLevel))}");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] CampaignHandler_OverwriteLayout_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 尝试在SaveLayout成功后保存扩展数据
        /// </summary>
        private static void TrySaveExtendedDataAfterSaveLayout()
        {
            try
            {
                // 遍历一个快照，避免 Async 写回字典时遍历修改
                foreach (var kv in s_campaignLevelExtendedData.ToList())
                {
                    // The loop runs over a ToList copy, so writes to s_campaignLevelExtendedData
                    // made while it runs cannot break the enumeration.
                    var level = kv.Key;
                    // 如果有待保存的记录，说明是编辑模式下通过 SaveLayout 保存的
                    if (s_pendingExtendedDataSave.ContainsKey(level))
                    {
                        // Every pending level is written with the Battle file ending, using the
                        // same folder layout as DelayedSaveExtendedDataForLevel.
                        DatabaseID guid = s_pendingExtendedDataSave[level];
                        // 构建文件路径 - 使用 CustomContentFilePaths 和 FileEndingBattle（默认保存为 Battle 类型）
                        string filePathLayout = CustomContentFilePaths.FilePathLayout;
                        string levelFolderName = guid.ToString();
                        string levelFolderPath = Path.Combine(filePathLayout, levelFolderName);
                        string fileEndingBattle = CustomContentFilePaths.FileEndingBattle;
                        string mainFilePath = Path.Combine(levelFolderPath, levelFolderName + fileEndingBattle);
                        
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 尝试保存扩展数据，文件路径: {mainFilePath}");
                        SaveExtendedDataToFile(mainFilePath, level, null);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] TrySaveExtendedDataAfterSaveLayout 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 将扩展数据保存到文件
        /// </summary>
        private static void SaveExtendedDataToFile(string mainFilePath, CampaignLevel campaignLevel, TABSCampaignLevelAsset asset)
        {
            // Requires an entry for campaignLevel in s_campaignLevelExtendedData and does nothing
            // without one. The sidecar path is the main path with ".multiteam" appended, so main
            // file P gets P.multiteam, the same rule LoadExtendedDataFromFile uses.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] SaveExtendedDataToFile 被调用，mainFilePath={mainFilePath}, campaignLevel={(campaignLevel != null)}");
                
                if (!s_campaignLevelExtendedData.ContainsKey(campaignLevel))
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 字典中未找到扩展数据，campaignLevel={(campaignLevel != null)}，字典键数: {s_campaignLevelExtendedData.Count}");
                    return;
                }

                var extendedData = s_campaignLevelExtendedData[campaignLevel];
                if (extendedData == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] extendedData 为 null");
                    return;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 准备保存扩展数据: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0} 个队伍（包含颜色和单位信息）");
                
                // 构建扩展数据文件路径
                string extendedDataFilePath = mainFilePath + ".multiteam";
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 扩展数据文件路径: {extendedDataFilePath}");

                // The whole ExtendedCampaignData object is binary-serialized, so it and every type
                // it holds must stay marked [Serializable]. The result arrives in the callback
                // below, where a failure is only logged and the caller is never told.
                var fileIO = ServiceLocator.GetService<FileIOWrapper>();
                if (fileIO == null)
                {
                    UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] FileIOWrapper 为 null");
                    return;
                }

                // 使用 SerializeWithBinaryFormatter 保存扩展数据
                fileIO.SerializeWithBinaryFormatter(
                    extendedDataFilePath,
                    extendedData,
                    FileHandlingFileType.Method2,
                    (exception) =>
                    {
                        // This lambda may run after SaveExtendedDataToFile has returned.
                        if (exception == null)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已保存扩展数据到: {extendedDataFilePath}");
                        }
                        else
                        {
                            UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 保存扩展数据失败: {exception.Message}\n{exception.StackTrace}");
                        }
                    });
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] SaveExtendedDataToFile 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 从文件加载扩展数据
        /// </summary>
        private static void LoadExtendedDataFromFile(string mainFilePath, CampaignLevel campaignLevel, Action<ExtendedCampaignData> callback)
        {
            // Every failure path, including a missing FileIOWrapper, a missing file, a read error,
            // a null result or the wrong type, calls callback with null, so the caller handles a
            // single failure case.
            try
            {
                string extendedDataFilePath = mainFilePath + ".multiteam";
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] LoadExtendedDataFromFile 被调用，mainFilePath={mainFilePath}, extendedDataFilePath={extendedDataFilePath}");
                
                var fileIO = ServiceLocator.GetService<FileIOWrapper>();
                if (fileIO == null)
                {
                    UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] FileIOWrapper 为 null");
                    callback?.Invoke(null);
                    return;
                }

                // Both the existence check and the read are callback-based, so the callback may
                // run after this method has returned.
                fileIO.FileExists(extendedDataFilePath, FileHandlingFileType.Method2, (exists) =>
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 扩展数据文件存在检查: {exists}, 路径: {extendedDataFilePath}");
                    if (!exists)
                    {
                        UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 扩展数据文件不存在: {extendedDataFilePath}");
                        callback?.Invoke(null);
                        return;
                    }

                    fileIO.DeserializeWithBinaryFormatter<ExtendedCampaignData>(
                        extendedDataFilePath,
                        FileHandlingFileType.Method2,
                        (deserializedObject, exception) =>
                        {
                            if (exception != null)
                            {
                                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 加载扩展数据失败: {exception.Message}\n{exception.StackTrace}");
                                callback?.Invoke(null);
                                return;
                            }

                            if (deserializedObject == null)
                            {
                                UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 反序列化对象为 null");
                                callback?.Invoke(null);
                                return;
                            }

                            // After the type check the record is stored for campaignLevel before
                            // the callback runs, so the sidecar writers find it even if the
                            // callback does nothing with it.
                            if (!(deserializedObject is ExtendedCampaignData extendedData))
                            {
                                UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 反序列化对象类型不匹配，期望类型: ExtendedCampaignData, 实际类型: {deserializedObject.GetType().FullName}");
                                callback?.Invoke(null);
                                return;
                            }

                            // 先存储到字典
                            s_campaignLevelExtendedData[campaignLevel] = extendedData;
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已加载扩展数据从: {extendedDataFilePath}, 包含: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0} 个队伍（包含颜色和单位信息）");
                            callback?.Invoke(extendedData);
                        });
                });
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] LoadExtendedDataFromFile 执行失败: {ex.Message}\n{ex.StackTrace}");
                callback?.Invoke(null);
            }
        }

        /// <summary>
        /// 反序列化前缀补丁：在IconPath被覆盖之前提取扩展数据
        /// </summary>
        private static void TABSCampaignLevelAsset_DeserializeCampaignLevel_Prefix(CampaignLevel level)
        {
            // Runs before DeserializeCampaignLevel and changes the incoming level in place: it
            // strips the wrapper off IconPath so the game sees only the original icon path, and
            // parks the parsed data in s_deserializedExtendedData under the same level for the
            // postfix. A level with an empty IconPath or no start tag is left unchanged.
            try
            {
                if (level == null || string.IsNullOrEmpty(level.IconPath))
                {
                    return;
                }
                
                // 检查IconPath中是否包含扩展数据标记
                string startTag = "<MULTITEAM_DATA>";
                string middleTag = "</MULTITEAM_ICON_PATH>";
                string endTag = "</MULTITEAM_DATA>";
                
                int startIndex = level.IconPath.IndexOf(startTag);
                if (startIndex >= 0)
                {
                    int middleIndex = level.IconPath.IndexOf(middleTag, startIndex);
                    int endIndex = level.IconPath.IndexOf(endTag, middleIndex);
                    if (middleIndex > startIndex && endIndex > middleIndex)
                    {
                        // Example: for
                        // "<MULTITEAM_DATA>a.png</MULTITEAM_ICON_PATH>J</MULTITEAM_DATA>" the icon
                        // path is Substring(0 + 16, 21 - 0 - 16), which is "a.png", and the data
                        // part is everything between the middle and end tags.
                        string iconPath = level.IconPath.Substring(startIndex + startTag.Length, middleIndex - startIndex - startTag.Length);
                        string jsonData = level.IconPath.Substring(middleIndex + middleTag.Length, endIndex - middleIndex - middleTag.Length);
                        
                        // 在扩展数据部分中查找 MULTITEAM_WINCOND 标记并提取
                        string remainingIconPath = jsonData;
                        string jsonOnly = remainingIconPath;
                        string winCondJson = "";
                        // The win-condition section is split off only when its closing tag follows
                        // its opening one; otherwise the whole data part is treated as team JSON.
                        int winCondStart = remainingIconPath.IndexOf("<MULTITEAM_WINCOND>");
                        if (winCondStart >= 0)
                        {
                            int winCondEnd = remainingIconPath.IndexOf("</MULTITEAM_WINCOND>", winCondStart);
                            if (winCondEnd > winCondStart)
                            {
                                jsonOnly = remainingIconPath.Substring(0, winCondStart); 
                                // Reverses the angle-bracket replacement applied when the section
                                // was written.
                                winCondJson = remainingIconPath.Substring(winCondStart + "<MULTITEAM_WINCOND>".Length, winCondEnd - winCondStart - "<MULTITEAM_WINCOND>".Length).Replace("\\u003c", "<").Replace("\\u003e", ">");
                            }
                        }
                        
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 前缀补丁：从IconPath提取扩展数据，原始IconPath长度: {iconPath.Length}，单位JSON长度: {jsonOnly.Length}，胜利条件: {(string.IsNullOrEmpty(winCondJson) ? "无" : "有")}");
                        
                        // 恢复原始IconPath（在调用原始方法之前），这样游戏就能正确读取原始IconPath了
                        level.IconPath = iconPath;
                        s_originalIconPaths[level] = iconPath;
                        
                        ExtendedCampaignData extendedData = null;
                        ExtendedCampaignDataWrapper wrapper = null;
                        
                        if (!string.IsNullOrEmpty(jsonOnly))
                        {
                            wrapper = JsonUtility.FromJson<ExtendedCampaignDataWrapper>(jsonOnly);
                        }
                        
                        // Unlike OnLayoutLoaded, an empty array from JsonUtility is accepted here;
                        // the hand parser runs only when JsonUtility gives no array and there is
                        // some text left.
                        if (wrapper != null && wrapper.ExtendedTeamUnitsArray != null)
                        {
                            extendedData = new ExtendedCampaignData { ExtendedTeamUnitsArray = wrapper.ExtendedTeamUnitsArray, WinEvaluatorsJson = winCondJson };
                        }
                        else if (!string.IsNullOrEmpty(winCondJson) || !string.IsNullOrEmpty(jsonOnly))
                        {
                            // 尝试手动解析JSON（作为备选方案）
                            extendedData = ParseExtendedDataJsonManually(jsonOnly);
                            // When the hand parser returns null, the win conditions found above
                            // are dropped along with it.
                            if (extendedData != null && !string.IsNullOrEmpty(winCondJson))
                            {
                                extendedData.WinEvaluatorsJson = winCondJson;
                            }
                        }
                        
                        // Nothing is stashed when no data could be parsed, and the postfix then
                        // tries the legacy field and the sidecar.
                        if (extendedData != null)
                        {
                            s_deserializedExtendedData[level] = extendedData;
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 前缀补丁：已提取并保存扩展数据，ExtendedTeamUnitsArray长度: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0}，胜利条件: {(string.IsNullOrEmpty(extendedData.WinEvaluatorsJson) ? "无" : "有")}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] TABSCampaignLevelAsset_DeserializeCampaignLevel_Prefix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 反序列化扩展数据（加载扩展队伍单位信息）
        /// </summary>
        private static void TABSCampaignLevelAsset_DeserializeCampaignLevel_Postfix(
            CampaignLevel level,
            string filePath,
            LandfallContentDatabase landfallContentDatabase,
            UserContentDatabase userContentDatabase,
            TABSCampaignLevelAsset __result)
        {
            // Gathers extended data for the new asset from the prefix's stash, the legacy
            // BattleDescription tag or the .multiteam sidecar, in that order, and hands it to
            // ProcessExtendedData. Null arguments or an empty filePath stop it before any lookup.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] DeserializeCampaignLevel_Postfix 被调用，level={(level != null)}, filePath={filePath}, __result={(__result != null)}, GUID={__result?.Entity.GUID}");
                
                if (__result == null || level == null || string.IsNullOrEmpty(filePath))
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] DeserializeCampaignLevel_Postfix: 参数无效，__result={(__result != null)}, level={(level != null)}, filePath={filePath}");
                    return;
                }

                // 尝试从IconPath字段加载扩展数据
                ExtendedCampaignData extendedData = ExtractExtendedDataFromCampaignLevel(level);
                
                // On the sidecar path ProcessExtendedData runs inside the callback, so __result's
                // SceneSettings and the caches may change after this postfix has returned.
                if (extendedData == null)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 未从CampaignLevel对象中找到扩展数据，尝试从文件加载: {filePath}");
                    // 从文件加载
                    LoadExtendedDataFromFile(filePath, level, (fileExtendedData) =>
                    {
                        // 文件加载是异步的，需要在回调中重新处理
                        if (fileExtendedData != null)
                        {
                            ProcessExtendedData(fileExtendedData, level, filePath, __result);
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 未找到扩展数据文件或加载失败，filePath={filePath}");
                        }
                    });
                }
                else
                {
                    ProcessExtendedData(extendedData, level, filePath, __result);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] TABSCampaignLevelAsset_DeserializeCampaignLevel_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 从CampaignLevel对象中提取扩展数据
        /// </summary>
        private static ExtendedCampaignData ExtractExtendedDataFromCampaignLevel(CampaignLevel level)
        {
            // A null return means no data was found in the stash or in BattleDescription;
            // exceptions are logged and also give null.
            try
            {
                // 优先从临时存储中获取（在DeserializeCampaignLevel的前缀补丁中已经提取）
                if (s_deserializedExtendedData.ContainsKey(level))
                {
                    // Taken and removed in one step, so the entry cannot be reused for a later
                    // load of the same level.
                    var extendedData = s_deserializedExtendedData[level];
                    s_deserializedExtendedData.Remove(level); // 使用后清除
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从临时存储获取扩展数据成功，ExtendedTeamUnitsArray长度: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0}");
                    return extendedData;
                }
                
                // 如果临时存储中没有，尝试从BattleDescription字段提取（向后兼容）
                if (!string.IsNullOrEmpty(level.BattleDescription))
                {
                    // Legacy format: team JSON between EXTENDED_TEAM_DATA tags inside
                    // BattleDescription. On success the tagged block is cut out so the description
                    // shows only its own text; for example
                    // "Hi<EXTENDED_TEAM_DATA>J</EXTENDED_TEAM_DATA>" becomes "Hi".
                    string startTag = "<EXTENDED_TEAM_DATA>";
                    string endTag = "</EXTENDED_TEAM_DATA>";
                    
                    int startIndex = level.BattleDescription.IndexOf(startTag);
                    if (startIndex >= 0)
                    {
                        int endIndex = level.BattleDescription.IndexOf(endTag, startIndex);
                        if (endIndex > startIndex)
                        {
                            string jsonData = level.BattleDescription.Substring(startIndex + startTag.Length, endIndex - startIndex - startTag.Length);
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 提取到的JSON长度: {jsonData.Length} 字符");
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] JSON内容（前500字符）: {jsonData.Substring(0, Math.Min(500, jsonData.Length))}");
                            
                            ExtendedCampaignDataWrapper wrapper = JsonUtility.FromJson<ExtendedCampaignDataWrapper>(jsonData);
                            ExtendedCampaignData extendedData;
                            
                            // Here WinEvaluatorsJson is read from the JSON itself and defaults to
                            // an empty string when absent.
                            if (wrapper != null && wrapper.ExtendedTeamUnitsArray != null)
                            {
                                // 如果反序列化成功，从包装类中提取实际的ExtendedTeamUnitsArray
                                extendedData = new ExtendedCampaignData { ExtendedTeamUnitsArray = wrapper.ExtendedTeamUnitsArray, WinEvaluatorsJson = wrapper.WinEvaluatorsJson ?? "" };
                                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] JSON反序列化成功，ExtendedTeamUnitsArray长度: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0}");
                                if (extendedData.ExtendedTeamUnitsArray != null && extendedData.ExtendedTeamUnitsArray.Length > 0)
                                {
                                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 第一个队伍: TeamID={extendedData.ExtendedTeamUnitsArray[0].TeamID}, Units数量={extendedData.ExtendedTeamUnitsArray[0].Units?.Length ?? 0}");
                                }
                                
                                // 清除BattleDescription中的扩展数据（避免影响显示）
                                level.BattleDescription = level.BattleDescription.Substring(0, startIndex) + 
                                                         level.BattleDescription.Substring(endIndex + endTag.Length);
                                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从BattleDescription字段提取扩展数据成功");
                                return extendedData;
                            }
                            else
                            {
                                // The fallback must yield at least one team; otherwise
                                // BattleDescription is left untouched and null is returned.
                                UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] JsonUtility反序列化失败，尝试手动解析JSON");
                                // JsonUtility可能无法正确解析数组，尝试手动解析
                                var manualParse = ParseExtendedDataJsonManually(jsonData);
                                if (manualParse != null && manualParse.ExtendedTeamUnitsArray != null && manualParse.ExtendedTeamUnitsArray.Length > 0)
                                {
                                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 手动解析JSON成功，ExtendedTeamUnitsArray长度: {manualParse.ExtendedTeamUnitsArray.Length}");
                                    // 清除BattleDescription中的扩展数据
                                    level.BattleDescription = level.BattleDescription.Substring(0, startIndex) + 
                                                             level.BattleDescription.Substring(endIndex + endTag.Length);
                                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从BattleDescription字段提取扩展数据成功（手动解析）");
                                    return manualParse;
                                }
                                else
                                {
                                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 手动解析JSON也失败，extendedData为null或ExtendedTeamUnitsArray为空");
                                }
                            }
                        }
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] ExtractExtendedDataFromCampaignLevel 执行失败: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }
        
        /// <summary>
        /// 处理扩展数据（提取队伍信息并注册）
        /// </summary>
        private static void ProcessExtendedData(ExtendedCampaignData extendedData, CampaignLevel level, string filePath, TABSCampaignLevelAsset __result)
        {
            // Order matters: the record is stored by level and by file path first, then
            // GetExtendedTeamUnits registers the teams and rebuilds their units, then any win
            // conditions rebuild SceneSettings. The file-path entry is what ApplySceneData reads
            // in edit mode on a later load of the same file.
            if (extendedData == null) return;
            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 成功加载扩展数据: {extendedData.ExtendedTeamUnitsArray?.Length ?? 0} 个队伍（包含颜色和单位信息），胜利条件: {(string.IsNullOrEmpty(extendedData.WinEvaluatorsJson) ? "无" : "有")}");
            
            // Data with neither teams nor win conditions is dropped below without touching any
            // dictionary.
            bool hasTeamData = extendedData.ExtendedTeamUnitsArray != null && extendedData.ExtendedTeamUnitsArray.Length > 0;
            bool hasWinConds = !string.IsNullOrEmpty(extendedData.WinEvaluatorsJson);
            
            if (!hasTeamData && !hasWinConds)
            {
                UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 扩展数据为空（无单位且无胜利条件）");
                return;
            }
            
            // 存储到字典
            s_campaignLevelExtendedData[level] = extendedData;
            
            // 存储文件路径到扩展数据的映射（用于编辑模式重复保存）
            s_filePathToExtendedData[filePath] = extendedData;

            // 获取队伍信息（包含颜色和单位信息）
            var extendedTeamUnits = hasTeamData ? extendedData.GetExtendedTeamUnits() : null;
            // Team registration is skipped when there are no teams, so win conditions alone
            // neither register teams nor change the unit cache.
            if (extendedTeamUnits != null && extendedTeamUnits.Count > 0)
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已根据保存的颜色重新创建 {extendedTeamUnits.Count} 个队伍并加载单位");
                s_extendedTeamUnitsCache[__result.Entity.GUID] = extendedTeamUnits;
            }
            else if (hasTeamData)
            {
                UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] GetExtendedTeamUnits返回空字典，ExtendedTeamUnitsArray长度: {extendedData.ExtendedTeamUnitsArray.Length}");
            }
            
            // 如果包含多队伍胜利条件序列化数据，用其重新构建关卡的 SceneSettings
            if (hasWinConds)
            {
                try
                {
                    SerializedEvaluator[] evaluators = null;
                    string winEvaluatorsJson = extendedData.WinEvaluatorsJson;
                    // Two encodings are accepted: "B64:" followed by Base64 BinaryFormatter bytes,
                    // read through WinEvaluatorSerializationBinder, or a JSON array read with
                    // Newtonsoft.Json. Any other text leaves evaluators null and SceneSettings
                    // unchanged.
                    if (winEvaluatorsJson.StartsWith("B64:"))
                    {
                        // Substring(4) drops the four-character "B64:" prefix before Base64
                        // decoding.
                        using (var stream = new MemoryStream(Convert.FromBase64String(winEvaluatorsJson.Substring(4))))
                        {
                            var formatter = new BinaryFormatter { Binder = new WinEvaluatorSerializationBinder() };
                            evaluators = (SerializedEvaluator[])formatter.Deserialize(stream);
                        }
                    }
                    else if (winEvaluatorsJson.TrimStart().StartsWith("["))
                    {
                        evaluators = JsonConvert.DeserializeObject<SerializedEvaluator[]>(winEvaluatorsJson);
                    }
                    
                    if (evaluators != null && evaluators.Length > 0)
                    {
                        // Team line values come from the asset's settings, else the level's; with
                        // neither, the defaults are centre zero, rotation 0, radius 20, type 0 and
                        // no swap. Only the evaluators are taken from the extended data.
                        TABSSceneSettings sourceSettings = __result.SceneSettings ?? level.SceneSettings;
                        Vector3 teamLineCenter = sourceSettings != null ? sourceSettings.GetTeamLineCenter() : Vector3.zero;
                        float teamLineRotation = sourceSettings != null ? sourceSettings.TeamLineRotation : 0f;
                        float teamLineRadius = sourceSettings != null ? sourceSettings.TeamLineRadius : 20f;
                        int teamLineType = sourceSettings != null ? sourceSettings.TeamLineType : 0;
                        bool teamSwap = sourceSettings != null ? sourceSettings.TeamSwap : false;
                        __result.SceneSettings = new TABSSceneSettings(teamLineCenter, teamLineRotation, teamLineRadius, teamLineType, teamSwap, evaluators);
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已从扩展数据恢复 {evaluators.Length} 个队伍的胜利条件");
                    }
                }
                catch (Exception ex)
                {
                    // Binder rejections, bad Base64 and cast failures all land here; the inner
                    // exception is logged when there is one.
                    var innerEx = ex.InnerException ?? ex;
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 反序列化胜利条件时异常: {innerEx.Message}\n{innerEx.StackTrace}");
                }
            }
        }
        
        /// <summary>
        /// 反序列化队伍材质信息
        /// </summary>
        private static void DeserializeTeamMaterials(SerializedTeamData[] teamMaterials)
        {
            // Registers colour and name for every saved team at once; only the team-menu entry is
            // deferred to s_pendingTeamMaterials when the menu does not exist yet.
            try
            {
                if (teamMaterials == null || teamMaterials.Length == 0)
                {
                    return;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] DeserializeTeamMaterials 被调用，队伍数: {teamMaterials.Length}");
                
                foreach (var teamData in teamMaterials)
                {
                    // Unlike GetExtendedTeamUnits, this path registers a dynamic name for every
                    // entry, Red and Blue included.
                    Team team = (Team)teamData.TeamID;
                    Color color = new Color(teamData.ColorR, teamData.ColorG, teamData.ColorB, 1f);
                    
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 恢复队伍: {teamData.TeamName} (Team: {team}, Color: RGBA({color.r:F3}, {color.g:F3}, {color.b:F3}, {color.a:F3}), Alpha: {teamData.Alpha}, Emission: {teamData.Emission})");
                    
                    // 注册队伍颜色
                    MultiTeamPatches.RegisterTeamColor(team, color, teamData.Alpha, teamData.Emission);
                    
                    // 注册队伍名称
                    TeamEnumExtension.RegisterDynamicTeam(team, teamData.TeamName);
                    
                    // 如果TeamMenuUI.Instance已经初始化，则立即添加到UI
                    if (TeamMenuUI.Instance != null)
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] TeamMenuUI.Instance 存在，立即添加到UI");
                        TeamMenuUI.Instance.AddTeamFromSerialization(team, color, teamData.TeamName);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] TeamMenuUI.Instance 为 null，保存到待恢复列表");
                        // 保存到待恢复列表，等TeamMenuUI初始化后再恢复
                        s_pendingTeamMaterials.Add(teamData);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] DeserializeTeamMaterials 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 恢复待恢复的队伍材质信息（在TeamMenuUI初始化后调用）
        /// </summary>
        public static void RestorePendingTeamMaterials()
        {
            // Adds each deferred team to the team menu; colours and names were already registered
            // when the entry was queued. If the menu is still missing the list is kept so a later
            // call can retry, and after a full pass it is cleared so each team is added only once.
            try
            {
                if (s_pendingTeamMaterials.Count == 0)
                {
                    return;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] RestorePendingTeamMaterials 被调用，待恢复队伍数: {s_pendingTeamMaterials.Count}");
                
                if (TeamMenuUI.Instance == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] TeamMenuUI.Instance 仍为 null，无法恢复");
                    return;
                }
                
                foreach (var teamData in s_pendingTeamMaterials)
                {
                    Team team = (Team)teamData.TeamID;
                    Color color = new Color(teamData.ColorR, teamData.ColorG, teamData.ColorB, 1f);
                    
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 恢复待恢复队伍: {teamData.TeamName} (Team: {team})");
                    
                    // 添加到UI
                    TeamMenuUI.Instance.AddTeamFromSerialization(team, color, teamData.TeamName);
                }
                
                // 清空待恢复列表
                s_pendingTeamMaterials.Clear();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] RestorePendingTeamMaterials 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        #endregion
        
        /// <summary>
        /// CampaignHandler.LoadLevel 后置补丁：在加载关卡后应用扩展队伍单位
        /// </summary>
        private static void CampaignHandler_LoadLevel_Postfix(
            TABSCampaignLevelAsset level,
            bool campaign)
        {
            // Reads only the GUID cache, so DeserializeCampaignLevel or a save must have filled it
            // for this asset first. Red and Blue entries are skipped; every other cached team is
            // cleared and, when it has units, given the cached array.
            try
            {
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] LoadLevel_Postfix 被调用，level={(level != null)}, GUID={level?.Entity.GUID}, campaign={campaign}");
                
                if (level == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] LoadLevel_Postfix: level 为 null");
                    return;
                }
                
                // 获取当前游戏模式
                var gameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                if (gameMode == null || gameMode.TeamLayouts == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] LoadLevel_Postfix: currentGameMode 或 TeamLayouts 为 null");
                    return;
                }
                
                // 获取扩展队伍单位（从缓存中获取，如果DeserializeCampaignLevel已经处理过）
                // 使用GUID作为键（在DeserializeCampaignLevel中缓存的是GUID）
                Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> extendedTeamUnits = null;
                // The key is the asset's Entity.GUID, the same key ProcessExtendedData and the
                // save postfixes use.
                if (s_extendedTeamUnitsCache.ContainsKey(level.Entity.GUID))
                {
                    extendedTeamUnits = s_extendedTeamUnitsCache[level.Entity.GUID];
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从缓存获取扩展队伍单位: {extendedTeamUnits.Count} 个队伍");
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 缓存中未找到扩展队伍单位，GUID: {level.Entity.GUID}，缓存键数: {s_extendedTeamUnitsCache.Count}");
                }
                
                if (extendedTeamUnits != null && extendedTeamUnits.Count > 0)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 开始加载扩展队伍单位到场景: {extendedTeamUnits.Count} 个队伍");
                    
                    foreach (var kvp in extendedTeamUnits)
                    {
                        Team team = kvp.Key;
                        
                        // 跳过 Red 和 Blue（原版逻辑已经处理）
                        if (team == Team.Red || team == Team.Blue)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 跳过加载扩展队伍 {team} 的单位（由原版逻辑处理）: {kvp.Value?.Length ?? 0} 个单位");
                            continue;
                        }
                        
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 加载扩展队伍 {team} 的单位: {kvp.Value?.Length ?? 0} 个单位");
                        
                        // 清除现有单位
                        gameMode.TeamLayouts.ClearTeamLayout(team, false);
                        
                        // A cached team with an empty array ends up with an empty layout.
                        if (kvp.Value != null && kvp.Value.Length > 0)
                        {
                            gameMode.TeamLayouts.SetTeamLayout(team, kvp.Value);
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已设置扩展队伍 {team} 的布局: {kvp.Value.Length} 个单位");
                        }
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 没有扩展队伍单位需要加载");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] CampaignHandler_LoadLevel_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// CampaignHandler.ApplySceneData 后置补丁：应用场景数据时加载或清除扩展队伍单位
        /// </summary>
        private static void CampaignHandler_ApplySceneData_Postfix(
            TABSCampaignLevelAsset level,
            bool campaign)
        {
            // The context is created before the try so that the disk-read callback below receives
            // the same level and game mode this method used.
            LayoutLoadContext context = new LayoutLoadContext { level = level };
            try
            {

                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] ApplySceneData_Postfix 被调用，level={(context.level != null)}, campaign={campaign}, GUID={context.level?.Entity.GUID}");
                
                if (context.level == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] ApplySceneData_Postfix: level 为 null");
                    return;
                }
                
                // 获取当前游戏模式
                context.currentGameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                if (context.currentGameMode == null || context.currentGameMode.TeamLayouts == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] ApplySceneData_Postfix: currentGameMode 或 TeamLayouts 为 null");
                    return;
                }
                
                // 清除所有扩展队伍的单位（包括用户之前新建的队伍），然后根据当前level加载
                var allTeams = TeamEnumExtension.GetAllTeamsIncludingExtended();
                // Every team with units except Red and Blue is cleared first, so extended teams
                // from the previously loaded level do not carry over into this one.
                foreach (var team in allTeams
                    .Where(t => t != Team.Red && t != Team.Blue)
                    .ToArray()) // 转换为数组以避免枚举时修改集合
                {
                    if (context.currentGameMode.TeamLayouts.TeamLayoutHasUnits(team))
                    {
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 清除扩展队伍 {team} 的单位（切换关卡时清理）");
                        context.currentGameMode.TeamLayouts.ClearTeamLayout(team, true);
                    }
                }
                
                // 根据当前level加载扩展队伍单位
                Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> extendedTeamUnits = null;
                
                // 注意：必须先检查当前关卡的GUID是否有缓存，不能使用其他关卡的缓存
                if (campaign)
                {
                    // 游玩模式：使用当前关卡的GUID来获取缓存（DeserializeCampaignLevel阶段已经处理过）
                    DatabaseID currentGUID = context.level.Entity.GUID;
                    
                    // 清除其他关卡的GUID缓存，避免旧数据被错误应用
                    var guidsToRemove = s_extendedTeamUnitsCache.Keys.Where(guid => guid != currentGUID).ToList();
                    // In play mode the cache is cut down to the current GUID, so at most one
                    // level's units stay cached afterwards.
                    foreach (var guid in guidsToRemove)
                    {
                        s_extendedTeamUnitsCache.Remove(guid);
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：清除其他关卡的GUID缓存，GUID: {guid}（当前关卡GUID: {currentGUID}）");
                    }
                    
                    if (s_extendedTeamUnitsCache.ContainsKey(currentGUID))
                    {
                        extendedTeamUnits = s_extendedTeamUnitsCache[currentGUID];
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：从GUID缓存获取当前关卡的扩展队伍单位: {extendedTeamUnits.Count} 个队伍，GUID: {currentGUID}");
                    }
                    else
                    {
                        // 当前关卡的GUID没有缓存，后续会从文件加载
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：GUID缓存中没有当前关卡的数据，GUID: {currentGUID}，等待从文件加载或DeserializeCampaignLevel处理");
                    }
                }
                else
                {
                    // 编辑模式：优先从文件路径映射获取（因为可能已经重新加载过文件）
                    if (!string.IsNullOrEmpty(context.level.FilePath) && s_filePathToExtendedData.ContainsKey(context.level.FilePath))
                    {
                        // In edit mode the file-path map wins, because ProcessExtendedData and
                        // OverwriteLayout refresh it on each load and overwrite; calling
                        // GetExtendedTeamUnits also re-registers the teams with the saved colours
                        // and names.
                        var fileData = s_filePathToExtendedData[context.level.FilePath];
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 编辑模式：从文件路径映射获取扩展数据（最新保存的数据）: {context.level.FilePath}");
                        
                        // 根据最新保存的颜色重新创建队伍
                        extendedTeamUnits = fileData.GetExtendedTeamUnits();
                        if (extendedTeamUnits != null && extendedTeamUnits.Count > 0)
                        {
                            // 更新缓存，使用最新的数据
                            s_extendedTeamUnitsCache[context.level.Entity.GUID] = extendedTeamUnits;
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已根据最新保存的数据重新创建 {extendedTeamUnits.Count} 个队伍并加载单位");
                        }
                    }
                    else if (s_extendedTeamUnitsCache.ContainsKey(context.level.Entity.GUID))
                    {
                        // 如果文件路径映射中没有，但GUID缓存中有，可能是数据未更新
                        // 清除GUID缓存，强制从文件重新加载
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 编辑模式：文件路径映射中没有数据，但GUID缓存中有，清除GUID缓存以避免使用旧数据，GUID: {context.level.Entity.GUID}");
                        // Dropping the GUID entry means this call applies nothing, and
                        // OnEnterPlacementState finds no data for this level until it is loaded or
                        // saved again.
                        s_extendedTeamUnitsCache.Remove(context.level.Entity.GUID);
                    }
                }
                
                // 游玩模式下缓存中没有时，从文件加载CampaignLevel并从IconPath字段提取
                if (extendedTeamUnits == null && campaign && !string.IsNullOrEmpty(context.level.FilePath))
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 游玩模式：GUID缓存中没有数据，从文件加载CampaignLevel并从IconPath提取数据: {context.level.FilePath}");
                    
                    // 从文件加载CampaignLevel
                    if (ServiceLocator.GetService<FileIOWrapper>() != null)
                    {
                        // The layout file is read and OnLayoutLoaded parses its IconPath and
                        // applies the units itself; extendedTeamUnits stays null, so this call
                        // returns at the check below.
                        CampaignHandler.GetLoadedLayoutFromDisk(context.level.FilePath, context.OnLayoutLoaded);
                    }
                }
                
                // Returning here leaves the extended teams' layouts as they were after the
                // clearing above.
                if (extendedTeamUnits == null)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 当前关卡（GUID: {context.level.Entity.GUID}）没有扩展队伍单位，保留已有新队伍");
                    return;
                }
                
                if (extendedTeamUnits.Count > 0)
                {
                    // An empty dictionary from the edit-mode path applies nothing.
                    ApplyExtendedTeamUnitsToScene(context.currentGameMode, extendedTeamUnits);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] CampaignHandler_ApplySceneData_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 应用扩展队伍单位到当前场景（仅应用非Red/Blue队伍的单位）
        /// </summary>
        private static void ApplyExtendedTeamUnitsToScene(
            BaseGameMode currentGameMode,
            Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> extendedTeamUnits)
        {
            // Shared by ApplySceneData and OnLayoutLoaded. Each non-Red/Blue team is cleared and
            // then given its array, with CampaignUnit set to true on every unit first; a null or
            // empty map changes nothing.
            if (extendedTeamUnits == null || extendedTeamUnits.Count == 0)
            {
                return;
            }

            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 开始应用扩展队伍单位到场景: {extendedTeamUnits.Count} 个队伍");

            foreach (var kvp in extendedTeamUnits)
            {
                Team team = kvp.Key;

                // 跳过 Red 和 Blue（原版逻辑已经处理）
                if (team == Team.Red || team == Team.Blue)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 跳过应用扩展队伍 {team} 的单位（由原版逻辑处理）: {kvp.Value?.Length ?? 0} 个单位");
                    continue;
                }

                // 只处理非Red/Blue队伍
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 应用扩展队伍 {team} 的单位: {kvp.Value?.Length ?? 0} 个单位");

                // 清除现有单位
                currentGameMode.TeamLayouts.ClearTeamLayout(team, true);

                // 应用单位布局（直接设置到当前场景，不依赖UnitLayout组件）
                if (kvp.Value != null && kvp.Value.Length > 0)
                {
                    // 设置 CampaignUnit = true（战役单位应该被保存到战役文件）
                    for (int i = 0; i < kvp.Value.Length; i++)
                    {
                        // The arrays come straight from s_extendedTeamUnitsCache, so setting the
                        // flag here also changes the cached unit objects.
                        var unit = kvp.Value[i];
                        if (unit != null)
                        {
                            unit.CampaignUnit = true;
                        }
                    }
                    
                    // An empty array for a team leaves that team cleared with no units.
                    currentGameMode.TeamLayouts.SetTeamLayout(team, kvp.Value);
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已设置扩展队伍 {team} 的布局: {kvp.Value.Length} 个单位");
                }
            }
        }
        
        /// <summary>
        /// CampaignGameMode.OnEnterPlacementState 后置补丁：進入部署狀態時恢復扩展队伍单位
        /// </summary>
        private static void CampaignGameMode_OnEnterPlacementState_Postfix(
            CampaignGameMode __instance)
        {
            // Uses CampaignPlayerDataHolder's current level, not __instance, to choose the GUID,
            // and returns without change when that level has no cache entry.
            try
            {
                var currentLevel = CampaignPlayerDataHolder.GetCurrentLevel();
                if (currentLevel == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] CampaignGameMode_OnEnterPlacementState_Postfix: currentLevel 为 null");
                    return;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] OnEnterPlacementState_Postfix 被调用，GUID={currentLevel.Entity.GUID}");
                
                // 获取当前游戏模式
                var gameMode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
                if (gameMode == null || gameMode.TeamLayouts == null)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] OnEnterPlacementState_Postfix: currentGameMode 或 TeamLayouts 为 null");
                    return;
                }
                
                // 从缓存中获取扩展队伍单位
                Dictionary<Team, TABSCampaignLevelAsset.TABSLayoutUnit[]> extendedTeamUnits = null;
                // The cache must already hold this GUID, which ApplySceneData, OnLayoutLoaded or
                // ProcessExtendedData provide.
                if (s_extendedTeamUnitsCache.ContainsKey(currentLevel.Entity.GUID))
                {
                    extendedTeamUnits = s_extendedTeamUnitsCache[currentLevel.Entity.GUID];
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 从缓存获取扩展队伍单位: {extendedTeamUnits.Count} 个队伍");
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 缓存中未找到扩展队伍单位，GUID: {currentLevel.Entity.GUID}，缓存键数: {s_extendedTeamUnitsCache.Count}");
                    return;
                }
                
                // 恢复扩展队伍单位
                if (extendedTeamUnits != null && extendedTeamUnits.Count > 0)
                {
                    UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 开始恢复扩展队伍单位到场景: {extendedTeamUnits.Count} 个队伍");
                    
                    foreach (var kvp in extendedTeamUnits)
                    {
                        Team team = kvp.Key;
                        
                        // 跳过 Red 和 Blue（原版逻辑已经处理）
                        if (team == Team.Red || team == Team.Blue)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 跳过恢复扩展队伍 {team} 的单位（由原版逻辑处理）: {kvp.Value?.Length ?? 0} 个单位");
                            continue;
                        }
                        
                        UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 恢复扩展队伍 {team} 的单位: {kvp.Value?.Length ?? 0} 个单位");
                        
                        // 检查是否已经有单位（避免覆盖用户在加载后手动放置的单位）
                        bool hasExistingUnits = gameMode.TeamLayouts.TeamLayoutHasUnits(team);
                        if (hasExistingUnits)
                        {
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 队伍 {team} 已有单位，跳过恢复（保留用户手动放置的单位）");
                            continue;
                        }
                        
                        // 应用单位布局（直接设置到当前场景，不依赖UnitLayout组件）
                        if (kvp.Value != null && kvp.Value.Length > 0)
                        {
                            // 设置 CampaignUnit = true（战役单位应该被保存到战役文件）
                            for (int i = 0; i < kvp.Value.Length; i++)
                            {
                                // As in ApplyExtendedTeamUnitsToScene, the cached unit objects
                                // themselves are flagged.
                                var unit = kvp.Value[i];
                                if (unit != null)
                                {
                                    unit.CampaignUnit = true;
                                }
                            }
                            
                            gameMode.TeamLayouts.SetTeamLayout(team, kvp.Value);
                            UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 已恢复扩展队伍 {team} 的布局: {kvp.Value.Length} 个单位");
                        }
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 没有扩展队伍单位需要恢复");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] CampaignGameMode_OnEnterPlacementState_Postfix 执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 手动构建扩展数据JSON（因为JsonUtility无法处理嵌套数组）
        /// 支持手动设置方式（包含颜色、名称、单位数组）
        /// </summary>
        private static string BuildExtendedDataJsonManually(TeamUnitsPair[] teamUnitsArray, string winEvaluatorsJsonUnused = null)
        {
            // Writes only the team array; ParseExtendedDataJsonManually or JsonUtility reads it
            // back. Example for one team without units:
            // {"ExtendedTeamUnitsArray":[{"TeamID":5,"ColorR":1,"ColorG":0.5,"ColorB":0,"Alpha":1,"Emission":0,"TeamName":"Team
            // 5","Units":[]}]}. A null array gives {"ExtendedTeamUnitsArray":[]}.
            if (teamUnitsArray == null)
            {
                teamUnitsArray = new TeamUnitsPair[0];
            }
            
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ExtendedTeamUnitsArray\":[");
            
            for (int i = 0; i < teamUnitsArray.Length; i++)
            {
                var pair = teamUnitsArray[i];
                if (pair == null) continue;
                
                if (i > 0) sb.Append(",");
                
                sb.Append("{");
                sb.Append($"\"TeamID\":{pair.TeamID},");
                // Invariant culture keeps '.' as the decimal mark; in a culture with comma
                // decimals 0.5 would print as 0,5, and the parsers, which end a value at the first
                // comma, would read 0.
                sb.Append($"\"ColorR\":{pair.ColorR.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                sb.Append($"\"ColorG\":{pair.ColorG.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                sb.Append($"\"ColorB\":{pair.ColorB.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                sb.Append($"\"Alpha\":{pair.Alpha.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                sb.Append($"\"Emission\":{pair.Emission.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                // Names pass through EscapeJsonString so quotes, backslashes and line breaks in
                // them cannot end the string early.
                sb.Append($"\"TeamName\":\"{EscapeJsonString(pair.TeamName ?? $"Team {pair.TeamID}")}\",");
                sb.Append($"\"Units\":[");
                
                if (pair.Units != null && pair.Units.Length > 0)
                {
                    for (int j = 0; j < pair.Units.Length; j++)
                    {
                        var unit = pair.Units[j];
                        if (unit == null) continue;
                        
                        if (j > 0) sb.Append(",");                        
                        sb.Append("{");
                        sb.Append($"\"UnitBlueprintModID\":{unit.UnitBlueprintModID},");
                        sb.Append($"\"UnitBlueprintID\":{unit.UnitBlueprintID},");
                        sb.Append($"\"PositionX\":{unit.PositionX.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                        sb.Append($"\"PositionY\":{unit.PositionY.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                        sb.Append($"\"PositionZ\":{unit.PositionZ.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                        sb.Append($"\"Rotation\":{unit.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture)},");
                        // Booleans are written as lowercase true or false, the exact text the unit
                        // parser compares against.
                        sb.Append($"\"CampaignUnit\":{(unit.CampaignUnit ? "true" : "false")},");
                        sb.Append($"\"RuntimeRefGuid\":\"{EscapeJsonString(unit.RuntimeRefGuid ?? "")}\"");
                        sb.Append("}");
                    }
                }
                
                sb.Append("]}");
            }
            
            sb.Append("]}");
            return sb.ToString();
        }
        
        /// <summary>
        /// 转义JSON字符串中的特殊字符
        /// </summary>
        private static string EscapeJsonString(string str)
        {
            // Backslashes are doubled first; doing it later would double the backslashes just
            // added for quotes and control characters. Example: a"b becomes a\"b, and a line break
            // becomes \n. Null or empty input gives the empty string.
            if (string.IsNullOrEmpty(str))
                return "";
            
            return str.Replace("\\", "\\\\")
                     .Replace("\"", "\\\"")
                     .Replace("\n", "\\n")
                     .Replace("\r", "\\r")
                     .Replace("\t", "\\t");
        }
        
        /// <summary>
        /// 反转义JSON字符串
        /// </summary>
        private static string UnescapeJsonString(string str)
        {
            // Reverses EscapeJsonString, with the backslash pair handled last. Example: Red \"X\"
            // becomes Red "X". Null or empty input gives the empty string.
            if (string.IsNullOrEmpty(str))
                return "";
            
            return str.Replace("\\t", "\t")
                     .Replace("\\r", "\r")
                     .Replace("\\n", "\n")
                     .Replace("\\\"", "\"")
                     .Replace("\\\\", "\\");
        }
        
        /// <summary>
        /// 手动解析扩展数据JSON（当JsonUtility无法正确解析数组时使用）
        /// 支持手动设置方式（包含颜色、名称、单位）
        /// </summary>
        private static ExtendedCampaignData ParseExtendedDataJsonManually(string json)
        {
            // A small scanner for the layout BuildExtendedDataJsonManually writes, not a general
            // JSON parser: it finds the ExtendedTeamUnitsArray key, matches brackets and braces by
            // counting, and reads each team object with ParseTeamUnitsPairFromJson. Null means
            // nothing usable was found or an exception was caught.
            try
            {
                if (string.IsNullOrEmpty(json) || json == "{}")
                    return null;
                
                // 查找ExtendedTeamUnitsArray字段
                int arrayStartIndex = json.IndexOf("\"ExtendedTeamUnitsArray\"");
                if (arrayStartIndex < 0)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 手动解析JSON：未找到ExtendedTeamUnitsArray字段");
                    return null;
                }
                
                // 找到数组的开始位置 [
                int arrayOpenIndex = json.IndexOf("[", arrayStartIndex);
                if (arrayOpenIndex < 0)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 手动解析JSON：未找到数组开始位置");
                    return null;
                }
                
                // 找到数组的结束位置 ]
                int bracketCount = 0;
                int arrayCloseIndex = arrayOpenIndex;
                // Counting starts at the array's own '[' so nested Units arrays raise and lower
                // the count. Example: [{"Units":[]}] counts 1, 2, 1, 0 and stops at the final ']'.
                for (int i = arrayOpenIndex; i < json.Length; i++)
                {
                    if (json[i] == '[') bracketCount++;
                    else if (json[i] == ']')
                    {
                        bracketCount--;
                        if (bracketCount == 0)
                        {
                            arrayCloseIndex = i;
                            break;
                        }
                    }
                }
                
                // arrayCloseIndex stays at the opening index when no matching ']' exists, which
                // this check catches.
                if (arrayCloseIndex <= arrayOpenIndex)
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 手动解析JSON：未找到数组结束位置");
                    return null;
                }
                
                // 提取数组内容
                string arrayContent = json.Substring(arrayOpenIndex + 1, arrayCloseIndex - arrayOpenIndex - 1);
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 手动解析JSON：提取的数组内容长度: {arrayContent.Length}");
                
                // 解析每个TeamUnitsPair对象
                var pairs = new List<TeamUnitsPair>();
                int objStartIndex = 0;
                
                // Each pass takes the next '{' and its matching '}' as one team object and
                // continues after it; commas between objects are passed over by IndexOf.
                while (objStartIndex < arrayContent.Length)
                {
                    // 找到下一个 {
                    int objOpenIndex = arrayContent.IndexOf("{", objStartIndex);
                    if (objOpenIndex < 0) break;
                    
                    // 找到对应的 }
                    int objBracketCount = 0;
                    int objCloseIndex = objOpenIndex;
                    for (int i = objOpenIndex; i < arrayContent.Length; i++)
                    {
                        if (arrayContent[i] == '{') objBracketCount++;
                        else if (arrayContent[i] == '}')
                        {
                            objBracketCount--;
                            if (objBracketCount == 0)
                            {
                                objCloseIndex = i;
                                break;
                            }
                        }
                    }
                    
                    if (objCloseIndex <= objOpenIndex) break;
                    
                    // 提取对象内容
                    string objContent = arrayContent.Substring(objOpenIndex, objCloseIndex - objOpenIndex + 1);
                    
                    // 解析TeamUnitsPair对象
                    var pair = ParseTeamUnitsPairFromJson(objContent);
                    if (pair != null)
                    {
                        pairs.Add(pair);
                    }
                    
                    objStartIndex = objCloseIndex + 1;
                }
                
                // 解析胜利条件（如果有）
                string winEvaluatorsJson = null;
                // WinEvaluatorsJson is read only when the JSON has that key, which the legacy
                // BattleDescription format can carry.
                int winCondIndex = json.IndexOf("\"WinEvaluatorsJson\"");
                if (winCondIndex >= 0)
                {
                    int colIndex = json.IndexOf(":", winCondIndex);
                    int quoteStart = json.IndexOf("\"", colIndex + 1);
                    if (quoteStart > colIndex)
                    {
                        // 找到该字符串的结束引号（需要跳过转义的引号）
                        int quoteEnd = quoteStart + 1;
                        // A backslash skips the character after it, so an escaped quote does not
                        // end the string.
                        while (quoteEnd < json.Length)
                        {
                            if (json[quoteEnd] == '"')
                            {
                                break;
                            }
                            if (json[quoteEnd] == '\\')
                            {
                                quoteEnd++; // 跳过转义字符
                            }
                            quoteEnd++;
                        }
                        if (quoteEnd < json.Length)
                        {
                            winEvaluatorsJson = UnescapeJsonString(json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1));
                        }
                    }
                }

                // A result needs at least one team or some win-condition text.
                if (pairs.Count == 0 && string.IsNullOrEmpty(winEvaluatorsJson))
                {
                    UnityEngine.Debug.LogWarning($"[MultiTeamCampaignSerialization] 手动解析JSON：未解析到队伍数据且无胜利条件");
                    return null;
                }
                
                UnityEngine.Debug.Log($"[MultiTeamCampaignSerialization] 手动解析JSON：成功解析 {pairs.Count} 个队伍，胜利条件: {(!string.IsNullOrEmpty(winEvaluatorsJson) ? "有" : "无")}");

                return new ExtendedCampaignData { ExtendedTeamUnitsArray = pairs.ToArray(), WinEvaluatorsJson = winEvaluatorsJson };
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 手动解析JSON失败: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }
        
        /// <summary>
        /// 从JSON字符串解析TeamUnitsPair对象
        /// </summary>
        private static TeamUnitsPair ParseTeamUnitsPairFromJson(string json)
        {
            // Fields missing from the object keep their defaults: numbers 0, TeamName null, Units
            // null. Each key is found at its first occurrence in the object text; the team fields
            // are written before Units, so they are found before any unit's fields.
            try
            {
                var pair = new TeamUnitsPair();
                
                // 解析TeamID
                ParseIntFromJson(json, "\"TeamID\"", out pair.TeamID);
                
                // 解析颜色
                ParseFloatFromJson(json, "\"ColorR\"", out pair.ColorR);
                ParseFloatFromJson(json, "\"ColorG\"", out pair.ColorG);
                ParseFloatFromJson(json, "\"ColorB\"", out pair.ColorB);
                ParseFloatFromJson(json, "\"Alpha\"", out pair.Alpha);
                ParseFloatFromJson(json, "\"Emission\"", out pair.Emission);
                
                // 解析TeamName
                int nameIndex = json.IndexOf("\"TeamName\"");
                if (nameIndex >= 0)
                {
                    int colIndex = json.IndexOf(":", nameIndex);
                    if (colIndex > nameIndex)
                    {
                        int quoteStart = json.IndexOf("\"", colIndex + 1);
                        if (quoteStart > colIndex)
                        {
                            // 找到名称字符串的结束位置（需要处理转义字符）
                            int quoteEnd = quoteStart + 1;
                            while (quoteEnd < json.Length)
                            {
                                // The closing quote is the first one not directly preceded by a
                                // backslash.
                                if (json[quoteEnd] == '"' && (quoteEnd == 0 || json[quoteEnd - 1] != '\\'))
                                {
                                    break;
                                }
                                quoteEnd++;
                            }
                            if (quoteEnd < json.Length)
                            {
                                pair.TeamName = json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                                // 反转义
                                pair.TeamName = pair.TeamName.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
                            }
                        }
                    }
                }
                
                // 解析Units数组
                int unitsIndex = json.IndexOf("\"Units\"");
                if (unitsIndex >= 0)
                {
                    // The same bracket counting as for the team array, limited to this object's
                    // Units array.
                    int arrayStart = json.IndexOf("[", unitsIndex);
                    if (arrayStart >= 0)
                    {
                        int bracketCount = 0;
                        int arrayEnd = arrayStart;
                        for (int i = arrayStart; i < json.Length; i++)
                        {
                            if (json[i] == '[') bracketCount++;
                            else if (json[i] == ']')
                            {
                                bracketCount--;
                                if (bracketCount == 0)
                                {
                                    arrayEnd = i;
                                    break;
                                }
                            }
                        }
                        
                        if (arrayEnd > arrayStart)
                        {
                            string unitsContent = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                            var units = new List<SerializedLayoutUnit>();
                            
                            // 解析每个SerializedLayoutUnit
                            int unitObjStart = 0;
                            // Each unit object is found by brace counting and parsed on its own;
                            // null results are dropped, so the array can be shorter than the one
                            // that was written.
                            while (unitObjStart < unitsContent.Length)
                            {
                                int unitOpenIndex = unitsContent.IndexOf("{", unitObjStart);
                                if (unitOpenIndex < 0) break;
                                
                                int unitBracketCount = 0;
                                int unitCloseIndex = unitOpenIndex;
                                for (int i = unitOpenIndex; i < unitsContent.Length; i++)
                                {
                                    if (unitsContent[i] == '{') unitBracketCount++;
                                    else if (unitsContent[i] == '}')
                                    {
                                        unitBracketCount--;
                                        if (unitBracketCount == 0)
                                        {
                                            unitCloseIndex = i;
                                            break;
                                        }
                                    }
                                }
                                
                                if (unitCloseIndex <= unitOpenIndex) break;
                                
                                string unitContent = unitsContent.Substring(unitOpenIndex, unitCloseIndex - unitOpenIndex + 1);
                                var unit = ParseSerializedLayoutUnitFromJson(unitContent);
                                if (unit != null)
                                {
                                    units.Add(unit);
                                }
                                
                                unitObjStart = unitCloseIndex + 1;
                            }
                            
                            pair.Units = units.ToArray();
                        }
                    }
                }
                
                return pair;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 解析TeamUnitsPair失败: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 从JSON字符串解析SerializedLayoutUnit对象
        /// </summary>
        private static SerializedLayoutUnit ParseSerializedLayoutUnitFromJson(string json)
        {
            try
            {
                // The quotes kept in each key keep the lookups apart: "UnitBlueprintID" with its
                // quotes does not match inside "UnitBlueprintModID".
                var unit = new SerializedLayoutUnit();
                
                ParseIntFromJson(json, "\"UnitBlueprintModID\"", out unit.UnitBlueprintModID);
                ParseIntFromJson(json, "\"UnitBlueprintID\"", out unit.UnitBlueprintID);
                ParseFloatFromJson(json, "\"PositionX\"", out unit.PositionX);
                ParseFloatFromJson(json, "\"PositionY\"", out unit.PositionY);
                ParseFloatFromJson(json, "\"PositionZ\"", out unit.PositionZ);
                ParseFloatFromJson(json, "\"Rotation\"", out unit.Rotation);
                
                // 解析RuntimeRefGuid
                int runtimeRefIndex = json.IndexOf("\"RuntimeRefGuid\"");
                if (runtimeRefIndex >= 0)
                {
                    int colIndex = json.IndexOf(":", runtimeRefIndex);
                    int quoteStart = json.IndexOf("\"", colIndex + 1);
                    if (quoteStart > colIndex)
                    {
                        int quoteEnd = quoteStart + 1;
                        while (quoteEnd < json.Length)
                        {
                            if (json[quoteEnd] == '"' && (quoteEnd == 0 || json[quoteEnd - 1] != '\\'))
                            {
                                break;
                            }
                            quoteEnd++;
                        }
                        if (quoteEnd < json.Length)
                        {
                            unit.RuntimeRefGuid = UnescapeJsonString(json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1));
                        }
                    }
                }
                
                // 解析CampaignUnit (bool)
                int campaignUnitIndex = json.IndexOf("\"CampaignUnit\"");
                if (campaignUnitIndex >= 0)
                {
                    int colIndex = json.IndexOf(":", campaignUnitIndex);
                    if (colIndex > campaignUnitIndex)
                    {
                        int valueStart = colIndex + 1;
                        // The value runs to the next comma, brace or line break; only the exact
                        // text true gives true, while any other value or a missing key gives
                        // false.
                        int valueEnd = json.IndexOfAny(new[] { ',', '}', '\n', '\r' }, valueStart);
                        string valueStr = (valueEnd > valueStart) ? json.Substring(valueStart, valueEnd - valueStart) : json.Substring(valueStart);
                        valueStr = valueStr.Trim();
                        unit.CampaignUnit = (valueStr == "true");
                    }
                }
                
                return unit;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[MultiTeamCampaignSerialization] 解析SerializedLayoutUnit失败: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 从JSON字符串解析float值
        /// </summary>
        private static void ParseFloatFromJson(string json, string fieldName, out float value)
        {
            // Starts from 0, so a missing key or an unparsable value yields 0. Example: in
            // {"ColorR":0.25,"ColorG":1} the value for ColorR runs from after the colon to the
            // comma, giving "0.25" and 0.25f.
            value = 0f;
            int fieldIndex = json.IndexOf(fieldName);
            if (fieldIndex >= 0)
            {
                int colIndex = json.IndexOf(":", fieldIndex);
                if (colIndex > fieldIndex)
                {
                    int valueStart = colIndex + 1;
                    // With no delimiter after the value, the rest of the string is used.
                    int valueEnd = json.IndexOfAny(new[] { ',', '}', '\n', '\r' }, valueStart);
                    string valueStr = (valueEnd > valueStart) ? json.Substring(valueStart, valueEnd - valueStart) : json.Substring(valueStart);
                    valueStr = valueStr.Trim();
                    
                    // Parsed with the invariant culture to match how BuildExtendedDataJsonManually
                    // wrote the number.
                    if (float.TryParse(valueStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatValue))
                    {
                        value = floatValue;
                    }
                }
            }
        }
        
        /// <summary>
        /// 从JSON字符串解析int值
        /// </summary>
        private static void ParseIntFromJson(string json, string fieldName, out int value)
        {
            // The same scan as ParseFloatFromJson for integers; a missing or non-numeric value
            // yields 0. Example: "TeamID":7, gives 7.
            value = 0;
            int fieldIndex = json.IndexOf(fieldName);
            if (fieldIndex >= 0)
            {
                int colIndex = json.IndexOf(":", fieldIndex);
                if (colIndex > fieldIndex)
                {
                    int valueStart = colIndex + 1;
                    int valueEnd = json.IndexOfAny(new[] { ',', '}', '\n', '\r' }, valueStart);
                    string valueStr = (valueEnd > valueStart) ? json.Substring(valueStart, valueEnd - valueStart) : json.Substring(valueStart);
                    valueStr = valueStr.Trim();
                    
                    if (int.TryParse(valueStr, out int intValue))
                    {
                        value = intValue;
                    }
                }
            }
        }
    }
}
