/*
 * Holds the live state of one station: its socket or SOAP link, the status values it reports, and
 * the times used for activity checks. Incoming data arrives either through the socket delegate set
 * up in register or through SOAP_Receive, and both paths meet in receive, which stores the value
 * and the receive time. Outgoing commands go over the socket when one is attached; otherwise the
 * latest command is kept until getLastCommand hands it to the next SOAP poll. The idle checks in
 * getStatus, isConnected, getActivePlayer and checkForNotification are measured from the last
 * receive time.
 */
using System;
using System.Xml;
using System.Reflection.Emit;
using System.Net.Sockets;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Npgsql;

namespace SocketNamespace
{
public class Player
{
	private SocketPacket m_socketPacket; // null if not connected, most recent socket
	// delegates;
	private DelegateReceive m_delegateReceive;
	private DelegateClose m_delegateClose;
	/// <summary>
	/// Set only in the constructor, so it measures the age of this Player object, not of the
	/// current socket.
	/// </summary>
	private DateTime m_socketStartTime; // last updated time
	/// <summary>
	/// Set on each register call; getLongConnections compares against it.
	/// </summary>
	private DateTime m_socketConnectedTime; // last updated time
	private int m_connectionMode = 0; // 0 = none, 1, socket, 2 soap
	/// <summary>
	/// Refreshed by every received message, whatever its name.
	/// </summary>
	private DateTime m_receiveTime; // last updated time
	private int m_businessId;
	private int m_branchStationId;
	private string m_stationName;
	private bool m_sendNotification;
	private string m_appVersion;
	private string m_localAddress;
	/// <summary>
	/// A station may be deleted after this many idle hours, as allowDeleteStation's caller asks.
	/// </summary>
	private int m_maxDeleteTime = 12;
	private string m_status = "";
	private int m_totalMemory = 0;
	/// <summary>
	/// The highest total memory reported since this Player was created; it is never lowered.
	/// </summary>
	private int m_peakMemory = 0;
	
	private string m_watchDogConnection = "";
	private int m_runningTime = 0;
	private string m_os = "";
	private string m_cachingStatus = "";
	private int m_cameraStatus = 0;
	/// <summary>
	/// Stays negative until a camera status arrives, and while negative getStatus shows N/A.
	/// </summary>
	private int m_lastCameraTest = -1;
	private string m_airVersion = "";
	
	private BusinessService.EventViewer m_eventViewer;
	/// <summary>
	/// Holds a single pending command for stations without a socket; a later send overwrites it.
	/// </summary>
	private string m_lastCommand = null;
	
	/// <summary>
	/// Stays false until the first message, which keeps getActivePlayer false for a newly created
	/// station.
	/// </summary>
	private bool m_receivedData = false;
	// notification support
	private bool m_receivingState = true;

	/// <summary>
	/// Set by a turnOffStation message and cleared by any other message; while it is set,
	/// notifications list the station as in power saving.
	/// </summary>
	private bool m_stationOffMode = false;
	/**
	 * ctor
	 */
    public Player(int i_businessId, int i_branchStationId, string i_stationName, bool i_sendNotification, BusinessService.EventViewer i_eventViewer)
	{
       	m_businessId = i_businessId;
        m_branchStationId = i_branchStationId;
        m_stationName = i_stationName;
        m_sendNotification = i_sendNotification;
    	m_eventViewer = i_eventViewer;

    	// The delegates are created once, so every socket attached through register reports back
    	// to this same Player.
    	m_delegateReceive = new DelegateReceive(onSocketReceive);
    	m_delegateClose = new DelegateClose(onClose);
    	
    	// The start and receive times begin equal, which isConnected uses to recognise a station
    	// that has never sent data.
    	m_socketStartTime = m_receiveTime = DateTime.Now;
	}
	
	public void update(string i_stationName, bool i_sendNotification)
	{
    	m_stationName = i_stationName;
    	m_sendNotification = i_sendNotification;
	}

