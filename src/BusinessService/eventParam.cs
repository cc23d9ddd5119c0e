/*
 * Serves three event commands chosen by the "command" request value, and writes a plain-text
 * reply. getEvent reads an event by business id and event name. setEvent and broadcast take a
 * clear eventParam plus an encrypted block, which the CryptoManager in application state decrypts
 * into an array of fields. Any other command writes an empty body.
 */
using System;
using System.Web;
using SocketNamespace;

namespace BusinessService
{
    /// <summary>
    /// Summary description for eventParam
    /// </summary>
    public class eventParam : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Returns without writing when no application context exists, leaving an empty
            // response.
            if (HttpContext.Current == null || HttpContext.Current.Application == null) return;
            SocketManager socketManager = (SocketManager)HttpContext.Current.Application["socketManager"];
            string ret = "";

            string command = context.Request["command"];
            if (command == "getEvent")
            {
                // Convert.ToInt32 of a null string gives 0, so a missing businessId looks up
                // business 0.
                int businessId = Convert.ToInt32(context.Request["businessId"]);
                string eventName = context.Request["eventName"];
                ret = socketManager.getEvent(businessId, eventName);
            }
            else if (command == "setEvent")
            {
                string eventParam = context.Request["eventParam"];
                string data = context.Request["encryptedData"];
                // Puts back the standard Base64 characters that the caller swapped out, since '=',
                // '+' and '/' mean other things in a query string. For example, "ab_c.." becomes
                // "ab+c==". A missing encryptedData makes Replace throw.
                data = data.Replace(".", "=");
                data = data.Replace("_", "+");
                data = data.Replace("-", "/");

                // Index 0 of the decrypted fields is not read. Indices 1 to 4 hold the business
                // id, event name, persist flag and station id.
                string[] ar = ((CryptoManager)HttpContext.Current.Application["cryptoManager"]).rsaDecrypt(data);
                int businessId = Convert.ToInt32(ar[1]);
                string eventName = ar[2];
                // Only the exact lowercase text "true" turns persistence on.
                bool persist = (ar[3] == "true");
                int stationId = Convert.ToInt32(ar[4]);
 
                socketManager.setEvent(businessId, eventName, eventParam, persist, stationId);
                // The doubled braces are format escapes, so the body is {"result":true}.
                ret = string.Format("{{\"result\":true}}");
            }
            else if (command == "broadcast")
            {
                string eventParam = context.Request["eventParam"];
                string data = context.Request["encryptedData"];
                data = data.Replace(".", "=");
                data = data.Replace("_", "+");
                data = data.Replace("-", "/");

                string[] ar = ((CryptoManager)HttpContext.Current.Application["cryptoManager"]).rsaDecrypt(data);
                int businessId = Convert.ToInt32(ar[1]);
                string eventName = ar[2];
                // For broadcast, index 3 holds the station that raised the event.
                int sourceStationId = Convert.ToInt32(ar[3]);

                socketManager.broadcast(businessId,  sourceStationId, eventName, eventParam);
                ret = string.Format("{{\"result\":true}}");
            }

            context.Response.Write(ret);
        }

        /// <summary>
        /// False makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
