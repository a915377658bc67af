using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace MultiTeam.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            Game.Boot();
        }

        [Fact]
        public void StartLoadsThePluginAndEveryPatchFindsItsTarget()
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" zh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process host = Process.Start(start);
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Equal(0, host.ExitCode);
            Assert.Contains("[MultiTeamInitializer] 多队伍系统初始化完成！", output);
            foreach (string bad in new[] { "未找到", "无法找到", "失败", "错误", "[Error]" })
                Assert.DoesNotContain(bad, output);
        }

        [Fact]
        public void TeamsButtonIsClonedAfterHeader()
        {
            Transform button = Game.ButtonContainer.Find("MultiTeamOpenButton");

            Assert.NotNull(button);
            Assert.Equal(Game.ButtonContainer.Find("Header").GetSiblingIndex() + 1, button.GetSiblingIndex());
            Assert.False(button.Find("Icon").gameObject.activeSelf);
            Assert.Equal("Teams", button.GetComponentInChildren<TextMeshProUGUI>(true).text);
        }
    }
}