    public void register(int i_connectionMode, SocketPacket i_socketPacket, string i_appVersion, string i_airVersion, string i_localAddress)
    {
    	m_connectionMode = i_connectionMode;
    	// The previous socket is closed before the new one is stored, so only the most recent link
    	// stays open.
    	if (m_socketPacket != null)
    	{
    		m_socketPacket.close();
    	}
		m_socketPacket = i_socketPacket;
		m_appVersion = i_appVersion;
		m_airVersion = i_airVersion;
		m_localAddress = i_localAddress;
		// With a null packet the station has no socket, and later sends fall back to the
		// pending-command path.
		if (m_socketPacket != null)
		{
			m_socketPacket.init(m_delegateReceive, m_delegateClose);
		}
		m_socketConnectedTime = DateTime.Now;
    }


    // delegate called when the socket receives a command
    private void onSocketReceive(string i_function, params object[] i_params)
    {
    	// Mode 1 is set on every socket message and mode 2 on every SOAP call, so the mode follows
    	// whichever path spoke last.
    	m_connectionMode = 1;
    	receive(i_function, i_params);
    }
    
    // soap receive
    public void SOAP_Receive(string i_function, params object[] i_params)
    {
    	m_connectionMode = 2;
    	receive(i_function, i_params);
    }
	
	private void receive(string i_function, params object[] i_params)
	{
		// Any message counts as activity, even one with an unknown name, and it clears
		// power-saving mode before turnOffStation can set it again.
		m_receivedData = true;
		m_stationOffMode = false;
		// update status
        if (i_function == "setStatus")
		{
			setStatus((string)i_params[0]);
		}
		else if (i_function == "setTotalMemory")
		{
			setTotalMemory((int)i_params[0]);
		}
		else if (i_function == "watchDogConnection")
		{
			m_watchDogConnection = (string)i_params[0];
		}
		else if (i_function == "runningTime")
		{
			m_runningTime = (int)i_params[0];
		}
		else if (i_function == "os")
		{
			m_os = (string)i_params[0];
		}
		else if (i_function == "caching")
		{
			m_cachingStatus = (string)i_params[0];
		}
		else if (i_function == "turnOffStation")
		{
			 m_stationOffMode = true;
		}
		else if (i_function == "cameraStatus")
		{
			// Expects two int parameters; a missing or differently typed one throws out of receive
			// before the receive time is updated.
			m_cameraStatus = (int)i_params[0];
			m_lastCameraTest = (int)i_params[1];
		}
		m_receiveTime = DateTime.Now;
	}

    private void onClose()
    {
    
    	// Inside an HTTP request that has a session, the station's identity is copied into that
    	// session before the link is cleared.
    	if (HttpContext.Current != null)
    	{
	    	if (HttpContext.Current.Session != null)
    		{
				HttpContext.Current.Session["businessId"] = m_businessId;
				HttpContext.Current.Session["branchStationId"] = m_branchStationId;
				HttpContext.Current.Session["appVersion"] = m_appVersion;
				HttpContext.Current.Session["airVersion"] = m_airVersion;
    		}
    	}
     	// Clearing the packet makes connected false and sends later commands to the
     	// pending-command path.
     	m_socketPacket = null;
     	m_watchDogConnection = "0";
     	m_connectionMode = 0;
    }
   
   private void setStatus(string i_status)
   {
   		m_status = i_status;
   }
   
