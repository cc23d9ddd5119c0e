/*
 * Writes the SocketManager's active-player list when the request's password matches the
 * web-service password in the registry. The registry is read on every request. A wrong password
 * returns an empty body, and an exception writes a small JSON error object.
 */
using System;
using System.Web;
using SocketNamespace;
using Microsoft.Win32;

namespace BusinessService
{
    /// <summary>
    /// Summary description for getActivePlayers
    /// </summary>
    public class getActivePlayers : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            try
            {
                string password = context.Request["password"];

                RegistryKey rkController = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
                RegistryKey rkApp = rkController.OpenSubKey("VelveTra");
                RegistryKey rkBusiness = rkApp.OpenSubKey("Business");
                RegistryKey rkWebService = rkBusiness.OpenSubKey("WebService");
                string webservicePassword = rkWebService.GetValue("password") as string;
                // A missing registry value rejects every caller, including one that sends no
                // password.
                if (webservicePassword == null || webservicePassword != password)
                    return;

                SocketManager socketManager = (SocketManager)HttpContext.Current.Application["socketManager"];
                string ret = socketManager.getActivePlayers();

                context.Response.Write(ret);

            }
            catch (Exception ex)
            {
                context.Response.ContentType = "text/plain";
                // Double quotes in the message are escaped so the object stays valid JSON: a
                // message bad "x" gives {"error":"bad \"x\""}.
                context.Response.Write("{\"error\":\"" + ex.Message.Replace("\"", "\\\"")  + "\"}");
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
