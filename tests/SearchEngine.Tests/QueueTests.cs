/*
 * Tests of the SearchIndexQueue plugin start an event service on a background thread, create index
 * "queued" and initialise the queue on channel Index for listener tests. JSON events are posted
 * over SOAP with PostEvent. Each Action call then applies what has arrived, and the test checks
 * the index through Manager.Instance. The service must be running before Init and each Post, and
 * events take effect only at the next Action.
 */
using System.Collections;
using System.Net;
using System.Threading;
using NUnit.Framework;
using static SearchEngine.Tests.ManagerTests;

namespace SearchEngine.Tests
{
    /// <summary>
    /// The SearchIndexQueue plugin against the event service stand-in, at the address that the
    /// tests' EdsServiceUrl names.
    /// </summary>
    public class QueueTests
    {
        private const string Eds = "http://127.0.0.1:8082/";

        private static string Call(string request, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("SOAPAction", request);
                // The SOAP envelope is built by hand: the request name is both the SOAPAction
                // header and the body element.
                return client.UploadString(Eds, "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><" +
                    request + ">" + body + "</" + request + "></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            }
        }

        private static void Post(string json)
        {
            // The JSON is escaped because it travels as XML text; the later key "R&D" would
            // otherwise break the envelope.
            Call("PostEvent", "<ChannelName>Index</ChannelName><Content>" + System.Security.SecurityElement.Escape(json) + "</Content>");
        }

        private static string[] Find(string word)
        {
            QueryResponseClass response;
            Manager.Instance.Query("queued", new QueryRequestClass { Query = word, FieldsToSearchIn = new[] { "Text" }, PageSize = 10 }, out response);
            return Keys(response.Documents);
        }

        [Test]
        public void QueueAppliesAndConfirmsEvents()
        {
            // A background thread does not keep the test process alive after the run.
            new Thread(new Eds.EventService(Eds).Run) { IsBackground = true }.Start();
            CreateIndex("queued", Key, Text);
            var queue = new SearchIndexQueue.Queue();
            Assert.IsTrue(queue.Init(new Hashtable { { "ChannelName", "Index" }, { "ListenerName", "tests" }, { "EventPoolSize", "10" } }, Manager.Instance));
            StringAssert.StartsWith("<channel>Index</channel> ", queue.InfoString());

            Post("{\"ObjectType\":\"indexdocument\",\"MethodName\":\"adddocument\",\"SearchIndexName\":\"queued\",\"SearchFields\":\"Id,Text\",\"Id\":\"1\",\"Text\":\"first event\"}");
            Post("{\"ObjectType\":\"indexdocument\",\"MethodName\":\"adddocument\",\"SearchIndexName\":\"queued\",\"SearchFields\":\"Id,Text\",\"Id\":\"2\",\"Text\":\"second event\"}");
            queue.Action(null);
            CollectionAssert.AreEquivalent(new[] { "1", "2" }, Find("event"));

            Post("{\"ObjectType\":\"indexdocument\",\"MethodName\":\"deletedocument\",\"SearchIndexName\":\"queued\",\"KeyField\":\"1\"}");
            queue.Action(null);
            CollectionAssert.AreEqual(new[] { "2" }, Find("event"));
            // Nothing is left to read for this listener, whose name is the machine name, a dash
            // and "tests", so the applied events were confirmed.
            StringAssert.DoesNotContain("<item>", Call("ReadEvents", "<MessageCount>10</MessageCount><ListenerName>" + System.Environment.MachineName + "-tests</ListenerName>"));

            // Index "later" does not exist yet. The test expects the event to survive the first
            // Action and be applied after the index is created.
            Post("{\"ObjectType\":\"indexdocument\",\"MethodName\":\"adddocument\",\"SearchIndexName\":\"later\",\"SearchFields\":\"Id,Text\",\"Id\":\"R&D\",\"Text\":\"third event\"}");
            queue.Action(null);
            CreateIndex("later", Key, Text);
            queue.Action(null);
            QueryResponseClass response;
            Manager.Instance.Query("later", new QueryRequestClass { Query = "event", FieldsToSearchIn = new[] { "Text" }, PageSize = 10 }, out response);
            CollectionAssert.AreEqual(new[] { "R&D" }, Keys(response.Documents));

            // Deleting the index through an event removes it from the manager.
            Post("{\"ObjectType\":\"indexdocument\",\"MethodName\":\"deleteindex\",\"SearchIndexName\":\"queued\"}");
            queue.Action(null);
            Assert.IsFalse(Manager.Instance.IndexExists("queued"));
            queue.Terminate();
        }
    }
}
