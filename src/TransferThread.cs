/*
 * Feeds export items into the platform transfer queue one at a time and waits for each to finish.
 * Items arrive through AddXfrItem into an ArrayQueue shared with other workers. DoTransfer takes
 * the oldest, submits it with or without the stored credentials, then polls its state in
 * WaitForXfrDone until it leaves the pending and transferring states. StopThread sets the flag and
 * queues a dummy item to wake a blocked worker.
 */
using System;
using System.Diagnostics;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.TransferQueue;


namespace HotK2BinObj
{
    /// <summary>
    /// States read back are cast to this enum, so the numbering matters: PENDING 0, TRANSFERRING 1,
    /// DONE 2, ERROR 3, ABORTED 4. Any other value ends the wait like a final state.
    /// </summary>
    public enum TransferState : int
    {
        PENDING_STATE = 0,
        TRANSFERRING_STATE,
        DONE_STATE,
        ERROR_STATE,
        ABORTED_STATE
    };

    /// <summary>
    /// Boxed when queued and unboxed in DoTransfer; anything else on the queue fails that cast,
    /// which is logged.
    /// </summary>
    struct  XfrItem
    {
        public string srcUml;
        public string dstUml;
    }

    class TransferThread
    {
        /// <summary>
        /// The queue is shared by the workers of one HotK2Bin, which hands each of them the same
        /// queue. AddXfrItem locks the same object that ArrayQueue.Add also locks.
        /// </summary>
        ArrayQueue m_xfrItemList = null;
        IXfrQueue2  m_iXfrQueue = null;
        IAppServerLog m_logger = null;
        string m_username = "";
        string m_password = "";
        string m_domain = "";
        /// <summary>
        /// Checked before and after each Get and on every poll, so stopping also ends the wait on
        /// an active transfer without cancelling the transfer itself.
        /// </summary>
        bool m_bStopTransfer = false;

        public TransferThread(IXfrQueue2 iXfrQueue, IAppServerLog logger, ArrayQueue xfrItemList)
        {
            m_xfrItemList = xfrItemList;
            m_iXfrQueue = iXfrQueue;
            m_logger = logger;
        }

        public void SetCredential(string username, string password, string domain)
        {
            m_username = username;
            m_password = password;
            m_domain = domain;
        }

        /// <summary>
        /// Counts the whole shared queue, dummy stop items included.
        /// </summary>
        public int GetWaitingListLength()
        {
            System.Threading.Monitor.Enter(m_xfrItemList);
            int listLength = m_xfrItemList.Count;
            System.Threading.Monitor.Exit(m_xfrItemList);
            return listLength;
        }

        public void AddXfrItem(string srcUml, string dstUml)
        {
            XfrItem xfritem;
            xfritem.srcUml = srcUml;
            xfritem.dstUml = dstUml;
            // ArrayQueue.Add takes this same lock again, and since Monitor locks are re-entrant
            // this does not deadlock.
            System.Threading.Monitor.Enter(m_xfrItemList);
            m_xfrItemList.Add(xfritem);
            System.Threading.Monitor.Exit(m_xfrItemList);
        }

        public void StopThread()
        {
            m_bStopTransfer = true;
            // This dummy item wakes one worker blocked in Get. That worker, stopped or not yet,
            // ends instead of transferring it.
            AddXfrItem("srcFoo", "dstFoo");
        }

        public void DoTransfer()
        {
            while (!m_bStopTransfer)
            {
                string srcItemInfo = "";
                try
                {
                    object objXfr = m_xfrItemList.Get();
                    
                    // The woken item, real or dummy, is discarded, and the loop then exits on the
                    // flag.
                    if (m_bStopTransfer)
                        continue;

                    if (objXfr == null)
                    {
                        Trace.WriteLine("HotBinExport: bad item on the xfrItemList");
                        continue;
                    }
                    XfrItem  xfrItem = (XfrItem)objXfr;
                    // A dummy item may reach a worker before its own stop flag is set.
                    if (xfrItem.srcUml == "srcFoo")
                        break;

                    srcItemInfo = String.Format("from {0} to {1}", xfrItem.srcUml, xfrItem.dstUml);
                    int xfrToken = 0;

                    // Both username and password must be non-empty for credentials to be used; the
                    // domain may be empty.
                    if (m_username.Length > 0 &&  m_password.Length > 0)
                    {
                        m_iXfrQueue.AddXfrItemEx2(xfrItem.srcUml, xfrItem.dstUml, "Send to File", m_username, m_password, m_domain, out xfrToken);
                        Trace.WriteLine("Add xfritem to queque with username " + m_domain + "\\USERNAME");
                    }
                    else
                        m_iXfrQueue.AddXfrItem(xfrItem.srcUml, xfrItem.dstUml, "Send to File", out xfrToken);
                    
                    // Waiting before the next Get keeps each worker watching only one transfer at
                    // a time.
                    WaitForXfrDone(xfrToken, srcItemInfo);
                }
                catch (Exception e)
                {
                    string msg = String.Format("Failed to start or montor the progress of transfer {0}. Error {1}.", srcItemInfo, e.Message);
                    m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                }
            }
           
        }

        /// <summary>
        /// Returns nothing and logs its own errors, so DoTransfer continues the same way after
        /// success, error, abort or giving up.
        /// </summary>
        public void WaitForXfrDone(int token, string context)
        {
            try
            {
                bool bExit = false;
                int count = 0;
                while (!bExit)
                {
                    if (m_bStopTransfer)
                        break;

                    object state;
                    try
                    {
                        m_iXfrQueue.GetXfrItemProperty(token, "state", out state);
                    }
                    catch (Exception)
                    {
                        // Failures are counted consecutively, since each successful read resets
                        // the count. Failures one to nine each log a warning and sleep 5 seconds,
                        // and the tenth in a row logs an error and stops waiting, about 45 seconds
                        // after the first.
                        count++;
                        if (count == 10)
                        {
                            string msg = String.Format("Can't get status for transfer {0}. Tried 10 times and giving up.", context);
                            m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
                            break;
                        }
                        string msg1 = String.Format("Failed to get status for transfer {0}. Will retry in 5 seconds.", context);
                        m_logger.LogMsg(EntryPtMsgType.WARN, 0, msg1);
                        
                        Thread.Sleep(5000);
                        continue;
                    }
                    switch ((TransferState)state)
                    {
                        case TransferState.PENDING_STATE:
                            Thread.Sleep(5000);
                            break;
                        case TransferState.TRANSFERRING_STATE:
                            Thread.Sleep(2000);
                            break;
                        case TransferState.ERROR_STATE:
                        case TransferState.DONE_STATE:
                        case TransferState.ABORTED_STATE:
                        default:
                            bExit = true;
                            break;
                    }
                    if (bExit)
                        break;

                    count = 0;
                }
            }
            catch (Exception e)
            {
                string msg = String.Format("Failed to monitor the status of transfer {0}, error {1}.", context, e.Message);
                m_logger.LogMsg(EntryPtMsgType.ERR, 0, msg);
            }
        }
    }
}
