/*
 * Writes the SocketManager's count of business screens relative to a cutoff time, once the
 * request's password matches the registry value. The cutoff is the current local time minus a
 * "duration" given in hours. Failures are written as "Error: " followed by the exception message.
 */
using System;
using System.Web;
using SocketNamespace;
using Microsoft.Win32;

namespace BusinessService
{
    /// <summary>
    /// Summary description for getBusinessScreensCount
    /// </summary>
    public class getBusinessScreensCount : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {

            context.Response.ContentType = "text/plain";

            try
            {
                    string password = context.Request["password"];
                    double hours = (context.Request["duration"] != "") ? Convert.ToDouble(context.Request["duration"]) : 0;
                    // A duration of 24 sets the cutoff to 24 hours before the current local time.
                    DateTime disconnectDate = DateTime.Now.AddHours(-hours);

                    RegistryKey rkController = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
                    RegistryKey rkApp = rkController.OpenSubKey("VelveTra");
                    RegistryKey rkBusiness = rkApp.OpenSubKey("Business");
                    RegistryKey rkWebService = rkBusiness.OpenSubKey("WebService");
                    string webservicePassword = rkWebService.GetValue("password") as string;
                    // A mismatch returns with an empty body, and nothing in the response marks it
                    // as an error.
                    if (webservicePassword == null || webservicePassword != password)
                        return;

                    SocketManager socketManager = (SocketManager)HttpContext.Current.Application["SocketManager"];
                    string ret = socketManager.getBusinessScreensCount(disconnectDate);

                    context.Response.Write(ret);


            }
            catch (Exception e)
            {
                context.Response.Write("Error: " + e.Message);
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
