/*
 * Returns a QR key from the SocketManager for a user, password and station. The user, password and
 * stationId must be present, and stationId must be an integer. expired is optional and defaults to
 * 0, and stationKey may be null. Each failed check writes an "Error: " message and returns before
 * the SocketManager is called.
 */
using System;
using System.Web;
using SocketNamespace;


namespace BusinessService
{
    /// <summary>
    /// Summary description for getQRKey
    /// </summary>
    public class getQRKey : IHttpHandler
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
                if (socketManager == null)
                {
                    context.Response.Write("Error: SocketManager not available");
                    return;
                }
                
                // Only presence is checked; an empty user string passes on to getQRKey.
                if (context.Request["user"] == null)
                {
                    context.Response.Write("Error: Missing user parameter");
                    return;
                }
                string user = context.Request["user"];

                if (context.Request["password"] == null)
                {
                    context.Response.Write("Error: Missing password parameter");
                    return;
                }
                string password = context.Request["password"];

                if (context.Request["stationId"] == null)
                {
                    context.Response.Write("Error: Missing stationId parameter");
                    return;                   
                }
                int stationId;
                // "12" parses, while "12a", "" or a value beyond the int range is rejected.
                if (!int.TryParse(context.Request["stationId"], out stationId))
                {
                    context.Response.Write("Error: Invalid stationId parameter");
                    return;
                }

                // Stays 0 when expired is absent; when present it must parse as an int.
                int expired = 0;
                if (context.Request["expired"] != null)
                {
                   if (!int.TryParse(context.Request["expired"], out expired))
                    {
                        context.Response.Write("Error: Invalid expired parameter");
                        return;
                    }  
                }

                // Optional: null when absent, and passed to getQRKey as it is.
                string stationKey = context.Request["stationKey"];

                string result = socketManager.getQRKey(user, password, stationId, expired, stationKey);
                context.Response.Write(result);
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