   private void setTotalMemory(int i_totalMemory)
   {
   		m_totalMemory = i_totalMemory;
       	// For example, reports of 200, 350 and 300 leave the peak at 350.
       	m_peakMemory = Math.Max(m_peakMemory, m_totalMemory);
   }
   /**
     * getStatus
     */
    public XmlElement getStatus(XmlDocument i_doc)
    {
		XmlElement el = i_doc.CreateElement("Station");
    	
    	el.SetAttribute("id", m_branchStationId.ToString());
    	el.SetAttribute("name", m_stationName);

    	el.SetAttribute("watchDogConnection", m_watchDogConnection);
    	
    	el.SetAttribute("status", m_status);

    	// Uptime is written as a TimeSpan string, so 3725 seconds becomes 01:02:05.
    	int uptime = (int)((DateTime.Now - m_socketStartTime).TotalSeconds);
    	el.SetAttribute("startTime", TimeSpan.FromSeconds(uptime).ToString());
    	
    	el.SetAttribute("runningTime", TimeSpan.FromSeconds(m_runningTime).ToString());
    	
    	el.SetAttribute("os", m_os);

    	el.SetAttribute("caching", m_cachingStatus);

    	int lastUpdate = (int)((DateTime.Now - m_receiveTime).TotalSeconds);
    	el.SetAttribute("lastUpdate", lastUpdate.ToString());
 
     	el.SetAttribute("totalMemory", m_totalMemory.ToString());
     	el.SetAttribute("peakMemory", m_peakMemory.ToString());
      	el.SetAttribute("appVersion", m_appVersion);
     
      	el.SetAttribute("airVersion", m_airVersion);

     	if (m_localAddress != null)
      		el.SetAttribute("localAddress", m_localAddress);
      		
     	bool socket = (m_socketPacket != null);
		// After more than 300 seconds without data, the mode is reset and any socket is closed, so
		// building a status report also drops idle links, and the socket attribute is reported as
		// 0.
		if (lastUpdate > 300) // 5 minutes
		{
			m_connectionMode = 0; // force releasing connection
			if (m_socketPacket != null)
			{
				m_socketPacket.close();
				socket = false;
			}
		}
     	el.SetAttribute("socket", (socket?"1":"0"));
     	el.SetAttribute("connection", m_connectionMode.ToString());
     	
     	el.SetAttribute("cameraStatus", m_cameraStatus.ToString());
     	if (m_lastCameraTest >= 0)
     	{
	    	TimeSpan ts = TimeSpan.FromSeconds(m_lastCameraTest);
     		// Written as days.hours:minutes, so 93784 seconds becomes 1.02:03.
     		el.SetAttribute("lastCameraTest", ts.ToString("d\\.hh\\:mm"));
     	}
     	else
     		el.SetAttribute("lastCameraTest", "N/A");
     	
     	if (m_socketPacket != null)
     	{
     		el.SetAttribute("publicIp", m_socketPacket.getPublicIp());
     	}
     	return el;
    } 
   
      /**
     * getStationIp
     */
    public XmlElement getStationIp(XmlDocument i_doc)
    {
		XmlElement el = i_doc.CreateElement("Station");
    	
    	el.SetAttribute("id", m_branchStationId.ToString());
    	if (m_socketPacket != null)
    	{
    		el.SetAttribute("ip", m_socketPacket.getIP());
    	}
    	return el;
    } 
    
    public int getSocketTime()
    {
    	// Seconds since this Player object was created.
    	return (int)((DateTime.Now - m_socketStartTime).TotalSeconds);
    }

    /**
     * send
     */
    public void send(string i_function, params object[] i_params)
    {
		// filter for applications that are not supporting socket event for checkForUpdates
		if (i_function == "checkUpdates")
		{
			// This filter applies only to checkUpdates. Nothing is sent to stations whose OS text
			// contains linux or mac in any letter case, whose AIR version has fewer than three
			// characters, or whose AIR version is below 3.5.
			string os = m_os.ToLower();
			if (os.IndexOf("linux") != -1)
				return;
			
			if (os.IndexOf("mac") != -1)
				return;
			// filter for application that wont be update because those added check update
			if (m_airVersion == null || m_airVersion.Length < 3)
				return;
					
			// For example, 3.2 folds to 3002, below 3005, and is dropped, while 3.10 folds to 3010
			// and passes.
			if (compareVer(m_airVersion, "3.5") == -1)
				return;
		}
    	if (m_socketPacket != null)
    	{
    		m_socketPacket.send(i_function, i_params);
    	}
    	else
    	{
    		// on SOAP send last command
			m_lastCommand = i_function;
    		// Parameters are appended through ToString with commas, so send("event", "x", "5")
    		// stores "event,x,5".
    		foreach (object param in i_params)
    		{
    			m_lastCommand += ","+param.ToString();
    		}
    	}
    }
    
    public string getLastCommand()
    {
    	// Reading clears the command, so each pending command goes out with one SOAP poll only.
    	string res = m_lastCommand;
    	m_lastCommand = null;
    	return res;
    } 
    
    /**
     * connected
     */
    public bool connected
    {
    	get
    	{
    		return m_socketPacket != null;
    	}
    }
    
    /**
     * getLongConnections	
     */
    public bool getLongConnections(DateTime i_time)
    {
    	if (m_socketPacket == null)
    		return false;
    	// True when the current socket was registered before i_time.
    	return i_time > m_socketConnectedTime;
   	}
   	    
