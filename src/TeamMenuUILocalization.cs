/*
 * Supplies the team menu's labels and button texts in Simplified Chinese or English. Each getter
 * checks IsChinese, which reads the Localizer's private static m_locale field by reflection on
 * every call, so nothing is cached and the text follows the game's current language. Any other
 * language, a missing field or a reflection error yields English.
 */
namespace Mod_Name
{
    // 提供基于游戏语言的文案（中文用户默认中文，其他语言默认英文）
    public static class TeamMenuUILocalization
    {
        public static bool IsChinese
        {
            get
            {
                try
                {
                    // 读取游戏本体 Localizer 的 m_locale 字段
                    var field = typeof(Localizer)
                        .GetField("m_locale", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    var val = field?.GetValue(null);
                    // The pattern test fails on null, which covers a missing field, and on any
                    // value that is not a Localizer.Language.
                    if (val is Localizer.Language lang)
                    {
                        return lang == Localizer.Language.SimplifiedChinese; // 7
                    }
                    return false;
                }
                catch { return false; }
            }
        }

        public static string GetTitleText()
        {
            return IsChinese ? "队伍菜单" : "Team Menu";
        }

        public static string GetAddTeamButtonText()
        {
            return IsChinese ? "添加队伍（调色板）" : "Add Team (Color Picker)";
        }

        public static string GetCloseButtonText()
        {
            return IsChinese ? "关闭" : "Close";
        }

        public static string GetConfirmButtonText()
        {
            return IsChinese ? "确认" : "Confirm";
        }

        public static string GetDeleteButtonText()
        {
            return IsChinese ? "删除选中队伍" : "Delete Selected Team";
        }

        public static string GetTeamNamePrefix()
        {
            return IsChinese ? "队伍 " : "Team ";
        }

        public static string GetClearTeamButtonText()
        {
            return IsChinese ? "清空" : "Clear";
        }

        public static string GetUnitsFormat()
        {
            // Format string for string.Format: {0} is the unit count and {1} the total cost in
            // both languages.
            return IsChinese ? "单位: {0} / 总价: {1}" : "Units: {0} / Total: {1}";
        }

        public static string GetWinConButtonText()
        {
            return IsChinese ? "胜利条件" : "Win Conditions";
        }

        public static string GetAddTimeLimitText()
        {
            return IsChinese ? "添加: 存活指定时间" : "Add: Survive Time";
        }

        public static string GetAddMustKillText()
        {
            return IsChinese ? "添加: 击败指定单位" : "Add: Defeat Unit";
        }

        public static string GetDeleteConditionText()
        {
            return IsChinese ? "删除" : "Delete";
        }

        public static string GetFreeForAllButtonText()
        {
            return IsChinese ? "混战模式" : "Free-for-All";
        }

        /// <summary>
        /// Text for the free-for-all button in its on state; GetFreeForAllButtonText gives the
        /// plain label.
        /// </summary>
        public static string GetFreeForAllButtonOnText()
        {
            return IsChinese ? "混战模式 [开]" : "Free-for-All [ON]";
        }

        public static string GetClearAllUnitsButtonText()
        {
            return IsChinese ? "一键清空" : "Clear All Units";
        }

        public static string GetOpenButtonText()
        {
            return IsChinese ? "队伍" : "Teams";
        }
    }
}
