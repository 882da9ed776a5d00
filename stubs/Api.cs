// The members of the media server's API that the service calls, declared here so that it builds
// without the server's own assemblies. The classes in StandIn*.cs implement them on this machine.
// This is not the server's API library.

namespace GrassValley.Mseries.AppServer
{
    using GrassValley.Mseries.AppServerLog;
    using GrassValley.Mseries.MediaMgr;

    public interface IAppServer
    {
        IAppServerLog CreateLog(string name);
        IMediaMgr CreateMediaMgr(string name);
    }
}

namespace GrassValley.Mseries.AppServerLog
{
    public enum EntryPtMsgType
    {
        ERR,
        WARN,
        STAT
    }

    public interface IAppServerLog
    {
        void LogMsg(EntryPtMsgType type, int code, string msg);
    }
}

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr
    {
        /// <summary>
        /// Waits up to timeout milliseconds for library changes and returns them as one notice
        /// document; count is the number of notices in it.
        /// </summary>
        void GetXmlChanges(int timeout, ref int count, out string xml);
    }
}

namespace GrassValley.Mseries.TransferQueue
{
    public interface IXfrQueue
    {
        void AddXfrItem(string srcUml, string dstUml, string jobName, out int token);
        void GetXfrItemProperty(int token, string name, out object value);
    }

    public interface IXfrQueue2 : IXfrQueue
    {
        void AddXfrItemEx2(string srcUml, string dstUml, string jobName, string user, string password, string domain, out int token);
    }
}

namespace GrassValley.Mseries.Security
{
    /// <summary>
    /// Holds the credentials as the settings file gives them; it decodes nothing.
    /// </summary>
    public class UserCredentials2
    {
        public UserCredentials2(string user, string password, string domain, bool clear)
        {
            User = user;
            ClearPassword = password;
            ClearDomain = domain;
        }

        public string User { get; }
        public string ClearPassword { get; }
        public string ClearDomain { get; }
    }
}
