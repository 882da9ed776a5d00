using System.IO;
using System.Threading;
using Xunit;
using static HotBinExport.Tests.RunningService;

namespace HotBinExport.Tests
{
    public class WatchTests
    {
        [Fact]
        public void ClipAddedEmptyIsHeldAndExportedOnceWhenItsLengthChanges()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 0, export)));
            string held = service.Drop("V:/news", "held.mxf", new byte[0]);
            service.Drop("V:/news", "first.mxf", Clip);
            Assert.True(Arrives(Path.Combine(service.Export, "first.mxf.MXF"), Clip));
            // The empty held.mxf must not be exported, even after first.mxf has gone through.
            Assert.Equal(new[] { "first.mxf.MXF" }, service.Exported());
            string exported = Path.Combine(service.Export, "held.mxf.MXF");

            File.WriteAllBytes(held, Clip);
            Assert.True(Arrives(exported, Clip));

            File.Delete(exported);
            // Only first and second are expected afterwards, so growing held.mxf a second time
            // must not export it again.
            File.AppendAllText(held, "more");
            service.Drop("V:/news", "second.mxf", Clip);
            Assert.True(Arrives(Path.Combine(service.Export, "second.mxf.MXF"), Clip));
            Assert.Equal(new[] { "first.mxf.MXF", "second.mxf.MXF" }, service.Exported());
        }

        [Fact]
        public void HeldClipRenamedIsExportedUnderItsNewNameAndOneDeletedNever()
        {
            using RunningService service = new RunningService(export => Settings(Rule("V:/news", 0, export)));
            string take = service.Drop("V:/news", "take.mxf", new byte[0]);
            string gone = service.Drop("V:/news", "gone.mxf", new byte[0]);
            Thread.Sleep(1000);
            string final = Path.Combine(Path.GetDirectoryName(take), "final.mxf");
            File.Move(take, final);
            File.Delete(gone);
            Thread.Sleep(1000);
            File.WriteAllBytes(final, Clip);

            Assert.True(Arrives(Path.Combine(service.Export, "final.mxf.MXF"), Clip));
            Assert.Equal(new[] { "final.mxf.MXF" }, service.Exported());
        }
    }
}
