using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HotK2BinObj;
using StandIn;
using Xunit;

// Every test writes the one fixed settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotBinExport.Tests
{
    /// <summary>
    /// The service as the start joins it: HotK2Bin on the stand-in server and transfer queue over a
    /// temporary library, with the given settings written to the fixed path.
    /// </summary>
    sealed class RunningService : IDisposable
    {
        public static readonly byte[] Clip = { 1, 2, 3, 4, 5 };
        public const string SettingsPath = "C:\\profile\\config\\HotBinExportConfig.xml";
        public readonly string Dir = Directory.CreateTempSubdirectory("hotbin").FullName;
        public readonly HotK2Bin Service;
        bool m_stopped = false;

        /// <param name="settings">The settings, given the export folder.</param>
        public RunningService(Func<string, string> settings)
        {
            Directory.CreateDirectory(Export);
            File.WriteAllText(SettingsPath, settings(Export));
            string media = Path.Combine(Dir, "media");
            Service = new HotK2Bin(new StandInServer(media), new StandInXfrQueue(media));
        }

        public static string Settings(string rules, string extra = "")
        {
            return "<HotBinExportConfig><Enabled>true</Enabled><StreamCount>2</StreamCount>" + extra
                + "<ExportRules>" + rules + "</ExportRules></HotBinExportConfig>";
        }

        public static string Rule(string bin, int includeSubBins, string folder, string type = "MXF", string option = "")
        {
            return String.Format("<ExportRule><Source><Bin>{0}</Bin><IncludeSubBins>{1}</IncludeSubBins><Criteria/></Source>"
                + "<Destination><Folder>{2}</Folder><Type>{3}</Type><Option>{4}</Option></Destination></ExportRule>",
                bin, includeSubBins, folder, type, option);
        }

        public string Export => Path.Combine(Dir, "export");

        /// <summary>
        /// Writes a clip at media/bin/name, creating its bin first and giving the watcher a moment to
        /// see a new bin folder.
        /// </summary>
        public string Drop(string bin, string name, byte[] bytes)
        {
            string folder = Path.Combine(Dir, "media", bin);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                Thread.Sleep(500);
            }
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Waits until the file at path holds the given bytes.
        /// </summary>
        public static bool Arrives(string path, byte[] bytes, int seconds = 30)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                try
                {
                    if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
                        return true;
                }
                catch (IOException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// The names in the export folder, after a moment for a clip exported wrongly to arrive.
        /// </summary>
        public string[] Exported()
        {
            Thread.Sleep(1000);
            return Directory.GetFiles(Export).Select(Path.GetFileName).Order().ToArray();
        }

        public void Stop()
        {
            m_stopped = true;
            Service.StopImportMonitor();
        }

        public void Dispose()
        {
            // A stop that hangs fails its test, not the whole run.
            if (!m_stopped)
                Task.Run(Stop).Wait(TimeSpan.FromSeconds(20));
            Directory.Delete(Dir, true);
        }
    }
}
