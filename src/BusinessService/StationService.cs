/*
 * Forwards station commands and player status calls to the SocketManager in application state. The
 * constructor takes the EventViewer from application state and a web-service password from the
 * registry. Command methods first ask SocketManager.isAbused and return silently when it is true.
 * Most methods record the business id in session, then delegate, logging and swallowing
 * exceptions; value methods then return an empty string, null or -1. The three administrative
 * methods compare a caller-supplied password with the registry value before doing anything.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using SocketNamespace;
using Microsoft.Win32;

namespace BusinessService
{
    /// <summary>
    /// Summary description for StationService
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class StationService : System.Web.Services.WebService
    {
        /// <summary>
        /// Receives every exception caught by the methods below.
        /// </summary>
        private EventViewer m_eventViewer;

        /// <summary>
        /// Null when the registry value is absent or not a string, in which case every
        /// password-checked method refuses the call.
        /// </summary>
        private string m_webservicePassword;

        public StationService()
        {
            m_eventViewer = Application["eventViewer"] as EventViewer;

            RegistryKey rkController = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE");
            RegistryKey rkApp = rkController.OpenSubKey("VelveTra");
            RegistryKey rkBusiness = rkApp.OpenSubKey("Business");
            RegistryKey rkWebService = rkBusiness.OpenSubKey("WebService");
            m_webservicePassword = rkWebService.GetValue("password") as string;
        }

        [WebMethod(EnableSession = true)]
        public void broadcastCommand(int i_businessId, string i_command)
        {
            // isAbused is called outside the try, so an exception from it reaches the caller
            // rather than the event log.
            if(isAbused(i_businessId))
                return;

            try
            {
                // Session access works because the attribute sets EnableSession = true.
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                // Sends the command to all stations of the business.
                socketManager.broadcastCommand(i_businessId, i_command);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

        }

        /// <summary>
        /// Same as broadcastCommand, but passes one extra parameter along with the command.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void broadcastCommand2(int i_businessId, string i_command, string i_param1)
        {
            if (isAbused(i_businessId))
                return;

            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                socketManager.broadcastCommand(i_businessId, i_command, i_param1);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

        }

        /// <summary>
        /// Whether a business is throttled is decided entirely by SocketManager.
        /// </summary>
        private bool isAbused(int i_businessId)
        {
            SocketManager socketManager = Application["socketManager"] as SocketManager;
            return socketManager.isAbused(i_businessId);
        }

        [WebMethod(EnableSession = true)]
        public void multicastCommand(int i_businessId, string i_stationList, string i_command)
        {
            if (isAbused(i_businessId))
                return;

            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                // RemoveEmptyEntries drops empty pieces, so "3,,5," sends to stations 3 and 5.
                string[] ar = i_stationList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string str in ar)
                {
                    // A non-numeric entry throws a FormatException. Stations earlier in the list
                    // have already received the command, and the rest are skipped.
                    int stationId = Convert.ToInt32(str);
                    socketManager.sendCommand(i_businessId, stationId, i_command);
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

        }

        /// <summary>
        /// Same as multicastCommand, but passes one extra parameter to each station.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void multicastCommand2(int i_businessId, string i_stationList, string i_command, string i_param1)
        {
            if (isAbused(i_businessId))
                return;

            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                string[] ar = i_stationList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string str in ar)
                {
                    int stationId = Convert.ToInt32(str);
                    socketManager.sendCommand(i_businessId, stationId, i_command, i_param1);
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

        }


        [WebMethod(EnableSession = true)]
        public void sendCommand(int i_businessId, int branchStationId, string i_command, string i_param1, string i_param2, string i_param3, string i_param4, string i_param5)
        {
            if (isAbused(i_businessId))
                return;

            if (i_param1 == null)
            {
                doSendCommand(i_businessId, branchStationId, i_command);
            }
            else if (i_param2 == null)
            {
                doSendCommand(i_businessId, branchStationId, i_command, i_param1);
            }
            else if (i_param3 == null)
            {
                doSendCommand(i_businessId, branchStationId, i_command, i_param1, i_param2);
            }
            else if (i_param4 == null)
            {
                doSendCommand(i_businessId, branchStationId, i_command, i_param1, i_param2, i_param3);
            }
            else if (i_param5 == null)
            {
                doSendCommand(i_businessId, branchStationId, i_command, i_param1, i_param2, i_param3, i_param4);
            }
            else
            {
                doSendCommand(i_businessId, branchStationId, i_command, i_param1, i_param2, i_param3, i_param4, i_param5);
            }
        }


        /// <summary>
        /// The params array gathers however many values sendCommand chose and passes them on as one
        /// object[]. It is not a web method and performs no isAbused check itself.
        /// </summary>
        public void doSendCommand(int i_businessId, int branchStationId, string i_command, params object[] i_params)
        {
            try
            {
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                socketManager.sendCommand(i_businessId, branchStationId, i_command, i_params);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

        }

        [WebMethod(EnableSession = true)]
        public string getStatus(int i_businessId, int branchId)
        {
            string ret = "";

            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                // Status is asked for the business only; branchId is not forwarded.
                ret = socketManager.getStatus(i_businessId);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

            // An empty string means either a failure or an empty status.
            return ret;
        }

        [WebMethod(EnableSession = true)]
        public string getSocketStatusList(string i_businessList)
        {
            string ret = "";
            try
            {
                if (i_businessList != null && i_businessList != "")
                {
                    // The split keeps empty entries, so "1,,2" passes an empty string between the
                    // two ids.
                    string[] arr = i_businessList.Split(new char[] { ',' });
                    SocketManager socketManager = Application["socketManager"] as SocketManager;
                    ret = socketManager.getStatusList(arr);
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }

            return ret;
        }

        [WebMethod(EnableSession = true)]
        public string initPlayer(int i_businessId, int branchStationId, string i_appVersion, string i_airVersiond)
        {
            string ret;
            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                // The last argument to SocketManager.initPlayer is always null from this entry
                // point.
                ret = socketManager.initPlayer(i_businessId, branchStationId, i_appVersion, i_airVersiond, null);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                // Null signals to the caller that initialisation failed, as opposed to an empty
                // reply.
                ret = null;
            }
            return ret;
        }

        [WebMethod(EnableSession = true)]
        public string updatePlayerStatus(int i_businessId, int i_branchStationId, string i_status, int i_totalMemory, string i_wd, int i_runningTime, string i_os, string i_cachingStatus)
        {
            string ret;

            try
            {
                Session["businessId"] = i_businessId;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                ret = socketManager.updatePlayerStatus(i_businessId, i_branchStationId, i_status, i_totalMemory, i_wd, i_runningTime, i_os, i_cachingStatus);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                ret = null;
            }

            return ret;
        }

        [WebMethod(EnableSession = true)]
        public void PopulateBusinessPlayers(string i_password,  int i_businessId)
        {
            try
            {
                // The comparison is ordinal and exact; a mismatch returns with no error.
                if (m_webservicePassword == null || m_webservicePassword != i_password)
                    return;
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                socketManager.PopulateBusinessPlayers(i_businessId);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
        }

        [WebMethod(EnableSession = true)]
        public int getConnectionCount(string i_password, int i_duration, string i_appVer)
        {
            int ret;

            try
            {
                if (m_webservicePassword == null || m_webservicePassword != i_password)
                {
                    // The same -1 is returned when an exception is caught, so a caller cannot tell
                    // the two cases apart.
                    ret = -1;//authentication error;
                    return ret;
                }
                    
                SocketManager socketManager = Application["socketManager"] as SocketManager;
                ret = socketManager.getConnectionCount(i_duration, i_appVer);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                ret = -1;
            }

            return ret;
        }

        [WebMethod(EnableSession = true)]
        public string getBusinessesWithScreens(string i_password)
        {
            string ret;
            try
            {
                if (m_webservicePassword == null || m_webservicePassword != i_password)
                {
                    // Null covers both a failed password check and a caught exception.
                    ret = null;
                    return ret;
                }

                SocketManager socketManager = Application["socketManager"] as SocketManager;
                ret = socketManager.getBusinessesWithScreens();
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                ret = null;
            }

            return ret;
        }

    }

}
