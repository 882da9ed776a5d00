// A stand-in for the media server's clip library, not the server: a folder on this machine.
// A clip is a file at <root>/<dataset>/<bin folders...>/<clip>; files directly under the root are
// no clips. A FileSystemWatcher turns the folder's changes into the server's change notices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using GrassValley.Mseries.MediaMgr;

namespace StandIn
{
    public class StandInMediaMgr : IMediaMgr
    {
        private static readonly XNamespace Pdr = "PdrDB__1.0";
        private readonly string m_root;
        private readonly FileSystemWatcher m_watcher;
        private readonly List<XElement> m_notices = new List<XElement>();
        // The length of each clip at its last notice; only a change of it gives MovieModified.
        private readonly Dictionary<string, long> m_lengths = new Dictionary<string, long>();

        public StandInMediaMgr(string libraryRoot)
        {
            m_root = Path.GetFullPath(libraryRoot);
            Directory.CreateDirectory(m_root);
            m_watcher = new FileSystemWatcher(m_root);
            m_watcher.IncludeSubdirectories = true;
            m_watcher.Created += (s, e) => OnChange(e.FullPath, true);
            m_watcher.Changed += (s, e) => OnChange(e.FullPath, false);
            m_watcher.Renamed += (s, e) => OnRenamed(e.OldFullPath, e.FullPath);
            m_watcher.Deleted += (s, e) => OnDeleted(e.FullPath);
            m_watcher.EnableRaisingEvents = true;
        }

        public void GetXmlChanges(int timeout, ref int count, out string xml)
        {
            XElement[] notices;
            lock (m_notices)
            {
                if (m_notices.Count == 0)
                    Monitor.Wait(m_notices, timeout);
                notices = m_notices.ToArray();
                m_notices.Clear();
            }
            count = notices.Length;
            xml = new XElement(Pdr + "PdrDB", new XElement(Pdr + "Data", notices)).ToString();
        }

        private void OnChange(string path, bool created)
        {
            XAttribute[] names = ClipNames(path);
            long length;
            try
            {
                if (names == null || !File.Exists(path))
                    return;
                length = new FileInfo(path).Length;
            }
            catch (IOException)
            {
                return;
            }
            lock (m_notices)
            {
                long last;
                bool known = m_lengths.TryGetValue(path, out last);
                if (created && !known)
                    Queue("MovieAdded", names, new XElement(Pdr + "MovieAddedNotice", new XAttribute("MarkIn", 0), new XAttribute("MarkOut", length)));
                else if (known && last != length)
                    Queue("MovieModified", names);
                else
                    return;
                m_lengths[path] = length;
            }
        }

        private void OnRenamed(string oldPath, string newPath)
        {
            XAttribute[] oldNames = ClipNames(oldPath);
            XAttribute[] newNames = ClipNames(newPath);
            lock (m_notices)
            {
                long length;
                if (oldNames == null || newNames == null || !m_lengths.Remove(oldPath, out length))
                    return;
                Queue("MovieRenamed", oldNames, new XElement(Pdr + "RenameNotice", newNames));
                m_lengths[newPath] = length;
            }
        }

        private void OnDeleted(string path)
        {
            lock (m_notices)
            {
                if (m_lengths.Remove(path))
                    Queue("MovieDeleted", ClipNames(path));
            }
        }

        private void Queue(string eventType, XAttribute[] names, params XElement[] children)
        {
            m_notices.Add(new XElement(Pdr + "Notice", new XAttribute("EventType", eventType), names, children));
            Monitor.PulseAll(m_notices);
        }

        /// <summary>
        /// The DatasetName, GroupName and MovieName of the clip at path, or null where path is no clip.
        /// </summary>
        private XAttribute[] ClipNames(string path)
        {
            string[] parts = Path.GetRelativePath(m_root, path).Split(Path.DirectorySeparatorChar);
            if (parts.Length < 2 || parts[0] == "..")
                return null;
            return new XAttribute[] {
                new XAttribute("DatasetName", parts[0]),
                new XAttribute("GroupName", string.Join("/", parts, 1, parts.Length - 2)),
                new XAttribute("MovieName", parts[parts.Length - 1]) };
        }
    }
}
