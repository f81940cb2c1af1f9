// Replacement for the maker's utility library (OBDEREN.Common.Utils): an XML-RPC client call.
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OBDEREN.Common.Utils
{
    public static class XmlRpc
    {
        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Calls method at uri and returns the methodResponse. On a transport failure the document
        /// holds only the error, no value.
        /// </summary>
        public static XDocument ExecMethod(string uri, string method, object[] args)
        {
            var call = new XDocument(new XElement("methodCall",
                new XElement("methodName", method),
                new XElement("params", args.Select(a => new XElement("param", ToValue(a))))));
            try
            {
                var content = new StringContent(call.ToString(), Encoding.UTF8, "text/xml");
                var response = Client.PostAsync(uri, content).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                return XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                return new XDocument(new XElement("methodResponse", new XElement("error", ex.CombineAllExceptions())));
            }
        }

        static XElement ToValue(object a)
        {
            switch (a)
            {
                case bool b:
                    return new XElement("value", new XElement("boolean", b ? "1" : "0"));
                case int i:
                    return new XElement("value", new XElement("int", i));
                case double d:
                    return new XElement("value", new XElement("double", d.ToString("R", CultureInfo.InvariantCulture)));
                default:
                    return new XElement("value", new XElement("string", Convert.ToString(a, CultureInfo.InvariantCulture)));
            }
        }
    }
}
