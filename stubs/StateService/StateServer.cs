// Stand-in for the cloud state service (a server that commands other machines, so kept plain):
// HTTPS at https://localhost:PORT/svl/. It records the agent's capabilities, progress and
// results, hands out the pending action batch, and answers the product-information call
// (GetDeviceListInformation) from a products file: a JSON object from product number to
// ProductName, ProductLineCode, ImageLink, SupportLink and the like.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StateService
{
    /// <summary>
    /// Start opens the listener and runs Serve on a background thread, which handles requests one
    /// at a time until Stop closes the listener and GetContext throws. Handle logs every request,
    /// even one refused with 403 for a wrong x-api-key header, then routes on method and the path
    /// after /svl/: GET, PUT and DELETE of state/action/v1 read, replace or clear the pending
    /// batch, the three state POSTs get an empty fault list, and anything else gets 404. One lock
    /// on the request list also guards the pending action.
    /// </summary>
    public class StateServer
    {
        private const string Ok = "{\"FaultItemList\":[]}";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly Dictionary<string, object> _products;
        private readonly List<string> _requests = new List<string>();
        private string _pendingAction;

        public StateServer(int port, string apiKey, string productsFile)
        {
            _apiKey = apiKey;
            _products = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(productsFile))
            {
                foreach (var product in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(productsFile)))
                {
                    _products[product.Key] = product.Value;
                }
            }
            _listener.Prefixes.Add("https://localhost:" + port + "/svl/");
        }

        /// <summary>
        /// Every request so far, one line each: method, path with query, SessionId header, body.
        /// </summary>
        public List<string> Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToList();
                }
            }
        }

        /// <summary>
        /// The action batch that the next GET state/action/v1 hands out; null when none.
        /// </summary>
        public string PendingAction
        {
            get { lock (_requests) { return _pendingAction; } }
            set { lock (_requests) { _pendingAction = value; } }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string api = request.Url.AbsolutePath.Substring("/svl/".Length);
            string line = request.HttpMethod + " " + request.Url.PathAndQuery + " SessionId=" + request.Headers["SessionId"] + " " + body;
            Console.WriteLine(line);
            lock (_requests)
            {
                _requests.Add(line);
            }

            int status = 200;
            string answer = Ok;
            if (request.Headers["x-api-key"] != _apiKey)
            {
                status = 403;
                answer = "{\"message\":\"Forbidden\"}";
            }
            else if (api == "state/action/v1" && request.HttpMethod == "GET")
            {
                answer = PendingAction ?? "{}";
            }
            else if (api == "state/action/v1" && request.HttpMethod == "DELETE")
            {
                PendingAction = null;
            }
            else if (api == "state/action/v1" && request.HttpMethod == "PUT")
            {
                PendingAction = body;
            }
            else if (api == "GetDeviceListInformation" && request.HttpMethod == "POST")
            {
                answer = GetDeviceListInformation(body);
            }
            else if (request.HttpMethod != "POST" || !(api == "state/capabilities/v1" || api == "state/progress/v1" || api == "state/data/v1"))
            {
                status = 404;
                answer = "{\"message\":\"Not Found\"}";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// One entry per requested device, in request order: the products file's values with
        /// Identified true when its number is there, else its own number and name with Identified
        /// false.
        /// </summary>
        private string GetDeviceListInformation(string body)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var request = serializer.Deserialize<Dictionary<string, object>>(body);
            var devices = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> device in (System.Collections.ArrayList)request["DeviceList"])
            {
                string productNumber = (string)device["ProductNumber"];
                object product;
                var entry = new Dictionary<string, object>();
                if (productNumber != null && _products.TryGetValue(productNumber, out product))
                {
                    entry = new Dictionary<string, object>((Dictionary<string, object>)product);
                    entry["Identified"] = true;
                }
                else
                {
                    entry["ProductName"] = device["ProductName"];
                    entry["Identified"] = false;
                }
                entry["ProductNumber"] = productNumber;
                devices.Add(entry);
            }
            return serializer.Serialize(new Dictionary<string, object> { { "FaultItemList", new object[0] }, { "DeviceList", devices } });
        }
    }
}
