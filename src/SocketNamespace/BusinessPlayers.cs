/*
 * Keeps the in-memory set of stations for one business, keyed by branch station id, and turns
 * service calls into per-station work. Registration, command sends, status reports and counters
 * all look up a Player in the shared Hashtable, most of them under a lock on that table. A station
 * must be added with addPlayer before register can attach a socket or SOAP link to it. setEvent
 * and getEvent keep named event values in PostgreSQL through the SocketManager connection, and
 * setEvent can then push the new value to every other station. The XML status methods copy the
 * players out under the lock and build their elements after releasing it.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Reflection.Emit;
using System.Net.Sockets;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using Npgsql;

namespace SocketNamespace
{
public class BusinessPlayers
{
	private int m_businessId = -1; // owner business id
	/// <summary>
	/// Keeps its DateTime default until logSubmit runs; getBusinessStatus then shows N/A because
	/// that span is far over a year.
	/// </summary>
	private System.DateTime m_lastSubmitTime; // last submit
	private System.DateTime m_lastRequestTime; // last request
	private string m_appVersion; // last app version
	private string m_appType; // type
	private SocketManager m_socketManager;
	private BusinessService.EventViewer m_eventViewer;
	/// <summary>
	/// When this is null or empty, checkForNotification returns at once.
	/// </summary>
	private string m_notificationEmail = null;

    // members
    private Hashtable m_players = null;  // hashtable with all registered players

	/**
     * ctor	
     */
    public BusinessPlayers(int i_businessId, SocketManager i_socketManager, BusinessService.EventViewer i_eventViewer)
    {
    	m_businessId = i_businessId;
    	m_socketManager = i_socketManager;
    	m_eventViewer = i_eventViewer;
        m_appVersion = "N/A";
        m_appType = "N/A";
        // Keys are int branch station ids and values are Player instances.
        m_players = new Hashtable();
    }
	public int businessId
	{
		get{return m_businessId;}
	}
	public string notificationEmail
	{
		get{return m_notificationEmail;}
		set{m_notificationEmail = value;}
	}
	
	/**
     * RegisteredCount
     * total registered
     */
    public int RegisteredCount
    {
        get
        {
            return m_players.Count;
        }
    }

    /**
     * ConnectedCount
     * total connected
     */
    public int ConnectedCount
    {
        get
        {
            int iCount = 0;
            // Counts only players that currently hold a socket packet, so stations reached only
            // through SOAP are not counted.
            lock (m_players)
            {
                foreach (DictionaryEntry mc in m_players)
                {
                    Player player = (Player)mc.Value;
                    if (player.connected)
                        iCount++;
                }
            }

            return iCount;
        }
    }

	/**
	 * getLongConnections	
	 */
    public int getLongConnections(DateTime i_time)
    {
    	// Counts players with an open socket whose current connection was registered before
    	// i_time.
    	int iCount = 0;
        lock (m_players)
        {
            foreach (DictionaryEntry mc in m_players)
            {
                Player player = (Player)mc.Value;
                if (player.getLongConnections(i_time))
                    iCount++;
            }
        }

        return iCount;
    }
    /**
     * activePlayers	
     */
    public int getActivePlayers()
    {
    	// Counts stations that have sent some data and whose last message arrived within the last
    	// 300 seconds.
    	int iCount = 0;
		lock (m_players)
		{
			foreach (DictionaryEntry mc in m_players)
			{
				Player player = (Player)mc.Value;
				if (player.getActivePlayer())
					iCount++;
			}
		}
    	  
        return iCount;
    }
    
    /// <summary>
    /// Unknown station ids return false; a known station may be deleted once it has gone more than
    /// one hour (3600 seconds) without received data.
    /// </summary>
    public bool allowDeleteStation(int i_branchStationId)
    {
    	lock(m_players)
    	{
			Player player = m_players[i_branchStationId] as Player;
			if (player != null)
				return player.allowDeleteStation(1); // 1 hour condition
    	}
    	return false;
    }

    /**
     * getConnectionCount
     * @param i_duration receive activity
     */
    public int getConnectionCount(int i_duration, string i_appVer)
    {
    
		// With a zero duration this counts socket-attached stations; with a positive one it counts
		// stations that received data within that many seconds; i_appVer then narrows the count by
		// version prefix, as Player.isConnected does.
		int iCount = 0;
		lock (m_players)
		{
			foreach (DictionaryEntry mc in m_players)
			{
				Player player = (Player)mc.Value;
				if (player.isConnected(i_duration, i_appVer))
					iCount++;
			}
		}
		return iCount;
    } 
    /**
     * canAddPlayer	
     */
    public bool canAddPlayer(int i_addedCount, int i_maxBusinessPlayers)
    {
    	// Reaching the limit is allowed: with 8 registered, adding 2 against a maximum of 10 gives
    	// 10 and returns true, while adding 3 gives 11 and returns false.
    	if (m_players.Count+i_addedCount > i_maxBusinessPlayers)
    		return false;
        return true;
    }

    /**
     * addPlayer	
     */
    public void addPlayer(int i_branchStationId, string i_stationName, bool i_sendNotification)
    {
        lock (m_players)
        {
            // Assigning by key replaces any existing Player for this id rather than failing, which
            // drops its socket, status values and counters.
            m_players[i_branchStationId] = new Player(m_businessId, i_branchStationId, i_stationName, i_sendNotification, m_eventViewer);
        }
    }

   /**
    * updatePlayer	
    */
    public void updatePlayer(int i_branchStationId, string i_stationName, bool i_sendNotification)
    {
        lock (m_players)
        {
	        Player player = m_players[i_branchStationId] as Player;
	        if (player != null)
	        {
	        	// Only the name and notification flag change; the connection and reported status
	        	// stay as they were.
	        	player.update(i_stationName, i_sendNotification);
	        }
        }
    }
    
    /**
     * register when a station is attached
     */
    public bool register(int i_branchStationId, int i_connectionMode, SocketPacket i_socketPacket, string i_appVersion, string i_airVersion, string i_localAddress)
    {
        // Returns false when the station was never added, so callers must add it first; an
        // existing socket on the Player is closed and replaced inside Player.register.
        Player player = m_players[i_branchStationId] as Player;

        if (player != null)
        {
			player.register(i_connectionMode, i_socketPacket, i_appVersion, i_airVersion, i_localAddress);
        }
        else
        {
            return false;
        }

        return true;
    }

    /**
     * remove
     */
    public void remove(int i_branchStationId)
    {
        lock (m_players)
        {
        	// Removing an id that is not present does nothing.
        	if (m_players.ContainsKey(i_branchStationId ))
        	{
				m_players.Remove(i_branchStationId);
        	}
        }
    }

    /**
     * getPlayerList
     */
    public string getPlayerList()
    {
        string s = "";
        
	    lock (m_players)
	    {
	        // Joins ids with commas in the table's enumeration order, for example "12,7,30", and
	        // gives an empty string when there are no players.
	        foreach (int branchStationId in m_players.Keys)
	        {
				if (s != "") s += ",";
				s += branchStationId.ToString();
	        }
	  	}
	    return s;
    }

    /**
     * broadcastCommand
     * @param i_command command name
     * @param i_params arguments
     */
    public void broadcastCommand(string i_command, params object[] i_params)
    {
        lock (m_players)
        {
    	    foreach (DictionaryEntry mc in m_players)
		    {
            	Player player = mc.Value as Player;
				// Each player decides whether the command goes out over its socket or is stored as
				// the pending command for its next SOAP status call.
				player.send(i_command, i_params);
		    }
        }    	
    }
    
    /**
     * sendCommand
     * @param i_branchStationId receiver 
     * @param i_command command name
     * @param i_params arguments
     */
    public void sendCommand(int branchStationId, string i_command, params object[] i_params)
    {
        lock (m_players)
        {
	        // Unknown station ids are ignored without any error.
	        Player player = m_players[branchStationId] as Player;
	        if (player != null)
	        {
				player.send(i_command, i_params);
	        }
	  	}    	
    }

	/**
	 * sqlEscape
	 * doubles the quotes of a value used inside an SQL string literal
	 */
	private static string sqlEscape(string i_value)
	{
		if (i_value == null)
			return null;
		// Doubling single quotes lets a value such as O'Neil sit inside a quoted literal as
		// O''Neil; null passes through unchanged.
		return i_value.Replace("'", "''");
	}

	/**
	 * setEvent
	 */
	    public void setEvent(string i_eventName, string i_eventParam, bool i_broadcast, int i_fromStationId)
    {

		// The escaped name is used in SQL, while the raw name is what broadcast sends to stations.
		string eventName = sqlEscape(i_eventName);
		string sql;

		NpgsqlConnection conn = null;
		try
		{
			conn = m_socketManager.openConnection();
			// One transaction that first locks the business's globals row, so writers of the same
			// business take their turn and each reads the counters that the one before wrote.
			NpgsqlTransaction transaction = conn.BeginTransaction();

			// The single globals row for the business supplies both counters; if it is missing,
			// Rows[0] below throws and the catch logs it.
			sql = string.Format("SELECT changelist_id,event_param_id  from globals where business_id={0} FOR UPDATE", m_businessId);
			DataSet dsGlobals = m_socketManager.GetData(conn, sql);

			//check if already exist 
			sql = string.Format("SELECT * FROM event_params WHERE business_id={0} AND event_name='{1}' AND change_type!=3", 
										m_businessId, eventName);
			DataSet ds = m_socketManager.GetData(conn, sql);

			// Each call advances the change list by one, for example 41 becomes 42, on both the
			// insert and the update path, and that number is stamped on the event row.
			int changelistId = (int) dsGlobals.Tables[0].Rows[0]["changelist_id"]+1;
			if (ds.Tables[0].Rows.Count == 0)
			{
				// A new event takes the next id from globals, so event_param_id 9 there gives the
				// new row 10, and globals is moved to 10 in the same batch.
				int eventParamId = (int) dsGlobals.Tables[0].Rows[0]["event_param_id"]+1;
				// add new record in Event Param
				sql =  string.Format("INSERT INTO event_params (business_id,event_param_id,changelist_id,event_name,event_value) VALUES ({0},{1},{2},'{3}','{4}');\n",
										m_businessId, eventParamId, changelistId, eventName, sqlEscape(i_eventParam));
				
				// update global data
				sql += string.Format("UPDATE globals SET changelist_id={0}, event_param_id={1} WHERE business_id={2};\n"
										, changelistId, eventParamId, m_businessId);
			}
			else
			{
				DataRow dr = ds.Tables[0].Rows[0];
				// Read-only events are left alone. The early return also skips the broadcast
				// below, although the finally block still closes the connection, which ends the
				// transaction.
				if ((bool)dr["read_only"])
					return;
				int eventParamId = (int)dr["event_param_id"];

				// update record in Event Param
				sql = string.Format("UPDATE event_params SET changelist_id={0}, event_value='{1}' WHERE business_id={2} AND event_param_id={3};\n",
										changelistId, sqlEscape(i_eventParam), m_businessId, eventParamId);

				// update global data
				sql += string.Format("UPDATE globals SET changelist_id={0} WHERE business_id={1};\n"
										, changelistId, m_businessId);
			}

			// Both statements go to the database as one batch inside the transaction, and Commit
			// is reached only if that batch succeeds.
			m_socketManager.GetData(conn, sql);
			transaction.Commit();
		}
		catch (Exception e)
		{
			m_eventViewer.logException(e);
		}
		finally
		{
        	m_socketManager.closeConnection(conn);
		}

		// The broadcast follows the database work whether it committed or threw and was logged;
		// the read-only early return is the one case that skips it.
		if (i_broadcast)
		{
			broadcast(i_eventName, i_eventParam, i_fromStationId);
		}
   	}

    
    /// <summary>
    /// Sends an "event" command carrying the name and value to every station except the one that
    /// set it, so the originator is not echoed.
    /// </summary>
    public void broadcast(string i_eventName, string i_eventParam, int i_fromStationId)
    {
        lock (m_players)
        {
    	    foreach (DictionaryEntry mc in m_players)
		    {
            	Player player = mc.Value as Player;
            	int branchStationId = (int)mc.Key;
            
            	if (branchStationId == i_fromStationId)
            		continue;
            	
				player.send("event", i_eventName, i_eventParam);
		    }
        }
    }

	/**
	 * getEvent
	 */
    public string getEvent(string i_eventName)
    {
		string param = null;
    	string eventName = sqlEscape(i_eventName);
       
		NpgsqlConnection conn = null;
		try
		{
			conn = m_socketManager.openConnection();

			//check if already exist 
			string sql = string.Format("SELECT * FROM event_params WHERE business_id={0} AND event_name='{1}' AND change_type!=3", 
										m_businessId, eventName);
			DataSet ds = m_socketManager.GetData(conn, sql);

			// Anything other than exactly one live row, whether none or duplicates, returns null.
			// Database errors also return null, after they are logged.
			if (ds.Tables[0].Rows.Count == 1)
			{
				DataRow dr = ds.Tables[0].Rows[0];
				param = (string)dr["event_value"];
			}
		}
		catch (Exception e)
		{
			m_eventViewer.logException(e);
		}
		finally
		{
			m_socketManager.closeConnection(conn);
		}

		return param;
   	}
   	
    /// <summary>
    /// Handles a SOAP status poll. Each value goes through the same receive path as socket
    /// messages, which marks the station as SOAP-connected and refreshes its receive time. The
    /// pending command is then returned and cleared in one step, and unknown stations get null.
    /// </summary>
    public string updatePlayerStatus(int i_branchStationId, string i_status, int i_totalMemory, 
    									string i_wd, int i_runningTime, string i_os, string i_cachingStatus)
    {
        lock (m_players)
        {
	        Player player = m_players[i_branchStationId] as Player;
	        if (player != null)
	        {
				player.SOAP_Receive("setStatus", i_status);
				player.SOAP_Receive("setTotalMemory", i_totalMemory);
				player.SOAP_Receive("watchDogConnection", i_wd);
				player.SOAP_Receive("runningTime", i_runningTime);
				player.SOAP_Receive("os", i_os);
				player.SOAP_Receive("caching", i_cachingStatus);
				return player.getLastCommand();
	        }
	  	}
	  	return null;
   	}


    /**
     * getStatus
     * @param i_doc the XML document we use to add xml node
     */
    public XmlElement getStatus(XmlDocument i_doc)
    {
     	XmlElement el = i_doc.CreateElement("Stations");
    
    	// Players are copied out under the lock and their XML is built afterwards, so
    	// Player.getStatus, which may close an idle socket, runs without holding the table lock.
    	ArrayList playerList = new ArrayList();
    	lock  (m_players)
    	{
    	    foreach (DictionaryEntry mc in m_players)
        	{
        		playerList.Add(mc.Value);
        	}
    	}
    	
    	foreach (Player player in playerList)
    	{
    		XmlElement xmlStation = player.getStatus(i_doc);
			el.AppendChild(xmlStation);
    	}
    	
        return el;
    } 
    
    /**
     * getStationsIp
     * @param i_doc the XML document we use to add xml node
     */
    public XmlElement getStationsIp(XmlDocument i_doc)
    {
    	XmlElement el = i_doc.CreateElement("Stations");
    	ArrayList playerList = new ArrayList();
    	lock  (m_players)
    	{
    	    foreach (DictionaryEntry mc in m_players)
        	{
        		playerList.Add(mc.Value);
        	}
    	}
    	// Only socket-connected stations are listed, and when none qualify the method returns null
    	// rather than an empty Stations element.
    	int counter = 0;
    	foreach (Player player in playerList)
    	{
    		if (player.connected)
    		{
	    		XmlElement xmlStation = player.getStationIp(i_doc);
				el.AppendChild(xmlStation);
				counter++;
    		}
    	}
    	
    	if (counter == 0)
    		return null;
    	
        return el;
    } 
    
    
    
    /// <summary>
    /// Builds a Business element with the version, the type and the minutes since the last submit
    /// and request, followed by a Stations element holding each player's status.
    /// </summary>
    public XmlElement getBusinessStatus(XmlDocument i_doc)
    {
     	XmlElement el = i_doc.CreateElement("Business");
    
    	el.SetAttribute("businessId", m_businessId.ToString());
     	el.SetAttribute("appVersion", m_appVersion);
     	el.SetAttribute("appType", m_appType);
     	string lastSubmit = "N/A";
     	if (m_lastSubmitTime != null)
     	{
			// Whole minutes since the last submit, for example 150 seconds gives 2; a time never
			// set keeps the DateTime default, whose span is far over 365 days, so the value stays
			// N/A.
			TimeSpan ts = DateTime.Now - m_lastSubmitTime;
			if (ts.TotalDays < 365) // less than 1 year
				lastSubmit = ((int)(ts.TotalMinutes)).ToString();
 		}
    	el.SetAttribute("lastSubmit", lastSubmit);
    	
    	string lastRequest = "N/A";
     	if (m_lastRequestTime != null)
     	{
			TimeSpan ts = DateTime.Now - m_lastRequestTime;
			if (ts.TotalDays < 365) // less than 1 year
				lastRequest = ((int)(ts.TotalMinutes)).ToString();
 		}
    	el.SetAttribute("lastRequest", lastRequest);

     	XmlElement elStations = i_doc.CreateElement("Stations");
		el.AppendChild(elStations);
	
    	ArrayList playerList = new ArrayList();
    	lock  (m_players)
    	{
    	    foreach (DictionaryEntry mc in m_players)
        	{
        		playerList.Add(mc.Value);
        	}
    	}
    	
    	foreach (Player player in playerList)
    	{
    		XmlElement xmlStation = player.getStatus(i_doc);
			elStations.AppendChild(xmlStation);
    	}
    	
        return el;
    } 

    /**
     * logSubmit
     */
    public void logSubmit(string i_appVersion, string i_appType)
    {
    	// The version and type shown by getBusinessStatus are always the ones from the most recent
    	// submit.
    	m_lastSubmitTime = DateTime.Now;
    	m_appVersion = i_appVersion;
    	m_appType = i_appType;
    }

    /**
     * logRequest
     */
    public void logRequest()
    {
    	m_lastRequestTime = DateTime.Now;
    }
    
    /// <summary>
    /// Compares the seconds since this Player object was created, not since its socket connected,
    /// against i_totalTime; unknown stations return false.
    /// </summary>
    public bool isPlaying(int i_branchStationId, int i_totalTime)
    {
 		Player player = m_players[i_branchStationId] as Player;
		if (player != null)
		{
	        if (player.getSocketTime() > i_totalTime)
	        	return true;
		}
        return false;
    }

  
    /**
     * forceNewBuild
     */
    public void forceNewBuild(string i_version)
    {
        lock (m_players)
        {
    	    foreach (DictionaryEntry mc in m_players)
		    {
            	Player player = mc.Value as Player;
				player.forceNewBuild(i_version);
		    }
        }
   
    }
    
    /**
     * checkForNotification
     */
    public void checkForNotification()
    {
    	// Without an address nothing is checked, so the stations' on/off tracking does not advance
    	// either.
    	if (m_notificationEmail == null || m_notificationEmail == "")
    		return;
    		
    	bool sendNotification = false;
    	string message = "<HTML>";
 
        lock (m_players)
        {
    	    foreach (DictionaryEntry mc in m_players)
		    {
            	Player player = mc.Value as Player;
            	// Every notifying station appends its line to the message, but an email is sent
            	// only when at least one station's on/off state has changed since the last check.
            	if (player.checkForNotification(ref message))
            		sendNotification = true;
		    }
        }

        message += "</HTML>";
		if (sendNotification)
		{
			BusinessService.Email.send(m_notificationEmail, "Stations notification", message);
			Thread.Sleep(100);
		}
    }
}
}
