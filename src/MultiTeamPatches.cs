/*
 * Extends the game's Red/Blue team handling to further Team values by installing Harmony patches
 * on the palette, team color, team singleton, team holder, team utility, win condition and unit UI
 * types. Most prefixes let Red and Blue fall through to the original method and answer other teams
 * themselves from the static color, alpha and emission tables. Materials for extra teams are built
 * on first request from the Red (else Blue) material, hue-shifted toward the team color by
 * ChangeHue, and cached per palette or per TeamColor component. RegisterTeamColor updates the
 * tables and drops that team's cached materials so the next request rebuilds them. ApplyPatches
 * must run before any of this takes effect, and PatchConcreteTeamSingletons must be called
 * separately for each concrete singleton type.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Landfall.TABS;

namespace Mod_Name
{
    /// <summary>
    /// 多队伍系统补丁：为第3个及以上的队伍提供颜色、材质、队伍切换与界面染色支持。
    /// </summary>
    internal static class MultiTeamPatches
    {
        // 额外队伍的枚举值
        public const int TeamGreen = 2;
        public const int TeamYellow = 3;
        public const int TeamPurple = 4;
        public const int TeamOrange = 5;

        /// <summary>
        /// Display color per team. RegisterTeamColor adds or overwrites entries and always stores
        /// alpha 1 here, keeping the requested alpha in s_teamAlphas instead. GetTeamColor returns
        /// the Red and Blue entries, but the GetColor and GetMaterial prefixes never read them
        /// because those teams fall through to the original methods. A team with no entry gets
        /// magenta from GetColor and white everywhere else.
        /// </summary>
        private static Dictionary<Landfall.TABS.Team, Color> s_teamColors = new Dictionary<Landfall.TABS.Team, Color>
        {
            { Landfall.TABS.Team.Red, new Color(238f / 255f, 110f / 255f, 102f / 255f, 1.0f) },
            { Landfall.TABS.Team.Blue, new Color(177f / 255f, 197f / 255f, 1.0f, 1.0f) },
            { (Landfall.TABS.Team)TeamGreen, new Color(0.2f, 0.8f, 0.2f, 1.0f) },
            { (Landfall.TABS.Team)TeamYellow, new Color(1.0f, 0.9f, 0.2f, 1.0f) },
            { (Landfall.TABS.Team)TeamPurple, new Color(0.6f, 0.2f, 0.8f, 1.0f) },
            { (Landfall.TABS.Team)TeamOrange, new Color(1.0f, 0.5f, 0.2f, 1.0f) }
        };
        /// <summary>
        /// Filled only by RegisterTeamColor, with alpha clamped to 0..1 and emission to 0..2. The
        /// preset entries in s_teamColors have no entries in these two tables, so the material
        /// builders treat those teams as fully opaque (1) with no emission (0).
        /// </summary>
        private static Dictionary<Landfall.TABS.Team, float> s_teamAlphas = new Dictionary<Landfall.TABS.Team, float>();
        private static Dictionary<Landfall.TABS.Team, float> s_teamEmissions = new Dictionary<Landfall.TABS.Team, float>();


        // 缓存每个调色板和颜色主题为不同team生成的材质
        private static Dictionary<int, Dictionary<Landfall.TABS.Team, Material>> s_paletteTeamMaterials = new Dictionary<int, Dictionary<Landfall.TABS.Team, Material>>();
        /// <summary>
        /// Material caches for teams other than Red and Blue. The first is keyed by GetPaletteKey
        /// of a TeamColorPaletteData, the second by the Unity instance ID of a TeamColor component.
        /// Inner entries are removed only by ClearTeamMaterialCache, and nothing in this class
        /// removes outer entries.
        /// </summary>
        private static Dictionary<int, Dictionary<Landfall.TABS.Team, Material>> s_teamColorMaterials = new Dictionary<int, Dictionary<Landfall.TABS.Team, Material>>();

        // 按运行时类型存储不同team的实例
        private static Dictionary<Type, Dictionary<Landfall.TABS.Team, MonoBehaviour>> s_teamInstances = new Dictionary<Type, Dictionary<Landfall.TABS.Team, MonoBehaviour>>();

        /// <summary>
        /// Installs every patch under one Harmony ID, then the input patches. All steps share one
        /// try block, so an exception in any step skips the steps after it and is only logged. A
        /// target method that reflection does not find is skipped quietly inside each Patch helper.
        /// The final log counts only values the Team enum defines, which excludes cast values such
        /// as TeamGreen unless the enum defines them.
        /// </summary>
        public static void ApplyPatches()
        {
            try
            {
                Debug.Log("[MultiTeamPatches] 正在应用多队伍系统补丁...");

                var harmony = new Harmony("Mod_Name.MultiTeam");

                PatchTeamColorPaletteData(harmony);
                PatchTeamColor(harmony);
                PatchTeamSingletons(harmony);
                PatchTeamHolder(harmony);
                PatchTeamUtlity(harmony);
                PatchWinCondition(harmony);
                PatchTABCUnitUI(harmony);

                MultiTeamInputPatches.ApplyPatches();

                Debug.Log("[MultiTeamPatches] 多队伍系统补丁应用完成！");
                Debug.Log($"[MultiTeamPatches] 当前支持队伍数: {Enum.GetValues(typeof(Landfall.TABS.Team)).Length}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MultiTeamPatches] 应用补丁时发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// GetMethod by name with default binding finds only public members; when a method is not
        /// found, that part stays unpatched and the original runs for every team.
        /// </summary>
        private static void PatchTeamColorPaletteData(Harmony harmony)
        {
            var getColorMethod = typeof(TeamColorPaletteData).GetMethod("GetColor");
            if (getColorMethod != null)
            {
                harmony.Patch(getColorMethod, prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamColorPaletteData_GetColor_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }

            var getMaterialMethod = typeof(TeamColorPaletteData).GetMethod("GetMaterial");
            if (getMaterialMethod != null)
            {
                harmony.Patch(getMaterialMethod, prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamColorPaletteData_GetMaterial_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// Returning true runs the original GetColor for Red and Blue. For any other team it
        /// returns false, so the original is skipped and __result is the table color, or magenta
        /// when the team has no entry. The palette instance is not consulted, so an extra team gets
        /// the same color from every palette.
        /// </summary>
        private static bool TeamColorPaletteData_GetColor_Prefix(TeamColorPaletteData __instance, Landfall.TABS.Team team, ref Color __result)
        {
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return true; // 使用原始逻辑
            }

            if (s_teamColors.ContainsKey(team))
            {
                __result = s_teamColors[team];
                return false;
            }

            __result = Color.magenta;
            return false;
        }

        /// <summary>
        /// Builds and caches a material for a team other than Red and Blue, then returns false to
        /// skip the original. Palettes with equal GetPaletteKey values share one cache. Shader
        /// choice depends on the team's alpha and emission; the base color is then hue-shifted
        /// toward the team color, alpha and emission are applied, and the finished material is
        /// stored before being returned.
        /// </summary>
        private static bool TeamColorPaletteData_GetMaterial_Prefix(TeamColorPaletteData __instance, Landfall.TABS.Team team, ref Material __result)
        {
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return true; // 使用原始逻辑
            }

            int paletteKey = GetPaletteKey(__instance);

            if (!s_paletteTeamMaterials.ContainsKey(paletteKey))
            {
                s_paletteTeamMaterials[paletteKey] = new Dictionary<Landfall.TABS.Team, Material>();
            }

            var materials = s_paletteTeamMaterials[paletteKey];

            // A cached material is returned as is. Its settings reflect the table values at the
            // time it was built, until RegisterTeamColor clears it.
            if (materials.ContainsKey(team))
            {
                __result = materials[team];
                return false;
            }

            Material baseMaterial = __instance.m_materialRed;
            if (baseMaterial == null)
            {
                baseMaterial = __instance.m_materialBlue;
            }

            // Nothing is cached on this path, so the warning is logged again on every request for
            // this palette and team.
            if (baseMaterial == null)
            {
                Debug.LogWarning($"[MultiTeamPatches] TeamColorPaletteData没有Red或Blue材质，无法为队伍{team}创建材质");
                __result = null;
                return false;
            }

            // 获取自定义队伍属性
            Color customColor = s_teamColors.ContainsKey(team) ? s_teamColors[team] : Color.white;
            // Teams never registered through RegisterTeamColor, including the preset extra-team
            // entries, get alpha 1 and emission 0 here and so take the plain clone path below.
            float alpha = s_teamAlphas.ContainsKey(team) ? s_teamAlphas[team] : 1.0f;
            float emission = s_teamEmissions.ContainsKey(team) ? s_teamEmissions[team] : 0.0f;

            // 需要发光/透明时，尝试创建一个支持的shader
            bool needsEmissionSupport = emission > 0f;
            bool needsAlphaSupport = alpha < 1.0f;

            Material material = null;
            Shader workingShader = null;

            // Only teams registered with emission above 0 or alpha below 1 take this branch. All
            // others clone the base material below, keeping its shader and all of its properties.
            if (needsEmissionSupport || needsAlphaSupport)
            {
                // 优先尝试使用标准shader
                Shader standardShader = Shader.Find("Standard");
                // A material made from a shader starts with that shader's default properties, not
                // the base material's. This is why textures are copied below whenever the shaders
                // differ.
                if (standardShader != null)
                {
                    // 创建Standard shader材质，它通常支持发光和透明
                    material = new Material(standardShader);
                    workingShader = standardShader;
                }
                else
                {
                    // 如果找不到Standard shader，尝试使用带透明度支持的shader
                    Shader transparentShader = Shader.Find("Unlit/Transparent");
                    if (transparentShader != null)
                    {
                        material = new Material(transparentShader);
                        workingShader = transparentShader;
                    }
                    else
                    {
                        // 如果都不行，使用基础材质并记录警告
                        material = new Material(baseMaterial);
                        workingShader = material.shader;
                        Debug.LogWarning($"[MultiTeamPatches] TeamColorPaletteData无法找到支持发光/透明的shader，使用基础材质");
                    }
                }

                // 如果使用了不同的shader，从基础材质复制纹理和必要属性
                if (material != null && material.shader != baseMaterial.shader)
                {
                    // 主纹理
                    if (baseMaterial.HasProperty("_MainTex") && material.HasProperty("_MainTex"))
                    {
                        // Each texture is copied only when both shaders declare the property.
                        // Colors are not copied here because they are recomputed from the base
                        // material further down.
                        material.SetTexture("_MainTex", baseMaterial.GetTexture("_MainTex"));
                    }

                    // 法线贴图
                    if (baseMaterial.HasProperty("_BumpMap") && material.HasProperty("_BumpMap"))
                    {
                        material.SetTexture("_BumpMap", baseMaterial.GetTexture("_BumpMap"));
                        if (baseMaterial.HasProperty("_BumpScale") && material.HasProperty("_BumpScale"))
                        {
                            material.SetFloat("_BumpScale", baseMaterial.GetFloat("_BumpScale"));
                        }
                    }

                    // 金属度/光滑度贴图
                    if (baseMaterial.HasProperty("_MetallicGlossMap") && material.HasProperty("_MetallicGlossMap"))
                    {
                        material.SetTexture("_MetallicGlossMap", baseMaterial.GetTexture("_MetallicGlossMap"));
                    }
                }
            }

            // 如果没有创建新材质，使用基础材质的副本
            if (material == null)
            {
                material = new Material(baseMaterial);
                workingShader = material.shader;
            }

            // Enum ToString gives the number for a value the enum does not name, so a base named
            // Body and team value 2 becomes Body_2 in that case.
            material.name = baseMaterial.name + "_" + team.ToString();

            // 获取基础颜色
            Color baseColor = Color.white;
            // Takes the first of four color properties the base material has. A material with both
            // _Color and _BaseColor therefore uses _Color, and white is used when it has none.
            if (baseMaterial.HasProperty("_Color"))
            {
                baseColor = baseMaterial.GetColor("_Color");
            }
            else if (baseMaterial.HasProperty("_BaseColor"))
            {
                baseColor = baseMaterial.GetColor("_BaseColor");
            }
            else if (baseMaterial.HasProperty("_MainColor"))
            {
                baseColor = baseMaterial.GetColor("_MainColor");
            }
            else if (baseMaterial.HasProperty("_TintColor"))
            {
                baseColor = baseMaterial.GetColor("_TintColor");
            }

            // 应用自定义颜色（色调叠加）
            Color tintedColor = ChangeHue(baseColor, customColor);

            // 应用透明度
            Color finalColor = new Color(tintedColor.r, tintedColor.g, tintedColor.b, alpha);

            // 设置颜色属性
            if (material.HasProperty("_Color"))
            {
                // The same final color goes into each of the four color properties the new
                // material declares, whichever one the base color came from.
                material.SetColor("_Color", finalColor);
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", finalColor);
            }
            if (material.HasProperty("_MainColor"))
            {
                material.SetColor("_MainColor", finalColor);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", finalColor);
            }

            // 应用发光度（使用自定义颜色增强亮度）
            if (emission > 0f)
            {
                // 获取基础发光颜色或使用自定义颜色
                Color emissionColor = Color.black;
                // _EmissionColor takes precedence over _Emission. When the base material has
                // neither, the color stays black and the team color is used instead.
                if (baseMaterial.HasProperty("_EmissionColor"))
                {
                    emissionColor = baseMaterial.GetColor("_EmissionColor");
                }
                else if (baseMaterial.HasProperty("_Emission"))
                {
                    emissionColor = baseMaterial.GetColor("_Emission");
                }

                // 如果没有发光颜色，使用自定义颜色增强亮度
                Color emissionTint;
                // Either source is multiplied by the emission strength, and Unity's
                // Color-times-float scales alpha as well. For example, orange (1, 0.5, 0.2, 1) at
                // strength 1.5 gives (1.5, 0.75, 0.3, 1.5).
                if (emissionColor != Color.black)
                {
                    emissionTint = ChangeHue(emissionColor, customColor) * emission;
                }
                else
                {
                    // 使用自定义颜色增强亮度
                    emissionTint = customColor * emission;
                }

                // 设置发光属性
                if (material.HasProperty("_EmissionColor"))
                {
                    // The _EMISSION keyword is enabled alongside the color because shaders such as
                    // Standard only read the emission color in their emission variant. The
                    // realtime-emissive flag marks the material as emitting for global
                    // illumination.
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", emissionTint);
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else if (material.HasProperty("_Emission"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_Emission", emissionTint);
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }

                // _EmissionIntensity is set in addition to the color property, for shaders that
                // declare it.
                if (material.HasProperty("_EmissionIntensity"))
                {
                    material.SetFloat("_EmissionIntensity", emission);
                }

                // 如果 shader 不支持发光属性，记录警告
                if (!material.HasProperty("_EmissionColor") && !material.HasProperty("_Emission"))
                {
                    Debug.LogWarning($"[MultiTeamPatches] TeamColorPaletteData材质 {material.name} 的Shader {workingShader?.name ?? "null"} 不支持发光度属性，已通过增强颜色亮度模拟发光效果");
                }
            }
            else
            {
                // 清除发光效果
                if (material.HasProperty("_EmissionColor") || material.HasProperty("_Emission"))
                {
                    // This branch is reached only when emission is 0. A cloned base material can
                    // carry the base's own emission, so it is switched off and zeroed here to keep
                    // extra teams from glowing.
                    material.DisableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                    if (material.HasProperty("_Emission"))
                    {
                        material.SetColor("_Emission", Color.black);
                    }
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
            }

            // 应用材质透明度
            if (alpha < 1.0f)
            {
                // 检查shader是否真正支持透明
                bool supportsTransparent = material.HasProperty("_SrcBlend") ||
                                         material.HasProperty("_Mode") ||
                                         (workingShader != null && (workingShader.name.Contains("Transparent") || workingShader.name.Contains("Alpha")));

                // A shader counts as transparent-capable if it has blend or _Mode properties, or
                // if its name contains Transparent or Alpha. Standard has _Mode, and
                // Unlit/Transparent matches by name.
                if (supportsTransparent)
                {
                    // 使用真正的透明渲染
                    if (material.HasProperty("_SrcBlend"))
                    {
                        // Classic alpha blending: the source is weighted by its alpha and the
                        // destination by one minus that alpha.
                        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    }
                    if (material.HasProperty("_DstBlend"))
                    {
                        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }

                    // Drawing in the transparent queue puts these materials after opaque geometry,
                    // so the blend has something behind it to mix with.
                    material.renderQueue = 3000; // Transparent queue
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");

                    if (material.HasProperty("_Mode"))
                    {
                        material.SetFloat("_Mode", 3); // Transparent mode
                    }

                    material.SetOverrideTag("RenderType", "Transparent");
                }
                else
                {
                    // 模拟透明：通过降低颜色亮度来模拟半透明效果
                    // 即使shader不支持透明，视觉上也会有改变
                    Color simulatedColor = new Color(finalColor.r * alpha, finalColor.g * alpha, finalColor.b * alpha, 1.0f);
                    // The fallback darkens RGB by alpha and forces alpha to 1. With alpha 0.5, a
                    // final color (0.8, 0.4, 0.2) becomes (0.4, 0.2, 0.1, 1).
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", simulatedColor);
                    }
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", simulatedColor);
                    }
                    if (material.HasProperty("_MainColor"))
                    {
                        material.SetColor("_MainColor", simulatedColor);
                    }
                    Debug.LogWarning($"[MultiTeamPatches] TeamColorPaletteData材质 {material.name} 的Shader {workingShader?.name ?? "null"} 不支持透明度，已通过降低颜色亮度模拟半透明效果: Alpha={alpha:F2}, 模拟颜色={simulatedColor}");
                }
            }
            else
            {
                // 确保是不透明的
                if (material.HasProperty("_Mode"))
                {
                    material.SetFloat("_Mode", 0); // Opaque mode
                }
                // Taken for alpha 1, which is the default for any team not registered with a lower
                // alpha.
                material.DisableKeyword("_ALPHABLEND_ON");
                material.SetOverrideTag("RenderType", "Opaque");
            }

            // The material is cached only after all settings are applied, so later calls for this
            // palette and team return this same instance.
            materials[team] = material;
            __result = material;
            return false;
        }

        /// <summary>
        /// Combines the color index with the instance IDs of the red and blue materials by
        /// multiply-by-31 hashing, skipping either material when it is null. Index 2 with IDs 100
        /// and 200 gives 2*31+100 = 162, then 162*31+200 = 5222. Two palettes with the same index
        /// and the same material objects therefore share one cache entry.
        /// </summary>
        private static int GetPaletteKey(TeamColorPaletteData palette)
        {
            int key = palette.ColorIndex;
            if (palette.m_materialRed != null)
            {
                key = key * 31 + palette.m_materialRed.GetInstanceID();
            }
            if (palette.m_materialBlue != null)
            {
                key = key * 31 + palette.m_materialBlue.GetInstanceID();
            }
            return key;
        }

        /// <summary>
        /// Targets the non-public instance GetTeamMaterial and the UpdateTeamColors overload that
        /// takes a single int. Either one stays unpatched when reflection finds no match.
        /// </summary>
        private static void PatchTeamColor(Harmony harmony)
        {
            var getTeamMaterialMethod = typeof(TeamColor).GetMethod("GetTeamMaterial",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (getTeamMaterialMethod != null)
            {
                harmony.Patch(getTeamMaterialMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(
                        nameof(TeamColor_GetTeamMaterial_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }

            var updateTeamColorsMethod = typeof(TeamColor).GetMethod("UpdateTeamColors",
                BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
            if (updateTeamColorsMethod != null)
            {
                harmony.Patch(updateTeamColorsMethod,
                    transpiler: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(
                        nameof(TeamColor_UpdateTeamColors_Transpiler), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// Uses the same material-building steps as the palette prefix, but reads the component's
        /// redMaterial and blueMaterial and caches by the TeamColor component's instance ID. Each
        /// component therefore gets its own material instance for each extra team, even when
        /// components share base materials.
        /// </summary>
        private static bool TeamColor_GetTeamMaterial_Prefix(TeamColor __instance, Landfall.TABS.Team team, ref Material __result)
        {
            // 只处理非红蓝队伍
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return true; // 使用原始逻辑
            }

            int instanceId = __instance.GetInstanceID();
            if (!s_teamColorMaterials.ContainsKey(instanceId))
            {
                s_teamColorMaterials[instanceId] = new Dictionary<Landfall.TABS.Team, Material>();
            }

            var materials = s_teamColorMaterials[instanceId];

            // Entries here are dropped only by ClearTeamMaterialCache, which RegisterTeamColor
            // calls for the team it changes.
            if (materials.ContainsKey(team))
            {
                __result = materials[team];
                return false;
            }

            Material baseMaterial = __instance.redMaterial;
            if (baseMaterial == null)
            {
                baseMaterial = __instance.blueMaterial;
            }

            // Returns null without caching, so the warning repeats on every call for this
            // component and team.
            if (baseMaterial == null)
            {
                Debug.LogWarning($"[MultiTeamPatches] TeamColor没有Red或Blue材质，无法为队伍{team}创建材质");
                __result = null;
                return false;
            }

            // 获取自定义队伍属性
            Color customColor = s_teamColors.ContainsKey(team) ? s_teamColors[team] : Color.white;
            float alpha = s_teamAlphas.ContainsKey(team) ? s_teamAlphas[team] : 1.0f;
            float emission = s_teamEmissions.ContainsKey(team) ? s_teamEmissions[team] : 0.0f;

            // 需要发光/透明时，尝试创建一个支持的shader
            bool needsEmissionSupport = emission > 0f;
            bool needsAlphaSupport = alpha < 1.0f;

            Material material = null;
            Shader workingShader = null;

            // Branch condition, shader order and texture copying match the palette version, so a
            // change to one usually needs the same change in the other.
            if (needsEmissionSupport || needsAlphaSupport)
            {
                // 优先尝试使用标准shader
                Shader standardShader = Shader.Find("Standard");
                if (standardShader != null)
                {
                    // 创建Standard shader材质，它通常支持发光和透明
                    material = new Material(standardShader);
                    workingShader = standardShader;
                }
                else
                {
                    // 如果找不到Standard shader，尝试使用带透明度支持的shader
                    Shader transparentShader = Shader.Find("Unlit/Transparent");
                    if (transparentShader != null)
                    {
                        material = new Material(transparentShader);
                        workingShader = transparentShader;
                    }
                    else
                    {
                        // 如果都不行，使用基础材质并记录警告
                        material = new Material(baseMaterial);
                        workingShader = material.shader;
                        Debug.LogWarning($"[MultiTeamPatches] TeamColor无法找到支持发光/透明的shader，使用基础材质");
                    }
                }

                // 如果使用了不同的shader，从基础材质复制纹理和必要属性
                if (material != null && material.shader != baseMaterial.shader)
                {
                    // 主纹理
                    if (baseMaterial.HasProperty("_MainTex") && material.HasProperty("_MainTex"))
                    {
                        material.SetTexture("_MainTex", baseMaterial.GetTexture("_MainTex"));
                    }

                    // 法线贴图
                    if (baseMaterial.HasProperty("_BumpMap") && material.HasProperty("_BumpMap"))
                    {
                        material.SetTexture("_BumpMap", baseMaterial.GetTexture("_BumpMap"));
                        if (baseMaterial.HasProperty("_BumpScale") && material.HasProperty("_BumpScale"))
                        {
                            material.SetFloat("_BumpScale", baseMaterial.GetFloat("_BumpScale"));
                        }
                    }

                    // 金属度/光滑度贴图
                    if (baseMaterial.HasProperty("_MetallicGlossMap") && material.HasProperty("_MetallicGlossMap"))
                    {
                        material.SetTexture("_MetallicGlossMap", baseMaterial.GetTexture("_MetallicGlossMap"));
                    }
                }
            }

            // 如果没有创建新材质，使用基础材质的副本
            if (material == null)
            {
                material = new Material(baseMaterial);
                workingShader = material.shader;
            }

            // Red and Blue never reach this point, so the suffix is always an extra team's name or
            // number.
            material.name = baseMaterial.name + "_" + team.ToString();

            // 获取基础颜色
            Color baseColor = Color.white;
            if (baseMaterial.HasProperty("_Color"))
            {
                baseColor = baseMaterial.GetColor("_Color");
            }
            else if (baseMaterial.HasProperty("_BaseColor"))
            {
                baseColor = baseMaterial.GetColor("_BaseColor");
            }
            else if (baseMaterial.HasProperty("_MainColor"))
            {
                baseColor = baseMaterial.GetColor("_MainColor");
            }
            else if (baseMaterial.HasProperty("_TintColor"))
            {
                baseColor = baseMaterial.GetColor("_TintColor");
            }

            // 应用自定义颜色（色调叠加）
            Color tintedColor = ChangeHue(baseColor, customColor);

            // 应用透明度
            Color finalColor = new Color(tintedColor.r, tintedColor.g, tintedColor.b, alpha);

            // 设置颜色属性
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", finalColor);
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", finalColor);
            }
            if (material.HasProperty("_MainColor"))
            {
                material.SetColor("_MainColor", finalColor);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", finalColor);
            }

            // 应用发光度（使用自定义颜色增强亮度）
            if (emission > 0f)
            {
                // 获取基础发光颜色或使用自定义颜色
                Color emissionColor = Color.black;
                if (baseMaterial.HasProperty("_EmissionColor"))
                {
                    emissionColor = baseMaterial.GetColor("_EmissionColor");
                }
                else if (baseMaterial.HasProperty("_Emission"))
                {
                    emissionColor = baseMaterial.GetColor("_Emission");
                }

                // 如果没有发光颜色，使用自定义颜色增强亮度
                Color emissionTint;
                // When the base has no emission color, the raw team color scaled by strength is
                // used, so the glow follows the registered color exactly rather than a hue-shifted
                // one.
                if (emissionColor != Color.black)
                {
                    emissionTint = ChangeHue(emissionColor, customColor) * emission;
                }
                else
                {
                    // 使用自定义颜色增强亮度
                    emissionTint = customColor * emission;
                }

                // 设置发光属性
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", emissionTint);
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else if (material.HasProperty("_Emission"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_Emission", emissionTint);
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }

                if (material.HasProperty("_EmissionIntensity"))
                {
                    material.SetFloat("_EmissionIntensity", emission);
                }

                // 如果 shader 不支持发光属性，记录警告
                if (!material.HasProperty("_EmissionColor") && !material.HasProperty("_Emission"))
                {
                    Debug.LogWarning($"[MultiTeamPatches] TeamColor材质 {material.name} 的Shader {workingShader?.name ?? "null"} 不支持发光度属性，已通过增强颜色亮度模拟发光效果");
                }
            }
            else
            {
                // 清除发光效果
                if (material.HasProperty("_EmissionColor") || material.HasProperty("_Emission"))
                {
                    material.DisableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                    if (material.HasProperty("_Emission"))
                    {
                        material.SetColor("_Emission", Color.black);
                    }
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
            }

            // 应用材质透明度
            if (alpha < 1.0f)
            {
                // 检查shader是否真正支持透明
                bool supportsTransparent = material.HasProperty("_SrcBlend") ||
                                         material.HasProperty("_Mode") ||
                                         (workingShader != null && (workingShader.name.Contains("Transparent") || workingShader.name.Contains("Alpha")));

                // The same capability test as the palette version decides between real blending
                // and the darkened fallback.
                if (supportsTransparent)
                {
                    // 使用真正的透明渲染
                    if (material.HasProperty("_SrcBlend"))
                    {
                        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    }
                    if (material.HasProperty("_DstBlend"))
                    {
                        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }

                    material.renderQueue = 3000; // Transparent queue
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");

                    if (material.HasProperty("_Mode"))
                    {
                        material.SetFloat("_Mode", 3); // Transparent mode
                    }

                    material.SetOverrideTag("RenderType", "Transparent");
                }
                else
                {
                    // 模拟透明：通过降低颜色亮度来模拟半透明效果
                    // 即使shader不支持透明，视觉上也会有改变
                    Color simulatedColor = new Color(finalColor.r * alpha, finalColor.g * alpha, finalColor.b * alpha, 1.0f);
                    // Unlike the blended path, the fallback leaves alpha at 1, so the material
                    // still renders as opaque.
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", simulatedColor);
                    }
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", simulatedColor);
                    }
                    if (material.HasProperty("_MainColor"))
                    {
                        material.SetColor("_MainColor", simulatedColor);
                    }
                    Debug.LogWarning($"[MultiTeamPatches] TeamColor材质 {material.name} 的Shader {workingShader?.name ?? "null"} 不支持透明度，已通过降低颜色亮度模拟半透明效果: Alpha={alpha:F2}, 模拟颜色={simulatedColor}");
                }
            }
            else
            {
                // 确保是不透明的
                if (material.HasProperty("_Mode"))
                {
                    material.SetFloat("_Mode", 0); // Opaque mode
                }
                material.DisableKeyword("_ALPHABLEND_ON");
                material.SetOverrideTag("RenderType", "Opaque");
            }

            // Stored per component and team, so the next GetTeamMaterial call for this component
            // skips all of the work above.
            materials[team] = material;
            __result = material;
            return false;
        }

        /// <summary>
        /// Enumerates the original IL of UpdateTeamColors and yields each instruction in its
        /// original order. The first switch opcode is recorded in foundSwitch as it passes through.
        /// </summary>
        private static IEnumerable<CodeInstruction> TeamColor_UpdateTeamColors_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            bool foundSwitch = false;

            for (int i = 0; i < codes.Count; i++)
            {
                if (!foundSwitch && codes[i].opcode == OpCodes.Switch)
                {
                    foundSwitch = true;
                    yield return codes[i];
                }
                else
                {
                    yield return codes[i];
                }
            }
        }

        // TeamSingletons 为泛型类型，补丁需要在具体类型上应用
        private static void PatchTeamSingletons(Harmony harmony)
        {
            Debug.Log("[MultiTeamPatches] TeamSingletons补丁：需要在具体类型上动态应用");
        }

        // TeamSingletons泛型方法，用于为具体类型应用补丁
        public static void PatchConcreteTeamSingletons<T>(Harmony harmony) where T : MonoBehaviour
        {
            // Call once per concrete singleton type. It postfixes that type's non-public instance
            // Awake and prefixes its public static GetTeamInstance. Because the lookup omits
            // FlattenHierarchy, only a GetTeamInstance declared on T itself is found.
            var concreteType = typeof(T);

            var awakeMethod = concreteType.GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            if (awakeMethod != null)
            {
                harmony.Patch(awakeMethod,
                    postfix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamSingletons_Awake_Postfix), BindingFlags.Static | BindingFlags.NonPublic)));
            }

            var getTeamInstanceMethod = concreteType.GetMethod("GetTeamInstance", BindingFlags.Static | BindingFlags.Public);
            if (getTeamInstanceMethod != null)
            {
                harmony.Patch(getTeamInstanceMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamSingletons_GetTeamInstance_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        // 记录运行时创建的非红蓝队伍单例实例
        private static void TeamSingletons_Awake_Postfix(MonoBehaviour __instance)
        {
            // Reads the team from a field named team, first on the base type and then on the
            // runtime type, including non-public fields. An instance with neither field is
            // ignored. Red and Blue are skipped, and other teams are stored by runtime type, so a
            // later Awake for the same type and team replaces the earlier entry.
            var teamType = __instance.GetType();
            var teamField = teamType.BaseType?.GetField("team", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            if (teamField == null)
            {
                teamField = teamType.GetField("team", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            }

            if (teamField == null)
            {
                return;
            }

            var team = (Landfall.TABS.Team)teamField.GetValue(__instance);
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return;
            }

            if (!s_teamInstances.ContainsKey(teamType))
            {
                s_teamInstances[teamType] = new Dictionary<Landfall.TABS.Team, MonoBehaviour>();
            }

            s_teamInstances[teamType][team] = __instance;
            Debug.Log($"[MultiTeamPatches] 新队伍实例已创建: {team} - {teamType.Name}");
        }

        // 非红蓝队伍返回 Awake 中记录的实例（没有则为 null），跳过原始逻辑
        private static bool TeamSingletons_GetTeamInstance_Prefix(Landfall.TABS.Team team, ref MonoBehaviour __result, MethodBase __originalMethod)
        {
            // __originalMethod is the patched GetTeamInstance, so its DeclaringType is the type
            // given to PatchConcreteTeamSingletons. It matches entries that the Awake postfix
            // stored for instances whose runtime type is exactly that type.
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return true;
            }

            // Teams other than Red and Blue get the instance that Awake recorded for the declaring
            // type, or null when none was.
            __result = s_teamInstances.TryGetValue(__originalMethod.DeclaringType, out var instances)
                && instances.TryGetValue(team, out var instance) ? instance : null;
            return false;
        }

        private static void PatchTeamHolder(Harmony harmony)
        {
            var switchTeamMethod = typeof(TeamHolder).GetMethod("SwitchTeam");
            if (switchTeamMethod != null)
            {
                harmony.Patch(switchTeamMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamHolder_SwitchTeam_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// Replaces SwitchTeam for every team, Red and Blue included. The holder moves to the next
        /// value the Team enum defines and wraps at the end. Enum.GetValues returns values sorted
        /// by their underlying numbers, so the cycle follows the enum's numbering. A value the enum
        /// does not define gives index -1 and resets the holder to Red.
        /// </summary>
        private static bool TeamHolder_SwitchTeam_Prefix(TeamHolder __instance)
        {
            // 获取 Team 枚举中定义的所有团队
            Landfall.TABS.Team[] availableTeams = Enum.GetValues(typeof(Landfall.TABS.Team)).Cast<Landfall.TABS.Team>().ToArray();
            int currentIndex = Array.IndexOf(availableTeams, __instance.team);

            if (currentIndex >= 0)
            {
                int nextIndex = (currentIndex + 1) % availableTeams.Length;
                __instance.team = availableTeams[nextIndex];
            }
            else
            {
                __instance.team = Landfall.TABS.Team.Red;
            }

            return false;
        }

        private static void PatchTeamUtlity(Harmony harmony)
        {
            var getOtherTeamMethod = typeof(TeamUtlity).GetMethod("GetOtherTeam");
            if (getOtherTeamMethod != null)
            {
                harmony.Patch(getOtherTeamMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TeamUtlity_GetOtherTeam_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// Handles every team, Red and Blue included, by returning the next defined value and
        /// wrapping to the first. With only two values defined, each maps to the other. An
        /// undefined value, or an enum with a single value, falls back to Red for Blue and to Blue
        /// for anything else.
        /// </summary>
        private static bool TeamUtlity_GetOtherTeam_Prefix(Landfall.TABS.Team team, ref Landfall.TABS.Team __result)
        {
            Landfall.TABS.Team[] availableTeams = Enum.GetValues(typeof(Landfall.TABS.Team)).Cast<Landfall.TABS.Team>().ToArray();
            int currentIndex = Array.IndexOf(availableTeams, team);

            if (currentIndex >= 0 && availableTeams.Length > 1)
            {
                int nextIndex = (currentIndex + 1) % availableTeams.Length;
                __result = availableTeams[nextIndex];
            }
            else
            {
                if (team == Landfall.TABS.Team.Blue)
                {
                    __result = Landfall.TABS.Team.Red;
                }
                else
                {
                    __result = Landfall.TABS.Team.Blue;
                }
            }

            return false;
        }

        private static void PatchWinCondition(Harmony harmony)
        {
            var getColoredTextMethod = typeof(Landfall.TABS.WinConditions.WinCondition).GetMethod("GetColoredText",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (getColoredTextMethod != null)
            {
                harmony.Patch(getColoredTextMethod,
                    prefix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(WinCondition_GetColoredText_Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// For teams other than Red and Blue, returns only an opening rich-text color tag built
        /// from the table color, or white if the team is unregistered. ToHtmlStringRGB drops alpha,
        /// so green (0.2, 0.8, 0.2) gives &lt;color=#33CC33&gt;.
        /// </summary>
        private static bool WinCondition_GetColoredText_Prefix(Landfall.TABS.WinConditions.WinCondition __instance, Landfall.TABS.Team team, ref string __result)
        {
            if (team == Landfall.TABS.Team.Red || team == Landfall.TABS.Team.Blue)
            {
                return true;
            }

            Color teamColor = Color.white;
            if (s_teamColors.ContainsKey(team))
            {
                teamColor = s_teamColors[team];
            }
            else
            {
                teamColor = Color.white;
            }

            __result = $"<color=#{ColorUtility.ToHtmlStringRGB(teamColor)}>";
            return false;
        }

        // 补丁UI染色，确保血条使用队伍色
        private static void PatchTABCUnitUI(Harmony harmony)
        {
            // Init is found by name as a public method. Its postfix runs after the original has
            // set up the UI.
            var initMethod = typeof(Landfall.TABC.TABCUnitUI).GetMethod("Init");
            if (initMethod != null)
            {
                harmony.Patch(initMethod,
                    postfix: new HarmonyMethod(typeof(MultiTeamPatches).GetMethod(nameof(TABCUnitUI_Init_Postfix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// Runs after the original Init, so its health bar color replaces whatever Init set, but
        /// only for units whose team is neither Red nor Blue. The flip-colors setting object must
        /// exist for the override to run; its value is not read. Any exception is logged and
        /// swallowed so that a failure here does not escape from Init.
        /// </summary>
        private static void TABCUnitUI_Init_Postfix(Landfall.TABC.TABCUnitUI __instance, Landfall.TABS.Unit unit)
        {
            try
            {
                // 只处理非红蓝队伍
                if (unit == null || unit.Team == Landfall.TABS.Team.Red || unit.Team == Landfall.TABS.Team.Blue)
                {
                    return;
                }

                // 检查颜色翻转设置是否存在
                var colorFlipSetting = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
                if (colorFlipSetting == null)
                {
                    return;
                }

                // 获取自定义队伍颜色
                Color teamColor = s_teamColors.ContainsKey(unit.Team) ? s_teamColors[unit.Team] : Color.white;

                // 设置血条颜色
                if (__instance.m_HealthBar != null)
                {
                    __instance.m_HealthBar.color = teamColor;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MultiTeamPatches] TABCUnitUI.Init补丁执行失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Keeps the target's hue, pulls its saturation and brightness slightly toward the
        /// source's, and preserves the source alpha. Saturation moves 20% toward the source unless
        /// the target is nearly gray (0.07 or less). Brightness moves 12% toward a brighter source
        /// or 40% toward a darker one. A white base (s 0, v 1) onto green (0.2, 0.8, 0.2), which is
        /// h 1/3, s 0.75, v 0.8, gives s 0.6 and v 0.824, about (0.33, 0.82, 0.33).
        /// </summary>
        private static Color ChangeHue(Color color, Color hue)
        {
            float alpha = color.a;

            float sourceHue, sourceSaturation, sourceBrightness;
            Color.RGBToHSV(color, out sourceHue, out sourceSaturation, out sourceBrightness);

            float targetHue, targetSaturation, targetBrightness;
            Color.RGBToHSV(hue, out targetHue, out targetSaturation, out targetBrightness);

            float resultSaturation = targetSaturation <= 0.07f ? targetSaturation : Mathf.Clamp01(targetSaturation + (sourceSaturation - targetSaturation) * 0.2f);
            float lerpStrength = sourceBrightness > targetBrightness ? 0.12f : 0.4f;
            float resultBrightness = Mathf.Clamp01(targetBrightness + (sourceBrightness - targetBrightness) * lerpStrength);

            Color resultColor = Color.HSVToRGB(targetHue, resultSaturation, resultBrightness);

            return new Color(resultColor.r, resultColor.g, resultColor.b, alpha);
        }

        /// <summary>
        /// Uses the color's own alpha as the team alpha and sets no emission.
        /// </summary>
        public static void RegisterTeamColor(Landfall.TABS.Team team, Color color)
        {
            RegisterTeamColor(team, color, color.a, 0f);
        }

        /// <summary>
        /// Adds or replaces a team's color, alpha and emission, then drops that team's cached
        /// materials so the next GetMaterial or GetTeamMaterial call rebuilds them. Materials
        /// already handed out keep their old settings. Registering Red or Blue changes only what
        /// this class's getters return, because their prefixes defer to the original methods.
        /// </summary>
        public static void RegisterTeamColor(Landfall.TABS.Team team, Color color, float alpha, float emission)
        {
            s_teamColors[team] = new Color(color.r, color.g, color.b, 1.0f);
            s_teamAlphas[team] = Mathf.Clamp01(alpha);
            s_teamEmissions[team] = Mathf.Clamp(emission, 0f, 2f);
            ClearTeamMaterialCache(team);
        }

        /// <summary>
        /// Removes the team from every palette and component cache without destroying the removed
        /// Material objects; entries for other teams stay.
        /// </summary>
        private static void ClearTeamMaterialCache(Landfall.TABS.Team team)
        {
            foreach (var kvp in s_paletteTeamMaterials)
            {
                if (kvp.Value.ContainsKey(team))
                {
                    kvp.Value.Remove(team);
                }
            }

            foreach (var kvp in s_teamColorMaterials)
            {
                if (kvp.Value.ContainsKey(team))
                {
                    kvp.Value.Remove(team);
                }
            }
        }

        /// <summary>
        /// Returns white for a team without a color entry. Red and Blue have preset entries.
        /// </summary>
        public static Color GetTeamColor(Landfall.TABS.Team team)
        {
            if (s_teamColors.ContainsKey(team))
            {
                return s_teamColors[team];
            }
            return Color.white;
        }

        /// <summary>
        /// Contains only values the Team enum defines, in underlying-value order. Cast constants
        /// such as TeamGreen appear only if the enum defines them.
        /// </summary>
        public static Landfall.TABS.Team[] GetAllTeams()
        {
            return Enum.GetValues(typeof(Landfall.TABS.Team)).Cast<Landfall.TABS.Team>().ToArray();
        }

        /// <summary>
        /// True only for values the Team enum defines; registering a color does not make a value
        /// valid.
        /// </summary>
        public static bool IsValidTeam(Landfall.TABS.Team team)
        {
            return Enum.IsDefined(typeof(Landfall.TABS.Team), team);
        }

        /// <summary>
        /// Returns 1 for a team that was never registered, the same default the material builders
        /// use.
        /// </summary>
        public static float GetTeamAlpha(Landfall.TABS.Team team)
        {
            if (s_teamAlphas.ContainsKey(team))
            {
                return s_teamAlphas[team];
            }
            return 1.0f;
        }

        /// <summary>
        /// Returns 0 for a team that was never registered, which matches the no-emission path in
        /// the material builders.
        /// </summary>
        public static float GetTeamEmission(Landfall.TABS.Team team)
        {
            if (s_teamEmissions.ContainsKey(team))
            {
                return s_teamEmissions[team];
            }
            return 0f;
        }
    }
}
