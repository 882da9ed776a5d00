/*
 * Runs the service from start to finish against a temporary folder library and checks which
 * dropped clips are copied to the export folder and under what names. Each test writes its rules
 * through RunningService, drops clip files into bins, waits with Arrives for each expected file,
 * and then compares the whole sorted export folder through Exported. That last check catches any
 * clip exported that should not have been. The expected name is the clip name followed by a suffix
 * that depends on the matching rule's type and option.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static HotBinExport.Tests.RunningService;

namespace HotBinExport.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ClipAddedToMatchingBinIsExportedAndOtherBinsAreNot()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 1, export)));
            // The sports clip is dropped first. By the time the news export has arrived and
            // Exported has waited its extra second, a wrong export of it would have had time to
            // appear.
            service.Drop("V:/sports", "other.mxf", Clip);
            service.Drop("V:/news", "story.mxf", Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "story.mxf.MXF"), Clip));
            Assert.Equal(new[] { "story.mxf.MXF" }, service.Exported());
        }

        [Fact]
        public void RuleMatchesItsBinAndWithSubBinsTheBinsBelowItIgnoringCase()
        {
            using RunningService service = new RunningService(export =>
                Settings(Rule("V:/News", 1, export) + Rule("V:/sports", 0, export)));
            // With sub-bins on, V:/News matches V:/news/sub even though the case differs, but not
            // V:/newsroom, which only shares a prefix. V:/sports has sub-bins off, so
            // V:/sports/deep is not exported.
            service.Drop("V:/newsroom", "room.mxf", Clip);
            service.Drop("V:/sports/deep", "deep.mxf", Clip);
            service.Drop("V:/news/sub", "sub.mxf", Clip);
            service.Drop("V:/sports", "match.mxf", Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "sub.mxf.MXF"), Clip));
            Assert.True(Arrives(Path.Combine(service.Export, "match.mxf.MXF"), Clip));
            Assert.Equal(new[] { "match.mxf.MXF", "sub.mxf.MXF" }, service.Exported());
        }

        [Fact]
        public void FirstMatchingRuleNamesTheDestinationByItsType()
        {
            using RunningService service = new RunningService(export => Settings(
                Rule("V:/news", 1, export, "P2", ".p2") + Rule("V:/news", 0, export)
                + Rule("V:/promo", 0, export, "AS02") + Rule("V:/sports", 0, export, "GXF", "_hd")));
            service.Drop("V:/news", "n.mxf", Clip);
            service.Drop("V:/promo", "p.mxf", Clip);
            service.Drop("V:/sports", "s.mxf", Clip);

            // Both V:/news rules match n.mxf, and the file list allows no n.mxf.MXF, so only the
            // first rule is applied. P2 with option .p2 gives .p2, AS02 adds no suffix, and GXF
            // with _hd gives .GXF_hd.
            Assert.True(Arrives(Path.Combine(service.Export, "n.mxf.p2"), Clip));
            Assert.True(Arrives(Path.Combine(service.Export, "p.mxf"), Clip));
            Assert.True(Arrives(Path.Combine(service.Export, "s.mxf.GXF_hd"), Clip));
            Assert.Equal(new[] { "n.mxf.p2", "p.mxf", "s.mxf.GXF_hd" }, service.Exported());
        }

        [Fact]
        public void ClipsArriveWithCredentialsInTheSettings()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 0, export),
                "<Credential><UserName>editor</UserName><Password>secret</Password><Domain>LAB</Domain></Credential>"));
            service.Drop("V:/news", "story.mxf", Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "story.mxf.MXF"), Clip));
        }

        [Fact]
        public async Task StopReturnsWithTheTransferWorkersJoinedWhileAnotherServiceRuns()
        {
            using RunningService other = new RunningService(export => Settings(Rule("V:/news", 0, export)));
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 0, export)));
            service.Drop("V:/news", "story.mxf", Clip);
            Assert.True(Arrives(Path.Combine(service.Export, "story.mxf.MXF"), Clip));

            // Stop runs on a worker, so a hang shows up as the 20-second delay winning WhenAny
            // instead of blocking the test. Setting m_stopped keeps Dispose from stopping the
            // service again.
            Task stop = Task.Run(service.Stop);
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(20))));
            stop = Task.Run(other.Stop);
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(20))));
        }
    }
}
