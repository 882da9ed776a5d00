using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static HotBinExport.Tests.RunningService;

namespace HotBinExport.Tests
{
    public class ExportTests
    {
        static readonly byte[] Clip = { 1, 2, 3, 4, 5 };

        [Fact]
        public void ClipAddedToMatchingBinIsExportedAndOtherBinsAreNot()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 1, export)));
            service.Drop("V:/sports", "other.mxf", Clip);
            service.Drop("V:/news", "story.mxf", Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "story.mxf.MXF"), Clip));
            Thread.Sleep(1000);
            Assert.Equal(new[] { "story.mxf.MXF" }, Directory.GetFiles(service.Export).Select(Path.GetFileName));
        }

        [Fact]
        public void RuleMatchesItsBinAndWithSubBinsTheBinsBelowItIgnoringCase()
        {
            using RunningService service = new RunningService(export =>
                Settings(Rule("V:/News", 1, export) + Rule("V:/sports", 0, export)));
            service.Drop("V:/newsroom", "room.mxf", Clip);
            service.Drop("V:/sports/deep", "deep.mxf", Clip);
            service.Drop("V:/news/sub", "sub.mxf", Clip);
            service.Drop("V:/sports", "match.mxf", Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "sub.mxf.MXF"), Clip));
            Assert.True(Arrives(Path.Combine(service.Export, "match.mxf.MXF"), Clip));
            Thread.Sleep(1000);
            Assert.Equal(2, Directory.GetFiles(service.Export).Length);
        }
    }
}
