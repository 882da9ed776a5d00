// A stand-in for the media server's transfer queue, not the server: each transfer copies a clip
// of the folder library (StandInMediaMgr) to a file on this machine, on a thread of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GrassValley.Mseries.TransferQueue;

namespace StandIn
{
    public class StandInXfrQueue : IXfrQueue2
    {
        // The transfer states as the service reads them: 0 pending, 1 transferring, 2 done, 3 error.
        const int Pending = 0, Transferring = 1, Done = 2, Error = 3;
        private readonly string m_root;
        private readonly Dictionary<int, int> m_states = new Dictionary<int, int>();
        private int m_lastToken = 0;

        public StandInXfrQueue(string libraryRoot)
        {
            m_root = libraryRoot;
        }

        public void AddXfrItem(string srcUml, string dstUml, string jobName, out int token)
        {
            lock (m_states)
            {
                token = ++m_lastToken;
                m_states[token] = Pending;
            }
            int item = token;
            Task.Run(() => Copy(item, srcUml, dstUml));
        }

        // A folder of this machine needs no credentials.
        public void AddXfrItemEx2(string srcUml, string dstUml, string jobName, string user, string password, string domain, out int token)
        {
            AddXfrItem(srcUml, dstUml, jobName, out token);
        }

        public void GetXfrItemProperty(int token, string name, out object value)
        {
            lock (m_states)
            {
                if (name != "state" || !m_states.ContainsKey(token))
                    throw new ArgumentException(String.Format("No property {0} for transfer {1}.", name, token));
                value = m_states[token];
            }
        }

        /// <summary>
        /// Copies the clip that "/explodedFile/dataset/bin/clip" names under the library root to
        /// the path that "/TypeFile/folder\name" names after its first segment.
        /// </summary>
        private void Copy(int token, string srcUml, string dstUml)
        {
            SetState(token, Transferring);
            try
            {
                const string clipPrefix = "/explodedFile/";
                int dstStart = dstUml.IndexOf('/', 1) + 1;
                if (!srcUml.StartsWith(clipPrefix) || !dstUml.StartsWith("/") || dstStart == 0)
                    throw new ArgumentException("Not a clip to a file.");
                string src = Path.Combine(m_root, srcUml.Substring(clipPrefix.Length));
                File.Copy(src, dstUml.Substring(dstStart).Replace('\\', '/'), true);
                SetState(token, Done);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Transfer from {0} to {1} failed: {2}", srcUml, dstUml, e.Message);
                SetState(token, Error);
            }
        }

        private void SetState(int token, int state)
        {
            lock (m_states)
                m_states[token] = state;
        }
    }
}
