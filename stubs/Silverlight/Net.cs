// Stand-in for the Silverlight runtime's networking: its WebClient, which downloads through .NET's
// HttpClient and answers on the UI thread, and the client HTTP stack, which is .NET's own.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;

namespace System.Net
{
    public class WebClient
    {
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Not part of Silverlight's WebClient: counts downloads started whose completion has not
        /// yet run on the dispatcher, so that Dispatcher.WaitIdle can wait for them.
        /// </summary>
        internal static int Pending;

        public string BaseAddress { get; set; } = Application.Current.Host.Source.ToString();
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public event EventHandler<DownloadStringCompletedEventArgs> DownloadStringCompleted;

        public async void DownloadStringAsync(Uri address)
        {
            Interlocked.Increment(ref Pending);
            DownloadStringCompletedEventArgs e = new DownloadStringCompletedEventArgs();
            try
            {
                Uri uri = address.IsAbsoluteUri ? address : new Uri(new Uri(BaseAddress), address);
                using StreamReader reader = new StreamReader(await http.GetStreamAsync(uri), Encoding);
                e.result = await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                e.error = ex;
            }
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try { DownloadStringCompleted?.Invoke(this, e); }
                finally { Interlocked.Decrement(ref Pending); }
            });
        }
    }

    public class DownloadStringCompletedEventArgs : EventArgs
    {
        internal string result;
        internal Exception error;

        /// <summary>
        /// Throws when the download failed.
        /// </summary>
        public string Result => error == null ? result : throw new TargetInvocationException(error.Message, error);
    }
}

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

        class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
#pragma warning disable SYSLIB0014
                return WebRequest.CreateHttp(uri);
#pragma warning restore SYSLIB0014
            }
        }
    }
}
