/*
 * A search-engine plugin that polls a SOAP event service and applies index commands from it. Init
 * works out the service URL from app config, a local credentials ini profile or a configured
 * domain, then registers a channel and a listener. Each Action call re-checks registration, reads
 * a batch of events and turns each JSON item on the plugin's channel into a Manager call such as
 * add, delete, close or delete index. It then confirms the delivered message ids. Init, Action and
 * Terminate share the fields under one lock, so a tick never overlaps setup or teardown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using SearchEngine;

using log4net;
using System.IO;
using Melnotro.NetConfiguration.Classes;


namespace SearchIndexQueue
{

    public class Queue : SearchEnginePlugin
    {
        /// <summary>
        /// The $domain placeholder is replaced in Init by the ini profile's domain value or the
        /// configured DomainName.
        /// </summary>
        const string C_EDS_URL = "http://eds.$domain/?cls=soap";

        #region constructor/destructor
        public Queue()
        {
        }
        #endregion constructor/destructor

        #region private interface

        private string channelName;
        private string listenerName;
        private string PCName;
        private string XAppId;
        private string XAppName;
        private string EDSURL;
        /// <summary>
        /// Parsed from EventPoolSize; it stays 0 when the value is missing or not numeric, and is
        /// sent as MessageCount on every read.
        /// </summary>
        private int poolSize;

        private Object ActionLock = new Object();
        private static AppsServerConfig AppConfig = AppsServerConfigWrapper.Instance;

        /// <summary>
        /// Set only by successful registration calls, so a failed registration is retried on the
        /// next Action instead of aborting the plugin.
        /// </summary>
        private bool registerEventChannel_OK;
        private bool registerEventListener_OK;

        private SOAPClient client;
        private Manager FManager;

        /// <summary>
        /// Ids of items delivered to the Manager but not yet confirmed to the server. They carry
        /// over between ticks until a ProcessEvents call returns without a fault.
        /// </summary>
        private List<string> notifyEventIds = new List<string>();

        /// <summary>
        /// Each request gets its own XmlDocument. The root element's name later becomes the
        /// SOAPAction header, so it must be the operation name.
        /// </summary>
        private XmlElement newdoc(string rootElement)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement result = doc.CreateElement(rootElement);
            doc.AppendChild(result);
            return result;
        }

        private XmlElement addnode(XmlElement root, string name)
        {
            XmlElement result = root.OwnerDocument.CreateElement(name);
            root.AppendChild(result);
            return result;
        }

        private XmlElement addnode(XmlElement root, string name, string value)
        {
            XmlElement result = root.OwnerDocument.CreateElement(name);
            result.InnerText = value;
            root.AppendChild(result);
            return root;
        }

        /// <summary>
        /// Copies every search field into the index document, turning Windows line endings into
        /// bare newlines, so "a\r\nb" is stored as "a\nb".
        /// </summary>
        private Document buildIndexDoc(EDSDocument doc)
        {
            List<DocumentField> fields = new List<DocumentField>();
            foreach (KeyValuePair<string, string> field in doc.SearchFields)
                fields.Add(new DocumentField(field.Key, field.Value.Replace("\r\n", "\n")));
            return new Document() { Fields = fields.ToArray() };
        }

        /// <summary>
        /// The item body is JSON; the object type and method name are matched case-insensitively.
        /// Unrecognised methods and the indexschema type fall through without effect, yet the item
        /// still counts as delivered.
        /// </summary>
        private void DeliverDocument(string docbody)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            EDSDocument doc = serializer.Deserialize<EDSDocument>(docbody);
            // A null ObjectType or MethodName throws here; the caller logs that and leaves the
            // item unconfirmed.
            switch (doc.ObjectType.ToLower())
            {
                case "indexdocument":
                    {
                        switch (doc.MethodName.ToLower())
                        {
                            case "adddocument":
                                FManager.AddDocument(doc.SearchIndexName, this.buildIndexDoc(doc));
                                break;
                            case "deletedocument":
                                FManager.RemoveDocument(doc.SearchIndexName, doc.KeyField);
                                break;
                            case "closeindex":
                                FManager.CloseIndex(doc.SearchIndexName);
                                break;
                            case "deleteindex":
                                FManager.DeleteIndex(doc.SearchIndexName);
                                break;
                            default:
                                break;
                        }
                        break;
                    }
                case "indexschema":
                    break;
            }
        }

        /// <summary>
        /// Keeps ids unique, so an item read twice before confirmation is confirmed only once.
        /// </summary>
        private void NotifyEvent(string id)
        {
            if (!notifyEventIds.Contains(id))
                notifyEventIds.Add(id);
        }

        /// <summary>
        /// Child element names are matched case-insensitively. Any of content, id or channel that
        /// is absent stays as the empty string.
        /// </summary>
        private void ProcessEDSItem(XmlNode item)
        {
            string content = "";
            string MessageId = "";
            string Channel = "";
            foreach (XmlNode node in item)
                switch (node.Name.ToLower())
                {
                    case "content":
                        content = node.InnerText;
                        break;
                    case "id":
                        MessageId = node.InnerText;
                        break;
                    case "channel":
                        Channel = node.InnerText;
                        break;
                }
            // Items from other channels or with empty content are never confirmed, so they stay on
            // the server; so are items that fail, which are read again on the next tick.
            if ((Channel == channelName) && (content != ""))
            {
                try
                {
                    this.DeliverDocument(content);
                }
                catch (Exception e)
                {
                    FManager.LogMessage("SearchIndexQueue event " + MessageId + " failed: " + e.Message);
                    return;
                }
                // An item without an id is still applied, but it can never be confirmed.
                if (MessageId != "")
                    NotifyEvent(MessageId);
            }
        }

        /// <summary>
        /// Only children named item, at any casing, under each Messages element are processed.
        /// </summary>
        private void ProcessEDSMessages(XmlNodeList messages)
        {
            foreach (XmlNode mlist in messages)
                foreach (XmlNode item in mlist.ChildNodes)
                    if (item.Name.ToLower() == "item")
                        ProcessEDSItem(item);
        }

        /// <summary>
        /// Asks the server for up to poolSize events for this listener, identified by app and
        /// machine.
        /// </summary>
        private void ReadEvents()
        {
            XmlElement request = newdoc("ReadEvents");
            addnode(request, "MessageCount", poolSize.ToString());
            addnode(request, "ListenerName", listenerName);
            addnode(request, "XAppId", XAppId);
            addnode(request, "XAppName", XAppName);
            addnode(request, "ComputerName", PCName);

            XmlDocument result = client.Invoke(request);
            // A fault response is detected only by this prefixed tag name. On a fault nothing in
            // the reply is processed.
            if (result.GetElementsByTagName("SOAP-ENV:FaultCode").Count < 1)
            {
                ProcessEDSMessages(result.GetElementsByTagName("Messages"));
            }
        }

        /// <summary>
        /// Confirms every delivered id in one ProcessEvents call. It sends nothing when the list is
        /// empty.
        /// </summary>
        private void FlushEvents()
        {
            if (notifyEventIds.Count > 0)
            {
                XmlElement request = newdoc("ProcessEvents");
                XmlElement list = addnode(request, "MessageIds");

                foreach (string id in notifyEventIds)
                    addnode(list, "item", id);

                XmlDocument result = client.Invoke(request);
                // On a fault the ids are kept and sent again on the next tick.
                if (result.GetElementsByTagName("SOAP-ENV:FaultCode").Count < 1)
                {
                    notifyEventIds.Clear();
                }
            }
        }

        private bool RegisterEventChannel()
        {
            XmlElement request = newdoc("RegisterEventChannel");
            addnode(request, "ChannelName", channelName);
            XmlDocument result = client.Invoke(request);
            return result.GetElementsByTagName("SOAP-ENV:FaultCode").Count < 1;
        }

        /// <summary>
        /// Subscribes the listener to this plugin's single channel.
        /// </summary>
        private bool RegisterEventListener()
        {
            XmlElement request = newdoc("RegisterEventListener");
            addnode(request, "ListenerName", listenerName);
            XmlElement lst = addnode(request, "ChannelNames");
            addnode(lst, "item", channelName);
            XmlDocument result = client.Invoke(request);
            return result.GetElementsByTagName("SOAP-ENV:FaultCode").Count < 1;
        }
        
        /// <summary>
        /// The channel is registered before the listener, and the listener is tried only once the
        /// channel has succeeded. After both succeed, later calls make no requests.
        /// </summary>
        private bool checkRegistration()
        {
            if (!registerEventChannel_OK || !registerEventListener_OK)
            {
                if (!registerEventChannel_OK)
                    registerEventChannel_OK = RegisterEventChannel();
                if (registerEventChannel_OK)
                    registerEventListener_OK = RegisterEventListener();
                else
                    registerEventListener_OK = false;
            }
            return registerEventChannel_OK && registerEventListener_OK;
        }
#endregion private interface

#region SearchEngineInterface

        /// <summary>
        /// Returns whether registration succeeded on the first try. A false result still leaves the
        /// client in place, so Action keeps retrying registration.
        /// </summary>
        public bool Init(Hashtable config, Manager searchManager)
        {
            lock (ActionLock)
            {
                this.channelName = config["ChannelName"] as string;
                this.PCName = System.Environment.MachineName;
                // Prefixing the machine name gives each host its own listener; for example,
                // machine SRV1 with ListenerName Idx gives "SRV1-Idx".
                this.listenerName = PCName + "-" + config["ListenerName"];
                Int32.TryParse(config["EventPoolSize"] as string, out this.poolSize);
                this.XAppId = config["XAppId"] as string;
                this.XAppName = config["XAppName"] as string;

                string ProfileName = config["ProfileName"] as string;

                EDSURL = "";

                // URL precedence: the app-config service URL, then the domain from the ini
                // profile, then the DomainName config entry.
                if (!string.IsNullOrEmpty(AppConfig.EdsServiceUrl))
                {
                    EDSURL = AppConfig.EdsServiceUrl;
                }
                else
                {
                    if (File.Exists(Manager.cLocalCredentialsIniFileName))
                    {

                        // Section headers are compared in lower case, so "[MelnotroLive]" matches
                        // any casing in the file.
                        if (string.IsNullOrEmpty(ProfileName))
                            ProfileName = "MelnotroLive";

                        // For example, a ProfileName of "Prod" is matched against a line reading
                        // exactly "[prod]", with no surrounding spaces.
                        ProfileName = ("[" + ProfileName + "]").ToLower();

                        bool ProfileDetected = false;

                        List<string> lines = new List<string>(File.ReadAllText(Manager.cLocalCredentialsIniFileName).Split('\n'));

                        foreach (string line in lines)
                        {
                            // The file is split on \n, so a trailing \r is removed from each line
                            // before comparing it.
                            string s = line.Replace("\r", "");

                            if (!ProfileDetected)
                                ProfileDetected = s.ToLower().Equals(ProfileName);
                            else
                            {
                                if (s.StartsWith("["))
                                    //end of profile
                                    break;

                                // The key is matched in lower case, but the value keeps its
                                // original casing. For example, "Domain=Abc" puts "Abc" in place
                                // of $domain.
                                if (s.ToLower().StartsWith("domain="))
                                {
                                    EDSURL = C_EDS_URL.Replace("$domain", s.Substring("domain=".Length));
                                    break;
                                }
                            }
                        }
                    }
                }

                if (EDSURL == "")
                    EDSURL = C_EDS_URL.Replace("$domain", config["DomainName"] as string);

                // Logged before FManager and client are assigned, so it shows the resolved URL.
                searchManager.LogMessage(InfoString());

                FManager = searchManager;
                client = new SOAPClient(EDSURL);
                // Forces the channel to be registered again when Init runs a second time.
                registerEventChannel_OK = false;
                return checkRegistration();
            }
        }
        public string InfoString()
        {
            return String.Format("<channel>{0}</channel> <PCName>{1}</PCName> <Listener>{2}</Listener> <AppID>{3}</AppID> <EDS>{4}</EDS>", this.channelName, this.PCName, this.listenerName, this.XAppId, EDSURL);
        }

        /// <summary>
        /// Does nothing after Terminate or before Init because client is null then. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        public void Action(object state)
        {
            lock (ActionLock)
                try
                {
                    if (client != null)
                        if (checkRegistration())
                        {
                            ReadEvents();
                            // Runs after ReadEvents so that items applied in this tick are
                            // confirmed in the same tick. If reading throws, confirmation is
                            // skipped and the ids wait for the next tick.
                            FlushEvents();
                        }
                }
                catch (Exception e)
                {
                    FManager.LogMessage("SearchIndexQueue Action failed: " + e.Message);
                    FManager.LogMessage("StackTrace: " + e.StackTrace);
                }
        }

        /// <summary>
        /// Taking the lock lets a running Action finish before the client and Manager are dropped.
        /// </summary>
        public void Terminate()
        {
            lock (ActionLock)
            {
                client = null;
                FManager = null;
            }
        }

#endregion SearchEngineInterface


    }

    /// <summary>
    /// Posts SOAP 1.1 envelopes to a fixed URL and parses each reply as an XmlDocument.
    /// </summary>
    internal class SOAPClient : System.Net.WebClient
    {
        System.Uri FUrl;
        public SOAPClient(string AUrl)
            : base()
        {
            FUrl = new Uri(AUrl);
        }

        public XmlDocument Invoke(XmlElement xmlbody)
        {
            // Headers are rebuilt on each call, so SOAPAction always matches the current request's
            // root element, for example ReadEvents.
            Headers = new System.Net.WebHeaderCollection();
            Headers.Add("Content-Type", "text/xml; charset=utf-8");
            Headers.Add("SOAPAction", xmlbody.Name);
            Headers.Add("Accept-Encoding", "gzip, deflate");
            // The request's whole document is placed inside the Body, which sets the default
            // namespace for the operation element.
            string bodyStart = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<SOAP-ENV:Envelope xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\nxmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n<SOAP-ENV:Body xmlns=\"http://tempuri.org/\">\r\n";
            string bodyEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

            string response = UploadString(FUrl, bodyStart + xmlbody.OwnerDocument.InnerXml + bodyEnd);
            XmlDocument result = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the reply are not fetched
            // while it is parsed.
            result.XmlResolver = null;
            result.LoadXml(response);
            return result;

        }

        protected override System.Net.WebRequest GetWebRequest(Uri address)
        {
            System.Net.HttpWebRequest result = (System.Net.HttpWebRequest) base.GetWebRequest(address);
            // 5 * 60 * 1000 = 300000 ms, so a single request may wait up to five minutes.
            result.Timeout = 5 * 60 * 1000;
            // Decompresses the gzip or deflate responses that the Accept-Encoding header invites.
            result.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            return result;
        }
    }


}
