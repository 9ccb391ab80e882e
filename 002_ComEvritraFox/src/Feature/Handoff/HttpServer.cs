/*
 * Serves handoff requests. StartServer binds an HttpListener to localhost on the given port and
 * starts a background thread that answers each request and raises onUrlChangedEvent when the
 * request carries a url and an integer cmd. StopServer closes the listener, which makes the
 * thread's blocked GetContext throw and ends the loop. The event runs on that listener thread,
 * after the response has been sent.
 */
using System;
using System.Net;
using System.Threading;
using Com.Evritra.Fox.Common;

namespace Com.Evritra.Fox.Feature.Handoff
{
    /// <summary>
    /// Local HTTP listener for handoff links. A request such as
    /// http://localhost:62341/?url=http%3A%2F%2Fexample.org&amp;cmd=1 raises onUrlChangedEvent with
    /// its url and cmd; a request without both gets 400.
    /// </summary>
    class HttpServer
    {
        private readonly string LogTag = "HttpServer";

        private HttpListener _listener = null;

        public event Action<string, int> onUrlChangedEvent;

        /// <summary>
        /// Returns false when the port cannot be taken. A stopped server can be started again.
        /// </summary>
        public bool StartServer(int port)
        {
            // Closing any earlier listener first means a restart never leaves two listeners
            // running.
            StopServer();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(LogTag, e, "StartServer failed on port {0}", port);
                return false;
            }
            _listener = listener;
            // The thread gets the local listener rather than the field, so it keeps serving its
            // own listener even after the field is cleared or replaced.
            new Thread(() => ListenProc(listener)) { IsBackground = true }.Start();
            return true;
        }

        public void StopServer()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        private void ListenProc(HttpListener listener)
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string url = context.Request.QueryString["url"];
                    int cmd = 0;
                    // cmd stays 0 when parsing fails, but valid is then false. For example,
                    // ?url=a&cmd=x gets 400 and raises no event.
                    bool valid = !string.IsNullOrEmpty(url) && int.TryParse(context.Request.QueryString["cmd"], out cmd);
                    context.Response.StatusCode = valid ? 200 : 400;
                    // The response is closed before the event is raised, so a slow handler does
                    // not keep the client waiting.
                    context.Response.Close();
                    if (valid && onUrlChangedEvent != null)
                    {
                        onUrlChangedEvent(url, cmd);
                    }
                }
            }
            catch (Exception e)
            {
                // Closing the listener ends the loop through this exception, so it is logged as
                // info.
                Logger.Instance.Info(LogTag, "ListenProc", "listener stopped: {0}", e.Message);
            }
        }
    }
}
