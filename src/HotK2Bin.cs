/*
 * Runs the hot-bin export service. It reads the settings once, then starts one transfer worker per
 * configured stream, a thread watching the media manager for clips, a loader matching each clip
 * against the export rules, and a thread re-reading the settings every ten seconds. Clips flow
 * from MonitorThread's queue through DoLoad, which builds a destination path and queues a transfer
 * item for the workers. The ConfigFile object serves as the lock that separates the loader's rule
 * scan from a reload.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.MediaMgr;

namespace HotK2BinObj
{
    /// <summary>
    /// One clip from MonitorThread: binName is dataset and group joined by "/", uml is the source
    /// path, clipName the movie name.
    /// </summary>
    public class ClipInfo
    {
        public string uml;
        public string binName;
        public string clipName;
    }

    public class HotK2Bin
    {
        TransferThread[]   m_xfrThreadObj;
        MonitorThread      m_monitorThreadObj;
        Thread[]           m_xfrThreads;
        ConfigFile         m_configFile                  = null;
        IAppServerLog      m_logger                      = null;

        int                m_numXfrs                     = 0;
        bool               m_bStop                       = false;
        Thread             m_movieMonitorThread          = null;
        Thread             m_configUpdateThread          = null;
        Thread             m_loadThread                  = null;

        /// <summary>
        /// A settings failure here propagates out before any thread starts. The worker count is
        /// fixed here from StreamCount; a count of 0 creates no workers.
        /// </summary>
        public HotK2Bin(IAppServer iAppServer, IXfrQueue iXfrQueue)
        {
            m_logger = iAppServer.CreateLog("HotBinExport");

            m_configFile = new ConfigFile(m_logger);
            m_configFile.ParseConfigFile();
            m_numXfrs = m_configFile.GetMaxNumXfrs();
            m_xfrThreads = new Thread[m_numXfrs];
            m_xfrThreadObj = new TransferThread[m_numXfrs];

            m_logger.LogMsg(EntryPtMsgType.STAT, 0, "Maximum concurrent transfers allowed in hotbin export service is " + m_numXfrs);

            // The threads all share one queue, so any idle worker picks up the next item.
            // Each worker gets the credentials as they were at startup, and later Updates do not
            // reach them.
            ArrayQueue xfrItemList = new ArrayQueue();
            for (int i = 0; i < m_numXfrs; i++)
            {
                m_xfrThreadObj[i] = new TransferThread((IXfrQueue2)iXfrQueue, m_logger, xfrItemList);
                m_xfrThreadObj[i].SetCredential(m_configFile.GetUsername(), m_configFile.GetPassword(), m_configFile.GetDomain());
                m_xfrThreads[i] = new Thread(new ThreadStart(m_xfrThreadObj[i].DoTransfer));
                m_xfrThreads[i].IsBackground = true;
                m_xfrThreads[i].Start();
            }
            // The monitor object must exist before the loader thread starts, because DoLoad calls
            // its GetNextClip straight away.
            m_monitorThreadObj = new MonitorThread(iAppServer, m_logger);            
            m_movieMonitorThread = new Thread(new ThreadStart(m_monitorThreadObj.DoMonitor));
            m_movieMonitorThread.IsBackground = true;
            m_movieMonitorThread.Start();

            m_loadThread = new Thread(new ThreadStart(DoLoad));
            m_loadThread.IsBackground = true;
            m_loadThread.Start();
            
            m_configUpdateThread = new Thread(new ThreadStart(MonitorConfigFile));
            m_configUpdateThread.IsBackground = true;
            m_configUpdateThread.Start();
        }

        public void StopImportMonitor()
        {
            // The loader and config threads are not joined; they are background threads, so they
            // do not keep the process alive.
            m_bStop = true;

            m_monitorThreadObj.StopThread();
            // DoMonitor checks its flag once per pass, so this Join can wait out the current poll
            // and a five-second idle sleep.
            m_movieMonitorThread.Join();
            // Every worker is flagged before any is joined. Each StopThread queues one dummy item,
            // so every blocked Get wakes up and its worker ends.
            for (int i = 0; i < m_numXfrs; i++)
                m_xfrThreadObj[i].StopThread();
            for (int i = 0; i < m_numXfrs; i++)
                m_xfrThreads[i].Join();

        }

        /// <summary>
        /// Update's return value is discarded, so a changed StreamCount takes effect only on
        /// restart. Any failure, including a disabled service, is logged and retried after the next
        /// sleep, with earlier settings still in force.
        /// </summary>
        public void MonitorConfigFile()
        {
            while (!m_bStop)
            {
                try
                {
                    Thread.Sleep(10000);

                    // Update empties and refills the list that DoLoad enumerates, and an ArrayList
                    // enumerator throws if its list changes mid-scan.
                    Monitor.Enter(m_configFile);
                    try
                    {
                        m_configFile.Update();
                    }
                    finally
                    {
                        Monitor.Exit(m_configFile);
                    }
                }
                catch (Exception e)
                {
                    string msg = String.Format("Failed to update the config settings from the configuration file. Error {0}.", e.Message);
                    m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                }
            }
        }

        /// <summary>
        /// GetNextClip blocks until a clip is queued, so this thread normally stays in the inner
        /// loop. The outer loop and one-second pause apply only after a logged exception, and the
        /// clip being handled is then dropped.
        /// </summary>
        public void DoLoad()
        {
            while (!m_bStop)
            {
                try
                {
                    ClipInfo newClip = m_monitorThreadObj.GetNextClip();
                    while (newClip != null)
                    {
                        bool match = false;
                        Destination  dst = null;
                        // Rules are tried in list order; the first whose bin matches and whose
                        // criteria pass wins.
                        Monitor.Enter(m_configFile);
                        ArrayList exportRuleList = m_configFile.GetExportRules();
                        IEnumerator etr = exportRuleList.GetEnumerator();
                        while (etr.MoveNext())
                        {
                            ExportRule rule = (ExportRule)etr.Current;
                            Source src = rule.GetSource();
                            bool binMatch = false;
                            if (src.includeSubBins)
                            {
                                // The bin itself or one below it, ignoring case. Bin "News"
                                // matches "News/Sub" but not "Newsroom".
                                if (newClip.binName.ToUpper().Equals(src.bin.ToUpper()) || newClip.binName.ToUpper().StartsWith(src.bin.ToUpper().TrimEnd('/') + "/"))
                                    binMatch = true;
                            }
                            else
                            {
                                // Without sub-bins only an exact case-insensitive match counts:
                                // "V:/News" matches "v:/news" but not "V:/News/Sub".
                                if (newClip.binName.ToUpper().Equals(src.bin.ToUpper()))
                                    binMatch = true;
                            }

                            if (binMatch)
                            {
                                // PassRuleCheck returns true for any text, so the first bin match
                                // decides the destination.
                                if (PassRuleCheck(src.rule))
                                {
                                    dst = rule.GetDestination();
                                    match = true;
                                    break;
                                }
                            }
                        }
                        // Update builds new rule objects instead of changing old ones, so dst
                        // stays consistent after the lock is released.
                        Monitor.Exit(m_configFile);
                        if (match && dst != null)
                        {
                            // Example: type "MXF", folder "V:\Out", clip "Clip1", option "" give
                            // "/MXFFile/V:\Out\Clip1.MXF", while type "P2" gives
                            // "/P2File/V:\Out\Clip1". The type test is case-sensitive.
                            string dstUml;
                            //For P2 the folder is sub string of actual file path. Therefore, clip name is calculate ad-hoc
                            if (dst.type.Equals("P2") || dst.type.Equals("AS02"))
                                dstUml = String.Format("/{0}File/{1}\\{2}{3}", dst.type, dst.folder, newClip.clipName, dst.option);
                            else
                                dstUml = String.Format("/{0}File/{1}\\{2}.{3}{4}", dst.type, dst.folder, newClip.clipName, dst.type, dst.option);
                            // Adding through worker 0 reaches every worker, because they share
                            // one queue.
                            m_xfrThreadObj[0].AddXfrItem(newClip.uml, dstUml);
                        }
                        newClip = m_monitorThreadObj.GetNextClip();
                    }
                }
                catch (Exception e)
                {
                    string msg = String.Format("Failed to assign the new transfers to the transfer worker thread. Error {0}.", e.Message);
                    m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Tests write access by creating and deleting Deleteme.txt in the folder. Any exception,
        /// including a failed delete, yields false.
        /// </summary>
        bool DestinationAccessible(string dstFolder)
        {
            string deletemepath;
            if (dstFolder.EndsWith("\\"))
                deletemepath = dstFolder + "Deleteme.txt";
            else
                deletemepath = dstFolder + "\\Deleteme.txt";
            try
            {
                FileStream fs = File.Create(deletemepath);
                fs.Close();
                File.Delete(deletemepath);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public string GenerateP2ClipName()
        {
            return "";
        }

        public bool PassRuleCheck(string rule)
        {
            return true;
        }
    }
}
