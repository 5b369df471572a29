// Replacement for the Liquid control library's Comms: one HTTP request whose answer is handed to
// the page on the next frame, through the Silverlight dispatcher.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;

namespace Liquid.Components
{
    public class HttpResponseCompleteEventArgs : EventArgs
    {
        public HttpResponseCompleteEventArgs(string response) { this.Response = response; }
        public string Response { get; }
    }

    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);

    public class Comms
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly Uri _uri;
        private readonly string _method;
        private readonly KeyValuePair<string, string>[] _fields;

        /// <summary>The flag is kept for the callers' signature; nothing reads it.</summary>
        public Comms(Uri uri, string method, bool flag, params KeyValuePair<string, string>[] fields)
        {
            this._uri = uri;
            this._method = method;
            this._fields = fields;
        }

        public event HttpResponseCompleteEventHandler ResponseComplete;

        /// <summary>Sends the fields form-encoded and waits for the answer; a failed request
        /// raises nothing.</summary>
        public void Execute(object state)
        {
            string body;
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(this._method), this._uri)
                {
                    Content = new FormUrlEncodedContent(this._fields),
                };
                using var response = Client.Send(request);
                if (!response.IsSuccessStatusCode) return;
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (HttpRequestException)
            {
                return;
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                return;
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => this.ResponseComplete?.Invoke(new HttpResponseCompleteEventArgs(body)));
        }
    }
}
