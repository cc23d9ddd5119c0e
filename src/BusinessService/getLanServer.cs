/*
 * Returns LAN server information for a key as a JSONP script call. It checks, in order, the
 * application context, the SocketManager in application state, the key and the callback, and each
 * failure writes "Error: " text and stops. On success the body is the callback name applied to an
 * object whose "ret" holds the server string.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.Win32;
using SocketNamespace;


namespace BusinessService
{
    /// <summary>
    /// Summary description for getLanServer
    /// </summary>
    public class getLanServer : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
 
            try
            {
                if (HttpContext.Current == null || HttpContext.Current.Application == null)
                {
                    context.Response.Write("Error: Application context not available");
                    return;
                }

                SocketManager socketManager = (SocketManager)HttpContext.Current.Application["SocketManager"];
                // Checked explicitly so a missing manager produces a clear message rather than a
                // NullReferenceException.
                if (socketManager == null)
                {
                    context.Response.Write("Error: SocketManager not available");
                    return;
                }

                // Get parameters from request
                string key = context.Request["key"];
                string callback = context.Request["callback"];

                // Validate parameters
                if (string.IsNullOrEmpty(key))
                {
                    context.Response.Write("Error: Missing key parameter");
                    return;
                }

                if (string.IsNullOrEmpty(callback))
                {
                    context.Response.Write("Error: Missing callback parameter");
                    return;
                }

                // the callback is written as script: only a function name, e.g. "cb" or "jQuery.cb_1"
                if (!System.Text.RegularExpressions.Regex.IsMatch(callback, @"^[A-Za-z_$][\w$]*(\.[A-Za-z_$][\w$]*)*$"))
                {
                    context.Response.Write("Error: Invalid callback parameter");
                    return;
                }

                // Get LAN server info
                string servers = socketManager.getLanServer(key);

                // Return responses
                context.Response.Write(callback + "({ \"ret\": \"" + servers + "\" })");
            }
            catch (Exception ex)
            {
                context.Response.Write("Error: " + ex.Message);
            }

        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
