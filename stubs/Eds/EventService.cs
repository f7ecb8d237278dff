// Stand-in for the event service (EDS), which is not to be had here: channels, listeners, and one
// copy of each posted event per listener on its channel until ProcessEvents confirms its id. It
// speaks the SOAP that SearchIndexQueue.Queue sends; publishers post with PostEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace Eds
{
    public class EventService
    {
        private const string Envelope = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Message
        {
            public int Id;
            public string Channel;
            public string Content;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> channels = new HashSet<string>();
        private readonly Dictionary<string, string[]> listenerChannels = new Dictionary<string, string[]>();
        private readonly Dictionary<string, List<Message>> pending = new Dictionary<string, List<Message>>();
        private int lastId;

        public EventService(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8081/";
            Console.WriteLine("EDS on " + prefix);
            new EventService(prefix).Run();
        }

        /// <summary>
        /// Answers one request at a time, so the state needs no lock.
        /// </summary>
        public void Run()
        {
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var request = new XmlDocument();
                request.Load(context.Request.InputStream);
                var body = (XmlElement)request.GetElementsByTagName("Body", Envelope)[0];
                var call = body.ChildNodes.OfType<XmlElement>().First();
                string reply;
                try
                {
                    reply = string.Format("<{0}Response xmlns=\"http://tempuri.org/\">{1}</{0}Response>", call.LocalName, Answer(call));
                }
                catch (InvalidOperationException e)
                {
                    reply = "<SOAP-ENV:Fault><SOAP-ENV:FaultCode>SOAP-ENV:Client</SOAP-ENV:FaultCode><SOAP-ENV:FaultString>" +
                            System.Security.SecurityElement.Escape(e.Message) + "</SOAP-ENV:FaultString></SOAP-ENV:Fault>";
                }
                context.Response.ContentType = "text/xml; charset=utf-8";
                using (var writer = new StreamWriter(context.Response.OutputStream))
                    writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"" + Envelope +
                                 "\"><SOAP-ENV:Body>" + reply + "</SOAP-ENV:Body></SOAP-ENV:Envelope>");
            }
        }

        private static string Value(XmlElement call, string name)
        {
            var node = call[name, call.NamespaceURI];
            return node == null ? null : node.InnerText;
        }

        private static IEnumerable<string> Items(XmlElement call, string name)
        {
            var node = call[name, call.NamespaceURI];
            return node == null ? Enumerable.Empty<string>() : node.ChildNodes.OfType<XmlElement>().Select(i => i.InnerText);
        }

        private string Answer(XmlElement call)
        {
            switch (call.LocalName)
            {
                case "RegisterEventChannel":
                    channels.Add(Value(call, "ChannelName"));
                    return "";
                case "RegisterEventListener":
                    var names = Items(call, "ChannelNames").ToArray();
                    var unknown = names.FirstOrDefault(c => !channels.Contains(c));
                    if (unknown != null)
                        throw new InvalidOperationException("Unknown channel " + unknown);
                    var listenerName = Value(call, "ListenerName");
                    listenerChannels[listenerName] = names;
                    if (!pending.ContainsKey(listenerName))
                        pending[listenerName] = new List<Message>();
                    return "";
                case "PostEvent":
                    var channel = Value(call, "ChannelName");
                    if (!channels.Contains(channel))
                        throw new InvalidOperationException("Unknown channel " + channel);
                    var content = Value(call, "Content");
                    foreach (var pair in listenerChannels.Where(l => l.Value.Contains(channel)))
                        pending[pair.Key].Add(new Message { Id = ++lastId, Channel = channel, Content = content });
                    return "";
                case "ReadEvents":
                    List<Message> messages;
                    var reader = Value(call, "ListenerName");
                    if (!pending.TryGetValue(reader ?? "", out messages))
                        throw new InvalidOperationException("Unknown listener " + reader);
                    int count;
                    int.TryParse(Value(call, "MessageCount"), out count);
                    return "<Messages>" + string.Concat(messages.Take(count).Select(m => string.Format(
                        "<item><id>{0}</id><channel>{1}</channel><content>{2}</content></item>",
                        m.Id, System.Security.SecurityElement.Escape(m.Channel), System.Security.SecurityElement.Escape(m.Content)))) + "</Messages>";
                case "ProcessEvents":
                    var ids = new HashSet<string>(Items(call, "MessageIds"));
                    foreach (var list in pending.Values)
                        list.RemoveAll(m => ids.Contains(m.Id.ToString()));
                    return "";
                default:
                    throw new InvalidOperationException("Unknown request " + call.LocalName);
            }
        }
    }
}
