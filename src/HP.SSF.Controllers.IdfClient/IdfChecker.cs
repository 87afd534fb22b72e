/*
 * Queries a web service for solutions, one POST per product instance, and collects the parsed
 * answers. After each request is sent, its answer is awaited in 200 ms slices so that the cancel
 * callback can stop the run mid-wait. An instance that fails in any way is skipped, with a log
 * line in debug mode, and the next one is tried. On cancellation, the answers gathered so far are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using HP.SSF.Common;

namespace HP.SSF.Controllers.IdfClient
{
    public class IdfChecker
    {
        private readonly string _serviceUrl;
        private readonly bool _useDefaultCredentials;
        private readonly IWebProxy _proxy;
        private readonly bool _isLocalHost;
        private readonly Func<bool> _isCancelled;

        public IdfChecker(string serviceUrl, bool useDefaultCredentials, IWebProxy proxy, bool isLocalHost, Func<bool> isCancelled)
        {
            // The IDF_SERVICE_URL variable, when set, wins over the URL passed in.
            _serviceUrl = Environment.GetEnvironmentVariable("IDF_SERVICE_URL") ?? serviceUrl;
            _useDefaultCredentials = useDefaultCredentials;
            _proxy = proxy;
            _isLocalHost = isLocalHost;
            _isCancelled = isCancelled;
        }

        // Asks the service for each product instance; returns one result per instance that was answered.
        public List<IdfCheckedResult> FindSolutions(IdfClientParams clientParams)
        {
            List<IdfCheckedResult> results = new List<IdfCheckedResult>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            foreach (ProductInstance instance in clientParams.ProductInstances)
            {
                if (_isCancelled())
                {
                    return results;
                }
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_serviceUrl);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.UseDefaultCredentials = _useDefaultCredentials;
                    if (_proxy != null)
                    {
                        request.Proxy = _proxy;
                    }
                    byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new { ProductInstance = instance.Url, Services = clientParams.Services, IsLocalHost = _isLocalHost }));
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }

                    // Begun asynchronously so that the wait can be interrupted: on cancellation,
                    // Abort drops the pending request and the partial results are returned.
                    IAsyncResult pending = request.BeginGetResponse(null, null);
                    while (!pending.AsyncWaitHandle.WaitOne(200))
                    {
                        if (_isCancelled())
                        {
                            request.Abort();
                            return results;
                        }
                    }
                    using (WebResponse response = request.EndGetResponse(pending))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        IdfCheckedResult result = serializer.Deserialize<IdfCheckedResult>(reader.ReadToEnd());
                        // An answer without a ProductInstance is thrown into the catch below, so
                        // it is dropped like a network error.
                        if (result == null || result.ProductInstance == null)
                        {
                            throw new InvalidDataException("The answer holds no product instance.");
                        }
                        results.Add(result);
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Error]IDF check of " + instance.Url + " failed: " + ex.Message);
                    }
                }
            }
            // May hold fewer results than instances, in the order the answered instances were
            // asked.
            return results;
        }
    }
}
