/*
 * Tests the settings parser directly through ConfigFile, and in the last test a running service
 * that rereads the file. Every test writes the same fixed SettingsPath, which is why the assembly
 * turns off parallel tests. RecordingLog keeps only the message texts, so a test can assert
 * exactly what was logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GrassValley.Mseries.AppServerLog;
using HotK2BinObj;
using Xunit;
using static HotBinExport.Tests.RunningService;

namespace HotBinExport.Tests
{
    public class SettingsTests
    {
        class RecordingLog : IAppServerLog
        {
            public readonly List<string> Messages = new List<string>();

            public void LogMsg(EntryPtMsgType type, int code, string msg)
            {
                Messages.Add(msg);
            }
        }

        [Fact]
        public void SettingsGiveTheRulesStreamCountAndCredential()
        {
            File.WriteAllText(SettingsPath, Settings(Rule("V:/news", 1, "out", "P2", "_a") + Rule("V:/sports", 0, "out"),
                "<Credential><UserName>editor</UserName><Password>secret</Password><Domain>LAB</Domain></Credential>"));
            ConfigFile config = new ConfigFile(new RecordingLog());
            config.ParseConfigFile();

            Assert.Equal(2, config.GetMaxNumXfrs());
            Assert.Equal(new[] { "editor", "secret", "LAB" }, new[] { config.GetUsername(), config.GetPassword(), config.GetDomain() });
            // The items from GetExportRules are cast to ExportRule and come back in file order.
            // IncludeSubBins values 1 and 0 read back as true and false.
            ExportRule first = (ExportRule)config.GetExportRules()[0], second = (ExportRule)config.GetExportRules()[1];
            Assert.Equal(2, config.GetExportRules().Count);
            Assert.Equal(("V:/news", true, "P2", "_a"), (first.GetSource().bin, first.GetSource().includeSubBins, first.GetDestination().type, first.GetDestination().option));
            Assert.Equal(("V:/sports", false, "out"), (second.GetSource().bin, second.GetSource().includeSubBins, second.GetDestination().folder));
        }

        [Fact]
        public void RuleMissingAnElementIsLoggedAndThrown()
        {
            // Removing only the empty Criteria element is enough to make Update throw, and exactly
            // one message is logged.
            File.WriteAllText(SettingsPath, Settings(Rule("V:/news", 1, "out").Replace("<Criteria/>", "")));
            RecordingLog log = new RecordingLog();

            Assert.ThrowsAny<Exception>(() => new ConfigFile(log).Update());
            Assert.Equal(new[] { "Failed to parse the export rules." }, log.Messages);
        }

        [Fact]
        public void DisabledOrMissingEnabledThrowsAndTheLoadedRulesStay()
        {
            ConfigFile config = new ConfigFile(new RecordingLog());
            File.WriteAllText(SettingsPath, Settings(Rule("V:/news", 1, "out")));
            // A valid file is loaded first so that there is a rule set to keep. Each later file
            // offers two rules, so Assert.Single shows that the failed Update left the earlier
            // single rule in place, both when Enabled is false and when it is absent.
            config.Update();

            foreach (string enabled in new[] { "<Enabled>false</Enabled>", "" })
            {
                File.WriteAllText(SettingsPath, Settings(Rule("V:/a", 0, "out") + Rule("V:/b", 0, "out"))
                    .Replace("<Enabled>true</Enabled>", enabled));
                Exception e = Assert.ThrowsAny<Exception>(() => config.Update());
                Assert.Equal("The service is not enabled.", e.Message);
                Assert.Single(config.GetExportRules());
            }
        }

        [Fact]
        public void RunningServiceTakesUpChangedSettings()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 0, export)));
            string reloaded = Directory.CreateDirectory(Path.Combine(service.Dir, "reloaded")).FullName;
            File.WriteAllText(SettingsPath, Settings(Rule("V:/news", 0, reloaded)));
            // The service is given 11 seconds to take up the rewritten file before the clip is
            // dropped. The clip must then reach the folder named only in the reloaded settings.
            Thread.Sleep(11000);
            service.Drop("V:/news", "late.mxf", Clip);

            Assert.True(Arrives(Path.Combine(reloaded, "late.mxf.MXF"), Clip));
        }
    }
}
