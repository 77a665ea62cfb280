/*
 * A synchronous JSON client over HttpClient. Link sets the base address, timeout and content type;
 * each request records its status, whether the server answered, why it did not, its outcome and
 * its response body, so the caller can read them right after the call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// What the last request's reply asks of the caller.
    /// </summary>
    public enum HttpOutcome
    {
        /// answered some other way, or not at all
        Other,
        /// the server asks to come back later (429, 503)
        Later,
        /// the credentials were refused (401, 403)
        Refused
    }

    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient client;
        private string contentType = "application/json";
        private string content = string.Empty;

        /// HTTP status of the last reply, 0 when none came
        public int Status { get; private set; }

        /// whether the server replied to the last request
        public bool Answered { get; private set; }

        /// whether the last reply was 2xx
        public bool Succeeded => Answered && Status >= 200 && Status < 300;

        /// why the last request got no reply
        public string NoAnswerReason { get; private set; } = string.Empty;

        public HttpOutcome Outcome
        {
            get
            {
                if (!Answered) { return HttpOutcome.Other; }
                if (Status == 429 || Status == 503) { return HttpOutcome.Later; }
                if (Status == 401 || Status == 403) { return HttpOutcome.Refused; }
                return HttpOutcome.Other;
            }
        }

        /// <param name="useCookies">whether the handler keeps cookies itself</param>
        /// <param name="decompress">whether compressed replies are unpacked</param>
        public SOLNOTECHttp(bool useCookies, bool decompress)
        {
            var handler = new HttpClientHandler
            {
                UseCookies = useCookies,
                AutomaticDecompression = decompress ? DecompressionMethods.All : DecompressionMethods.None
            };
            client = new HttpClient(handler);
        }

        public void Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke($"SOLNOTECHttp.Link({baseUrl}, {timeoutSeconds})");
            client.BaseAddress = new Uri(baseUrl);
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            this.contentType = contentType;
        }

        /// <summary>
        /// Sets a header sent with every request; a null value removes it.
        /// </summary>
        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.Remove(name);
            if (value != null) { client.DefaultRequestHeaders.TryAddWithoutValidation(name, value); }
        }

        /// <summary>
        /// The body of the last reply.
        /// </summary>
        public string getContentString()
        {
            return content;
        }

        /// <summary>
        /// Posts body as JSON, trying again up to attempts times while no answer comes. It returns
        /// the reply parsed as T on success, otherwise default.
        /// </summary>
        public T postJSON<T>(string path, object body, int attempts)
        {
            var json = JsonConvert.SerializeObject(body);
            for (int a = 0; a < Math.Max(1, attempts); a++)
            {
                var reply = sendString("POST", path, json, null, contentType);
                if (!Answered) { continue; }
                if (!Succeeded || string.IsNullOrWhiteSpace(reply)) { return default(T); }
                try
                {
                    return JsonConvert.DeserializeObject<T>(reply);
                }
                catch (Exception e)
                {
                    onException?.Invoke(nameof(postJSON), e);
                    return default(T);
                }
            }
            return default(T);
        }

        /// <summary>
        /// Sends one request and returns the reply's body, or empty when no reply came.
        /// </summary>
        public string sendString(string method, string url, string body, Dictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke($"SOLNOTECHttp.sendString({method} {url})");
            Status = 0;
            Answered = false;
            NoAnswerReason = string.Empty;
            content = string.Empty;
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (body != null) { request.Content = new StringContent(body, Encoding.UTF8, contentType); }
                    if (headers != null)
                    {
                        foreach (var header in headers) { request.Headers.TryAddWithoutValidation(header.Key, header.Value); }
                    }
                    using (var response = client.Send(request))
                    {
                        Status = (int)response.StatusCode;
                        Answered = true;
                        content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception e)
            {
                NoAnswerReason = e is TaskCanceledException ? "timeout" : e.Message;
            }
            return content;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
