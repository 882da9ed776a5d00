// A stand-in for the media server on this machine, not the server: it hands out a log that writes
// to standard output and a clip library kept in a folder (StandInMediaMgr).
using System;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;

namespace StandIn
{
    public class StandInServer : IAppServer
    {
        private readonly string m_libraryRoot;

        public StandInServer(string libraryRoot)
        {
            m_libraryRoot = libraryRoot;
        }

        public IAppServerLog CreateLog(string name)
        {
            return new StandInLog(name);
        }

        public IMediaMgr CreateMediaMgr(string name)
        {
            return new StandInMediaMgr(m_libraryRoot);
        }
    }

    public class StandInLog : IAppServerLog
    {
        private readonly string m_name;

        public StandInLog(string name)
        {
            m_name = name;
        }

        public void LogMsg(EntryPtMsgType type, int code, string msg)
        {
            Console.WriteLine("{0} {1}: {2}", m_name, type, msg);
        }
    }
}