    /**
     * activePlayer	
     */
    public bool getActivePlayer()
    {
    	// A station that has never sent data is inactive; otherwise its last message must be under
    	// 300 seconds old.
    	if (!m_receivedData)
    		return false;
   		return (DateTime.Now - m_receiveTime).TotalSeconds < 300; // 5 minutes
   	}

    /**
     * allowDeleteStation	
     */
	public bool allowDeleteStation(int i_hours)
   	{
   		// The argument also overwrites the stored hour limit, so the 12 set at construction is
   		// replaced by the caller's value; with 1 hour, an idle time of 3601 seconds allows
   		// deletion.
   		m_maxDeleteTime = i_hours;
    	int idleTime = (int)((DateTime.Now - m_receiveTime).TotalSeconds);
        return idleTime > 3600 * m_maxDeleteTime;
   	}
   
    /**
     * isConnected
     * @param i_duration receive activity
     */
    public bool isConnected(int i_duration, string i_appVer)
    {
		bool connected = false;
        if (i_duration == 0) // just hardware connection
        {
        	connected = this.connected;
        }
        else // check receive activity
        {
        	int hwtime = (int)((DateTime.Now - m_socketStartTime).TotalSeconds);
    		int idleTime = (int)((DateTime.Now - m_receiveTime).TotalSeconds);
    		// Idle time equals uptime when nothing has been received since construction, so such a
    		// station is not counted; otherwise it counts only if its last data is newer than
    		// i_duration seconds.
    		if (idleTime < hwtime)
    		{
        		connected = (idleTime < i_duration);
    		}
        }

		try
		{
	        // "*" or an empty string matches any version. Otherwise the app version must begin
	        // with i_appVer. For example, "2.1" matches "2.1.5" and "2.1".
	        if (connected && i_appVer != null && i_appVer.Length > 0 && i_appVer != "*")
	        {
	        	if (m_appVersion != null && m_appVersion.Length >= i_appVer.Length)
	        	{
		        	string sub = m_appVersion.Substring(0, i_appVer.Length);
		        	if (sub != i_appVer)
		        		connected = false;
	        	}
	        	else
	        	{
	        		connected = false;
	        	}
	        }
 		}
 		catch (Exception )
 		{
 			connected = false;
 		}
        return connected;
    } 
   
    public void forceNewBuild(string i_version)
    {
    }
    
    /*
     * checkForNotification
     */
    public bool checkForNotification(ref string i_message)
    {
    	if (m_sendNotification == false)
    		return false;
    	if (m_stationOffMode)
    	{
        	// Power-saving stations are listed but never trigger an email, and their last on/off
        	// state is left unchanged.
        	i_message += string.Format("{0}. {1} : {2}<BR/>", m_branchStationId, m_stationName, "OFF (power saving)");
    		return false;
    	}
		int idleTime = (int)((DateTime.Now - m_receiveTime).TotalSeconds);
		bool status = idleTime < 300; // 5 minutes
		// Only a change from the state seen at the previous check returns true; the state starts
		// as on, so a station first found idle for over 300 seconds reports OFF and triggers an
		// email.
		if (m_receivingState != status)
		{
			m_receivingState = status;
        	i_message += string.Format("{0}. {1} : {2}<BR/>", m_branchStationId, m_stationName, status?"ON":"OFF");
        	return true;
		}
        // Unchanged stations still add their line, so the email lists every notifying station, not
        // only the changed ones.
        i_message += string.Format("{0}. {1} : {2}<BR/>", m_branchStationId, m_stationName, status?"ON":"OFF");
    	return false;
    }
    
    // compare 2 version numbers, [major].[minor]
   	public int compareVer(string i_ver1, string i_ver2)
   	{
   		// Versions are folded into major*1000+minor, so 3.5 gives 3005 and 2.9 gives 2009; only
   		// the first two dot-separated parts count, and any later part is ignored.
   		string [] parts1 = i_ver1.Split(new char[1]{'.'});
   		string [] parts2 = i_ver2.Split(new char[1]{'.'});
   		int num1 = Convert.ToInt32(parts1[0])*1000+Convert.ToInt32(parts1[1]);
   		int num2 = Convert.ToInt32(parts2[0])*1000+Convert.ToInt32(parts2[1]);
   		return num1 > num2? 1: num1 < num2? -1: 0;
   	}
}
}
