/*
 * Builds the colour picker's slider labels in Simplified Chinese or English, based on the game's
 * current locale as read through reflection.
 */
using System.Reflection;
using Landfall.TABS;

namespace Mod_Name
{
    /// <summary>
    /// 颜色选择器中文本地化辅助类
    /// </summary>
    public static class ColorPickerLocalization
    {
        /// <summary>
        /// 检查游戏是否使用中文
        /// </summary>
        public static bool IsChinese
        {
            // Reads Localizer's private static m_locale on every access, so a language change
            // shows up on the next label. A missing field, a value that is not a Language, or any
            // exception gives false, which means English.
            get
            {
                try
                {
                    var field = typeof(Localizer).GetField("m_locale", BindingFlags.Static | BindingFlags.NonPublic);
                    object localeValue = field?.GetValue(null);
                    if (localeValue is Localizer.Language locale)
                    {
                        return locale == Localizer.Language.SimplifiedChinese;
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 获取透明度文本
        /// </summary>
        public static string GetOpacityText(int percent)
        {
            // The percent is inserted as given with no clamping. For example, 75 gives "Opacity:
            // 75%" in English.
            return IsChinese
                ? $"不透明度: {percent}%"
                : $"Opacity: {percent}%";
        }

        /// <summary>
        /// 获取发光度文本
        /// </summary>
        public static string GetEmissionText(int percent)
        {
            return IsChinese
                ? $"发光度: {percent}%"
                : $"Emission: {percent}%";
        }

        /// <summary>
        /// 获取光滑度文本
        /// </summary>
        public static string GetSmoothnessText(int percent)
        {
            return IsChinese
                ? $"平滑度: {percent}%"
                : $"Smoothness: {percent}%";
        }
    }
}
