/*
 * Turns media manager change notices into clips to export. DoMonitor polls for change XML and
 * tracks, by source path, movies added with zero length; such a movie is queued when a later
 * MovieModified names it, while a movie added with nonzero length is queued at once. Rename and
 * delete notices re-key or drop tracked entries, and stale entries are pruned during idle polls.
 * ArrayQueue pairs a list with a semaphore so Get waits until Add supplies an item, then takes the
 * oldest.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.MediaMgr;

namespace HotK2BinObj
{
    class MonitorThread
    {
        IMediaMgr m_iMediaMgr = null;
        IAppServerLog m_logger = null;
        ArrayQueue m_newClipList = new ArrayQueue();
        /// <summary>
        /// Checked only at the top of each DoMonitor pass.
        /// </summary>
        bool bStopThread = false;

        public MonitorThread(IAppServer iAppServer, IAppServerLog logger)
        {
            try
            {
                m_logger = logger;
                // Rethrown after logging, so the HotK2Bin constructor fails with its transfer
                // workers already started.
                m_iMediaMgr = iAppServer.CreateMediaMgr("HotBinExport");
            }
            catch (Exception e)
            {
                string msg = string.Format("Failed to initialize the monitor thread. Error {0}", e.Message);
                m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                throw;
            }
        }

        public void StopThread()
        {
            bStopThread = true;
        }

        public ClipInfo GetNextClip()
        {
            return (ClipInfo)m_newClipList.Get();
        } 
        
        public void DoMonitor()
        {
            // Local to this thread, so it needs no lock. Entries are only appended, so index 0 is
            // the oldest.
            List<PotentialMovie> potentialMovieList = new List<PotentialMovie>();
            while (!bStopThread)
            {
                try
                {
                    int newCount = 0;
                    string xmldata = "";
                    m_iMediaMgr.GetXmlChanges(1000, ref newCount, out xmldata);
                    if (newCount > 0)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmldata);
                        XmlNamespaceManager xns = new XmlNamespaceManager(xmlDoc.NameTable);
                        xns.AddNamespace("ns", "PdrDB__1.0");
                        XmlElement root = xmlDoc.DocumentElement;
                        // The change XML needs a Data element in the registered namespace, and
                        // each Notice needs all four attributes read below. A missing one throws,
                        // the rest of that batch is skipped and the error is logged.
                        XmlNode pdrNode = root.SelectSingleNode("//ns:Data", xns);
                        XmlNodeList noticeNodeList = pdrNode.SelectNodes("ns:Notice", xns);
                        IEnumerator etr = noticeNodeList.GetEnumerator();
                        while (etr.MoveNext())
                        {
                            XmlNode oneNotice = (XmlNode)etr.Current;
                            string eventType = oneNotice.Attributes["EventType"].Value;
                            string movieName = oneNotice.Attributes["MovieName"].Value;
                            string groupName = oneNotice.Attributes["GroupName"].Value;
                            string datasetName = oneNotice.Attributes["DatasetName"].Value;
                            // Example: dataset "V:", group "News", movie "Clip1" give bin
                            // "V:/News" and source "/explodedFile/V:/News/Clip1", the key for
                            // tracked entries.
                            string binName = datasetName + "/" + groupName;
                            string srcUml = String.Format("/explodedFile/{0}/{1}/{2}", datasetName, groupName, movieName);

                            // A rename never queues a clip, and only tracked entries are affected.
                            // If RenameNotice or its attributes are missing, the swallowed
                            // exception leaves the old entry removed and nothing re-added.
                            if (eventType.Equals("MovieRenamed"))
                            {
                                int index = potentialMovieList.FindIndex(pm => pm.srcUml == srcUml);
                                if (index >= 0)
                                { 
                                    potentialMovieList.RemoveAt(index);
                                    //The clip may not be renamed. It may be subclip. Add it to the potentialMovieList with new uml
                                    try
                                    {
                                        XmlNode renamedNode = oneNotice.SelectSingleNode("ns:RenameNotice", xns);
                                        movieName = renamedNode.Attributes["MovieName"].Value;
                                        groupName = renamedNode.Attributes["GroupName"].Value;
                                        datasetName = renamedNode.Attributes["DatasetName"].Value;
                                        binName = datasetName + "/" + groupName;
                                        srcUml = String.Format("/explodedFile/{0}/{1}/{2}", datasetName, groupName, movieName);
                                        PotentialMovie newPM = new PotentialMovie(srcUml);
                                        potentialMovieList.Add(newPM);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                continue;
                            }
                            else if (eventType.Equals("MovieDeleted"))
                            {
                                int index = potentialMovieList.FindIndex(pm => pm.srcUml == srcUml);
                                if (index >= 0)
                                {
                                    potentialMovieList.RemoveAt(index);
                                }
                                continue;
                            }
                            else if (eventType.Equals("MovieAdded"))
                            {
                                //Add it to the potentialMovieList if the dureation is zero. Transfer is started when mark in/out is chagned
                                XmlNode addedNode = oneNotice.SelectSingleNode("ns:MovieAddedNotice", xns);
                                // The values are unsigned, so the difference is zero only when
                                // they are equal. For example, 100 and 100 give 0 and the movie is
                                // tracked, while 100 and 400 give 300 and fall through to be
                                // queued at once. A MarkOut below MarkIn wraps to a large nonzero
                                // value and is also queued.
                                UInt32 markIn = Convert.ToUInt32(addedNode.Attributes["MarkIn"].Value);
                                UInt32 markOut = Convert.ToUInt32(addedNode.Attributes["MarkOut"].Value);
                                if ((markOut - markIn) == 0)
                                {
                                    // A path already tracked is not added twice and keeps its
                                    // original timestamp.
                                    int index = potentialMovieList.FindIndex(pm => pm.srcUml == srcUml);
                                    if (index >= 0)
                                    {
                                        continue;
                                    }
                                    PotentialMovie addedPM = new PotentialMovie(srcUml);
                                    potentialMovieList.Add(addedPM);
                                    continue;
                                }
                            }
                            else if (eventType.Equals("MovieModified"))
                            {
                                // The entry is untracked as it is queued, so a second
                                // MovieModified for the same path queues nothing.
                                int index = potentialMovieList.FindIndex(pm => pm.srcUml == srcUml);
                                if (index >= 0)
                                {
                                    potentialMovieList.RemoveAt(index);
                                }
                                else
                                    continue;
                            }
                            else
                                continue;

                            ClipInfo oneClip = new ClipInfo();
                            oneClip.binName = binName;
                            oneClip.uml = srcUml;
                            oneClip.clipName = movieName;
                            m_newClipList.Add(oneClip);
                        }
                    }
                    else
                    {
                        //Go through the list and removed the old entries which may indicate the events are missed
                        if (potentialMovieList.Count > 0)
                        {
                            // Only the head is checked, and at most one entry is removed per idle
                            // pass; with the 5-second sleep, a backlog drains about one entry
                            // every five seconds.
                            if (potentialMovieList[0].IsEntryOld())
                            {
                                potentialMovieList.RemoveAt(0);
                            }
                        }
                        Thread.Sleep(5000);
                    }
                }
                catch (Exception e)
                {
                    string msg = String.Format("Failed to monitor the new events from movielib. Error {0}", e.Message);
                    m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                }
            }
        }
    }

    public class ArrayQueue : ArrayList
    {
        /// <summary>
        /// Counts items available to Get, and only Add releases it. Items added through other
        /// ArrayList members such as Insert never wake a reader.
        /// </summary>
        private System.Threading.Semaphore m_waitSem = null;
        public ArrayQueue(int instance)
        {
            m_waitSem = new System.Threading.Semaphore(0, Int32.MaxValue);
        }

        public ArrayQueue() : this(0) {}

        public override int Add(object value)
        {
            int index;

            // ArrayList is not synchronized, so this lock keeps an append and the removal in Get
            // from interleaving.
            System.Threading.Monitor.Enter(this);

            index = base.Add(value);
            m_waitSem.Release();

            System.Threading.Monitor.Exit(this);
            return index;
        }

        public object Get()
        {
            object retVal = null;
            // One release per Add means each item goes to exactly one waiting reader, oldest
            // first.
            m_waitSem.WaitOne();

            System.Threading.Monitor.Enter(this);
            try 
            {
                retVal = this[0];
                RemoveAt(0);
            }
            catch (Exception) 
            {
                // Null is returned if the list is empty after the wait, which can happen only when
                // items left it without a matching wait.
                retVal = null;
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }

            return retVal;
        }
    }

    public class PotentialMovie
    {
        public string srcUml;
        DateTime listAddTime;

        public PotentialMovie(string uml)
        {
            srcUml = uml;
            listAddTime = DateTime.Now;
        }

        /// <summary>
        /// An entry is old once more than 60 minutes have passed since construction, so at exactly
        /// 60 it is kept.
        /// </summary>
        public bool IsEntryOld()
        {
            TimeSpan difTime = DateTime.Now - listAddTime;
            if (difTime.TotalMinutes > 60)
                return true;
            else
                return false;
        }
    }
}
