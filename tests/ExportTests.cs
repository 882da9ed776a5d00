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
    }
}
