/*
 * Loads the export service's XML settings from a fixed path and holds the results for other code
 * to read through getters. Update throws unless an Enabled element exists and is not "false",
 * copies any credentials, then builds one ExportRule per ExportRule element, each with a Source
 * (bin, sub-bin flag, criteria) and a Destination (folder, type, option). Update returns the
 * stream count, but only ParseConfigFile stores it. The rule list object is refilled in place, so
 * code reading it locks this ConfigFile.
 */
using System;
using System.Collections;
using System.Xml;
using GrassValley.Mseries.Security;
using GrassValley.Mseries.AppServerLog;

namespace HotK2BinObj
{
    public class ConfigFile
    {
        private ArrayList m_exportRuleList = new ArrayList();
        /// <summary>
        /// Stays 1 until ParseConfigFile runs; calling Update alone leaves it unchanged.
        /// </summary>
        private int m_maxNumXfrs = 1;
        private IAppServerLog m_logger = null;
        private string m_username = "";
        private string m_password = "";
        private string m_domain = "";

        public ConfigFile(IAppServerLog logger)
        {
            m_logger = logger;
        }

        public void ParseConfigFile()
        {
            m_maxNumXfrs = Update();
        }

        public int Update()
        {
            try
            {
                XmlDocument configFileObj = new XmlDocument();
                configFileObj.Load("C:\\profile\\config\\HotBinExportConfig.xml");
                XmlElement root = configFileObj.DocumentElement;

                // StreamCount and Credential are looked up only as direct children of the root,
                // while ExportRules and Enabled match at any depth, taking the first in document
                // order.
                XmlNode streamCountNode = root.SelectSingleNode("StreamCount");
                XmlNode exportRulesNode = root.SelectSingleNode("//ExportRules");
                XmlNode enabledNode = root.SelectSingleNode("//Enabled");
                XmlNode credentialNode = root.SelectSingleNode("Credential");

                // The test is exact and case-sensitive, so "False" or "0" count as enabled. It
                // runs before credentials or rules are touched, so every earlier setting survives
                // this throw.
                if (enabledNode == null || enabledNode.InnerText.Equals("false"))
                    throw new Exception("The service is not enabled.");

                // With no Credential element the previous values are kept, not cleared. When it is
                // present, UserName, Password and Domain must all exist or the lookup throws.
                // Credentials are stored before rules are parsed, so a later failure here still
                // leaves the new credentials set.
                if (credentialNode != null)
                {
                    string username = credentialNode.SelectSingleNode("UserName").InnerText;
                    string password = credentialNode.SelectSingleNode("Password").InnerText;
                    string domain = credentialNode.SelectSingleNode("Domain").InnerText;
                    UserCredentials2 usercred2 = new UserCredentials2(username, password, domain, true);
                    
                    m_username = usercred2.User;
                    m_password = usercred2.ClearPassword;
                    m_domain = usercred2.ClearDomain;
                }

                // A missing ExportRules element throws here, and descendant:: collects ExportRule
                // elements at any depth below it.
                XmlNodeList exportRuleNodeList = exportRulesNode.SelectNodes("descendant::ExportRule");
                IEnumerator etr = exportRuleNodeList.GetEnumerator();
                // The old rules are replaced only once all the new ones have parsed. If any rule
                // fails to parse, the old rules stay until the next good Update.
                ArrayList newRuleList = new ArrayList();
                while (etr.MoveNext())
                {
                    XmlNode exportRuleNode = (XmlNode)etr.Current;
                    ExportRule oneRule = new ExportRule(exportRuleNode, m_logger);
                    newRuleList.Add(oneRule);
                }
                // Refilling in place keeps the very ArrayList that GetExportRules handed out.
                m_exportRuleList.RemoveRange(0, m_exportRuleList.Count);
                m_exportRuleList.AddRange(newRuleList);
                // The count is parsed after the swap, so a missing or non-numeric StreamCount
                // throws with the new rules already installed.
                return Convert.ToInt32(streamCountNode.InnerText);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public ArrayList GetExportRules()
        {
            return m_exportRuleList;
        }

        public int GetMaxNumXfrs()
        {
            return m_maxNumXfrs;
        }

        public string GetUsername()
        {
            return m_username;
        }

        public string GetPassword()
        {
            return m_password;
        }

        public string GetDomain()
        {
            return m_domain;
        }

    }

    /// <summary>
    /// Built from one ExportRule element. Any missing Source, Destination or child element throws a
    /// null reference, which is logged once here and passed up to Update.
    /// </summary>
    class ExportRule
    {
        private Source       m_source;
        private Destination  m_destination;
        private IAppServerLog m_logger = null; 

        public ExportRule(XmlNode exportRuleNode, IAppServerLog logger)
        {
            try
            {
                m_logger = logger;
                XmlNode    sourceNode             = exportRuleNode.SelectSingleNode("descendant::Source");
                XmlNode    destinationNode        = exportRuleNode.SelectSingleNode("descendant::Destination");

                XmlNode    sourceBinNode          = sourceNode.SelectSingleNode("descendant::Bin");
                XmlNode    sourceIncludeSubsNode  = sourceNode.SelectSingleNode("descendant::IncludeSubBins");
                XmlNode    sourceCriteriaNode     = sourceNode.SelectSingleNode("descendant::Criteria");

                m_source = new Source();
                m_source.bin = sourceBinNode.InnerText;
                // IncludeSubBins must be an integer: "0" gives false, any other integer such as
                // "1" gives true, and text like "true" throws.
                m_source.includeSubBins   = Convert.ToBoolean(Convert.ToInt32(sourceIncludeSubsNode.InnerText));
                m_source.rule = sourceCriteriaNode.InnerText;

                XmlNode    destFolderNode         = destinationNode.SelectSingleNode("descendant::Folder");
                XmlNode    destTypeNode           = destinationNode.SelectSingleNode("descendant::Type");
                XmlNode    destOptionNode         = destinationNode.SelectSingleNode("descendant::Option");
                m_destination = new Destination();
                m_destination.folder = destFolderNode.InnerText;
                m_destination.type = destTypeNode.InnerText;
                m_destination.option = destOptionNode.InnerText;
            }
            catch (Exception e)
            {
                m_logger.LogMsg(EntryPtMsgType.ERR, 0, "Failed to parse the export rules.");
                throw e;
            }
        }

        public Source GetSource()
        {
            return m_source;
        }

        public Destination GetDestination()
        {
            return m_destination;
        }
    }

    class Source
    {
        public string bin;
        public bool includeSubBins;
        public string rule;
    }
    
    class Destination
    {
        public string folder;
        public string type;
        public string option;
    }
}
