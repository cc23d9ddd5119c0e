/*
 * Keeps an in-memory table of display players (stations), grouped by business, and serves it to
 * web-service callers while three background threads maintain it. The constructor reads settings
 * from application state, the registry and the UniKey XML config. It loads every station whose
 * change_type isn't 3 from Postgres into one BusinessPlayers object per business id, then starts a
 * TCP listener thread, a ten-minute history thread and a ten-second notification thread.
 * Connections accepted by the listener become SocketPacket objects whose callback registers the
 * station with its business. Most public methods find a business's BusinessPlayers in the shared
 * Hashtable and delegate to it. Encrypted station keys issued by getQRKey let remote callers reach
 * one station through m_stationMap.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using System.Text;
using System.Xml;
using Npgsql;
using BusinessService;
using CryptoRC4;

namespace SocketNamespace
{
    /// <summary>
    /// The constructor reads HttpContext.Current, so an instance can only be built while a request
    /// context exists. After that, request threads call the public members at the same time as the
    /// three threads it starts.
    /// </summary>
    public class SocketManager
    {
        /// <summary>
        /// When application state supplies this value, getIpAddress parses it and skips DNS
        /// resolution and the check against this machine's addresses.
        /// </summary>
        private string m_socketIp = null;
        private int m_playerLicenses = 0; //0 - no licenses, return false if try to add a player
                                          // when 0 licenses
        private string m_amazonAccessKeyID;
        private string m_amazonSecretAccessKey;
        
        /// <summary>
        /// Listening socket. socketThread sets it to null when a poll reports an error, which ends
        /// that thread's watch loop.
        /// </summary>
        private Socket m_mainSocket;
        /// <summary>
        /// Callback given to each SocketPacket; it points at onSocketPacket. It stays null when the
        /// constructor returns early.
        /// </summary>
        private DelegateInit m_delegateInit;
        /// <summary>
        /// Maps each client IP address text to its IpAbused tracker for isAbused. Reads and inserts
        /// happen while the table itself is locked.
        /// </summary>
        private Hashtable m_ipMap = new Hashtable();

        /// <summary>
        /// populatePlayers replaces the whole table. Iteration and insertion lock this instance,
        /// but several single lookups below read it without the lock.
        /// </summary>
        private Hashtable m_businessPlayersCollection = new Hashtable(); //businessId, BusinessPlayers
        private EventViewer m_eventViewer;
        private string m_postgresPassword;
        /// <summary>
        /// One RC4 key both builds the codes in getQRKey and decrypts them in sendRemoteCommand and
        /// getLanServer, so changing it stops every code issued earlier from decrypting correctly.
        /// </summary>
        private string m_encryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// The key is the text "businessId.stationId", e.g. "12.5". A later getQRKey for the same
        /// station replaces the entry. Entries live only in memory.
        /// </summary>
        private Hashtable m_stationMap = new Hashtable(); //stationAccessKey, StationKey
        private UniKey m_uniKey;
        /// <summary>
        /// Base URL of the master web service. getBusinessId appends "LoginService.asmx" to it.
        /// </summary>
        private string m_masterUrl;
        /// <summary>
        /// Snapshot of business ids, rebuilt on each notification pass and drained from the front.
        /// </summary>
        private ArrayList m_notifyBusinessList;

        /// <summary>
        /// Order matters: populatePlayers fills the table before the threads start, so they begin
        /// with loaded players. Missing registry keys or config attributes throw here, and the
        /// manager is not built.
        /// </summary>
        public SocketManager(EventViewer i_eventViewer, UniKey i_uniKey)
        {
            m_amazonAccessKeyID = HttpContext.Current.Application["amazonAccessKeyID"] as string;
            m_amazonSecretAccessKey = HttpContext.Current.Application["amazonSecretAccessKey"] as string;
            m_socketIp = HttpContext.Current.Application["socketIp"] as string;
            // The domain attribute of Master/Website is placed into an http URL that ends in
            // "/WebService/".
            XmlElement webDomain = i_uniKey.xmlConfig.SelectSingleNode("Master/Website") as XmlElement;
            m_masterUrl = string.Format("http://{0}/WebService/", Convert.ToString(webDomain.Attributes["domain"].Value));

            Microsoft.Win32.RegistryKey postgresKey;
            // Each OpenSubKey returns null when that subkey is absent, so a missing key makes the
            // next call in the chain throw NullReferenceException.
            postgresKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("VelveTra").OpenSubKey("Postgres");
            m_postgresPassword = (string)postgresKey.GetValue("password");

            // Total player limit across all businesses; updatePlayerCollection rejects changes
            // that would go over it.
            m_playerLicenses = Convert.ToInt32(i_uniKey.xmlConfig.Attributes["playerLicenses"].Value);
            m_eventViewer = i_eventViewer;
            
            XmlElement sourceInstalled = null;
            // Takes the first Sources child whose install attribute is exactly "true". Every child
            // visited before it must be an element with an install attribute, or the loop throws.
            foreach (XmlElement element in i_uniKey.xmlConfig.SelectSingleNode("Master/Sources").ChildNodes)
            {
                if (element.Attributes["install"].Value == "true")
                {
                    sourceInstalled = element;
                    break;
                }
            }
            // With no installed source, nothing is loaded and no thread starts. The table stays
            // empty, and methods that test for an empty table return early.
            if (sourceInstalled == null) return;
            // The PlayerSocket domain is what socketThread resolves to pick the address to listen
            // on.
            XmlElement socketDomainElement = sourceInstalled.SelectSingleNode("PlayerSocket") as XmlElement;
            string socketDomain = socketDomainElement.Attributes["domain"].Value;

            m_delegateInit = new DelegateInit(this.onSocketPacket);

            // This runs synchronously on the constructing thread, before any thread below can
            // touch the table.
            populatePlayers();
            // Threads created this way are foreground threads, so each of these loops keeps the
            // process alive.
            new Thread(new ParameterizedThreadStart(socketThread)).Start(socketDomain);
            new Thread(new ParameterizedThreadStart(stationsHistoryThread)).Start();
            new Thread(new ParameterizedThreadStart(notificationThread)).Start();
        }

        /// <summary>
        /// Waits ten seconds, resolves the listening address, binds port 80 and starts accepting.
        /// It then checks the listener for an error state once a second. An unresolved address ends
        /// the thread after logging. A listener that can't be created, or one that later reports an
        /// error, leads to the log line and iisreset at the end.
        /// </summary>
        private void socketThread(object state)
        {
            Thread.Sleep(10000);
            string socketDomain = (string)state;
            IPAddress ipAddress = getIpAddress(socketDomain);
            if (ipAddress == null)
            {
                m_eventViewer.log(string.Format("getIpAddress {0} Fail", socketDomain), EventViewer.TYPE_ERROR);
                return;
            }
            m_mainSocket = createSocketListener(ipAddress, 80);
            if (m_mainSocket != null)
            {
                beginAccept(m_mainSocket);
            }
            while (m_mainSocket != null)
            {
                Thread.Sleep(1000);
                // Poll waits at most one microsecond and returns true only when the socket is in
                // an error state.
                if (m_mainSocket.Poll(1, SelectMode.SelectError))
                {
                    m_eventViewer.log("SocketListener Poll status Fail", EventViewer.TYPE_ERROR);
                    m_mainSocket = null;
                }
            }
            m_eventViewer.log("SocketListener Fail", EventViewer.TYPE_ERROR);
            // Starting iisreset restarts the web server, which rebuilds this manager. This thread
            // ends right after.
            System.Diagnostics.Process.Start(@"C:\Windows\System32\iisreset.exe");
        }

        /// <summary>
        /// With no configured IP, the domain must resolve to exactly one address, and that address
        /// must also be one of this machine's. Two resolved addresses, or one that belongs to
        /// another host, both give null. Addresses are compared by their text form.
        /// </summary>
        private System.Net.IPAddress getIpAddress(string i_domain)
        {
            // return null when Can't connect to domain
            // return IP of current machine
            if (m_socketIp != null)
            {
                // IPAddress.Parse throws FormatException for text that isn't an address, and
                // nothing here catches it.
                return IPAddress.Parse(m_socketIp);
            }
            IPAddress socketDomainIP = null;
            IPAddress[] domainIpArray;
            try
            {
                domainIpArray = System.Net.Dns.GetHostAddresses(i_domain);
                // Only the resolution itself is inside the try. The host lookup below is outside
                // it, so its exceptions reach the caller.
                if (domainIpArray.Length != 1) return null;
                socketDomainIP = domainIpArray[0];
            }
            catch
            {
                return null;
            }
            IPHostEntry hostIpArray = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (IPAddress machineIP in hostIpArray.AddressList)
            {
                if (socketDomainIP.ToString() == machineIP.ToString())
                {
                    return machineIP;
                }
            }
            return null;
        }

        /// <summary>
        /// Every ten minutes records each business's peak active-player count for the current date
        /// in stations_legacy_history. There is one row per business per date, raised only when the
        /// live count is higher. Example: stored legacy 3 and 5 active gives an UPDATE to 5, while
        /// 2 active changes nothing. With no row for today, 4 active inserts 4 and 0 active writes
        /// nothing.
        /// </summary>
        private void stationsHistoryThread(object state)
        {
            while (true)
            {
                Thread.Sleep(600000);
                List<BusinessPlayers> playersList = new List<BusinessPlayers>();
                try {
                    // Businesses are copied out under the lock so the database work below runs
                    // without holding it.
                    lock (m_businessPlayersCollection)
                    {
                        foreach (DictionaryEntry entry in m_businessPlayersCollection)
                        {
                            BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                            playersList.Add(businessPlayers);
                        }
                    }
                    // Today's rows are keyed by business id, so each business is either updated or
                    // inserted, never both.
                    Dictionary<int, DataRow> businessStations = getBusinessStations();
                    // All statements are joined into one batch and sent through a single
                    // connection, and only when at least one is needed.
                    string sql = "";
                    foreach (BusinessPlayers businessPlayers in playersList)
                    {
                        int businessId = businessPlayers.businessId;
                        int playerCount = businessPlayers.getActivePlayers();
                        if (businessStations.ContainsKey(businessId))
                        {
                            DataRow dataRow = businessStations[businessPlayers.businessId];
                            int stationHistoryId = (int)dataRow["station_history_id"];
                            int legacy = (int)dataRow["legacy"];
                            if (playerCount > legacy)
                            {
                                sql += string.Format("UPDATE stations_legacy_history SET legacy={0} WHERE station_history_id={1};\n", playerCount, stationHistoryId);
                            }
                        }
                        else
                        {
                            if (playerCount > 0)
                            {
                                sql += string.Format("INSERT INTO stations_legacy_history (business_id, date, legacy) VALUES ({0}, CURRENT_DATE, {1});\n", businessId, playerCount);
                            }
                        }
                    }
                    if (sql != "")
                    {
                        NpgsqlConnection sqlConnection = openConnection();
                        try
                        {
                            // GetData also serves for non-query batches: Fill runs the text and
                            // simply returns an empty DataSet.
                            GetData(sqlConnection, sql);
                        }
                        finally
                        {
                            closeConnection(sqlConnection);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any failure in a cycle is logged and the loop goes on, so the next cycle ten
                    // minutes later tries again from fresh counts.
                    m_eventViewer.logException(e);
                }
			}
        }

        /// <summary>
        /// Returns today's stations_legacy_history rows keyed by business_id. If a business has
        /// several rows for the date, the last one read wins. CURRENT_DATE is the database server's
        /// date.
        /// </summary>
        private Dictionary<int, DataRow> getBusinessStations()
        {
            Dictionary<int, DataRow> historyMap = new Dictionary<int, DataRow>();
            NpgsqlConnection databaseConnection = openConnection();
            string sql = "SELECT * FROM stations_legacy_history WHERE date=CURRENT_DATE";
            DataSet dataSet;
            try
            {
                dataSet = GetData(databaseConnection, sql);
            }
            finally
            {
                closeConnection(databaseConnection);
            }
            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
                int businessId = (int)dataRow["business_id"];
                historyMap[businessId] = dataRow;
            }
            return historyMap;
        }

        /// <summary>
        /// Rebuilds the table from scratch. Each branch_stations row whose change_type isn't 3
        /// becomes a player under its business. The empty Hashtable is assigned before connecting,
        /// so a failed connection or query leaves the table empty rather than keeping old data.
        /// </summary>
        private void populatePlayers()
        {
            m_businessPlayersCollection = new Hashtable();
            NpgsqlConnection databaseConnection = openConnection();
            if (databaseConnection == null)
            {
                m_eventViewer.log("Postgres populatePlayers fail", EventViewer.TYPE_ERROR);
                return;
            }
            DataSet dataSet;
            try
            {
                string sql = "select * from branch_stations where change_type!=3";
                dataSet = GetData(databaseConnection, sql);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                return;
            }
            finally
            {
                closeConnection(databaseConnection);
            }
            try
            {
                DataTable table = dataSet.Tables[0];
                foreach (DataRow row in table.Rows)
                {
                    int businessId = (int)row["business_id"];
                    int branchStationId = (int)row["branch_station_id"];
                    string stationName = Convert.ToString(row["station_name"]);
                    // A null send_notification counts as false.
                    bool sendNotification = !((row["send_notification"]) is DBNull) && (bool)row["send_notification"];
                    // The first row of a business creates its BusinessPlayers. No lock is taken
                    // because this runs before any background thread exists.
                    BusinessPlayers businessPlayers = m_businessPlayersCollection[businessId] as BusinessPlayers;
                    if (businessPlayers == null)
                    {
                        m_businessPlayersCollection[businessId] = businessPlayers = new BusinessPlayers(businessId, this, m_eventViewer);
                    }
                    businessPlayers.addPlayer(branchStationId, stationName, sendNotification);
                }
            }
            catch (Exception e)
            {
                // A row that fails to convert stops loading the rows after it. Players added
                // before it stay in the table.
                m_eventViewer.logException(e);
            }
        }

        /// <summary>
        /// Loads one business's stations into its BusinessPlayers, creating the object if needed.
        /// It does nothing while the table is empty. Unlike populatePlayers, query and row errors
        /// are rethrown to the caller. A failed connection is only logged, and the business entry
        /// has already been added by then.
        /// </summary>
        public void PopulateBusinessPlayers(int i_businessId)
        {
            if (m_businessPlayersCollection == null || m_businessPlayersCollection.Count == 0) return;
            BusinessPlayers businessPlayers = addBusinessPlayers(i_businessId);
            NpgsqlConnection databaseConnection = openConnection();
            if (databaseConnection == null)
            {
                m_eventViewer.log("Postgres PopulateBusinessPlayers fail", EventViewer.TYPE_ERROR);
                return;
            }
            DataSet dataSet;
            try
            {
                string sql = string.Format("select * from branch_stations where change_type!=3 and business_id={0}", i_businessId);
                dataSet = GetData(databaseConnection, sql);
            }
            catch (Exception e)
            {
                // The rethrow still runs the finally block, so the connection is closed before the
                // exception leaves.
                throw;
            }
            finally
            {
                closeConnection(databaseConnection);
            }
            try
            {
                DataTable table = dataSet.Tables[0];
                foreach (DataRow row in table.Rows)
                {
                    int branchStationId = (int)row["branch_station_id"];
                    string stationName = Convert.ToString(row["station_name"]);
                    bool sendNotification = !((row["send_notification"]) is DBNull) && (bool)row["send_notification"];
                    businessPlayers.addPlayer(branchStationId, stationName, sendNotification);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sums RegisteredCount over all businesses while the table is locked. It gives 0 when the
        /// table is null or empty.
        /// </summary>
        private int getPlayerCount()
        {
            int result = 0;
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        result += businessPlayers.RegisteredCount;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Applies station additions and deletions for one business after two checks, and changes
        /// nothing when either fails. The global check counts the net change: with 100 licenses and
        /// 98 registered, adding 3 and deleting 0 gives 101 and returns false. Deleting 2 and
        /// adding 3 gives 99 and passes. The per-business limit is then checked through
        /// canAddPlayer under the business's own lock.
        /// </summary>
        public bool updatePlayerCollection(int i_businessId, ArrayList i_addedStations, ArrayList i_deletedStations, int i_maxBusinessPlayers)
        {
            int all = getPlayerCount();
            int diff = i_addedStations.Count - i_deletedStations.Count;
            if (all + diff > m_playerLicenses) return false;

            BusinessPlayers businessPlayers = addBusinessPlayers(i_businessId);

            lock (businessPlayers)
            {
                if (false == businessPlayers.canAddPlayer(diff, i_maxBusinessPlayers)) return false;

                // Deletions run before additions, inside the same lock as the canAddPlayer check.
                foreach (int deletedStationId in i_deletedStations)
                {
                    businessPlayers.remove(deletedStationId);
                }

                foreach (int addedStationId in i_addedStations)
                {
                    // New players start with an empty name and notifications off.
                    // notificationThread later passes the database name and flag to them through
                    // updatePlayer.
                    businessPlayers.addPlayer(addedStationId, "", false);
                }
            }
            return true;
        }

        /// <summary>
        /// Connects to the local Postgres server as user postgres, using the registry password and
        /// the dataBaseName app setting as the database.
        /// </summary>
        private string getConnectionString()
        {
            string dataBaseName = System.Configuration.ConfigurationManager.AppSettings["dataBaseName"];
            return string.Format("Server=localhost;User Id=postgres;Password={0};Database={1};Encoding=UTF8",
                m_postgresPassword, dataBaseName);
        }

        /// <summary>
        /// Returns an open connection, or null after logging any failure, so callers must test for
        /// null before use.
        /// </summary>
        public NpgsqlConnection openConnection()
        {
            NpgsqlConnection connection = null;
            try
            {
                string connectionString = getConnectionString();
                connection = new NpgsqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception e)
            {
                m_eventViewer.log("Postgres SocketManager openConnection Fail", EventViewer.TYPE_ERROR);
                m_eventViewer.logException(e);
                connection = null;
            }
            return connection;
        }

        /// <summary>
        /// Runs the command text on the caller's connection and fills a new DataSet. The caller
        /// still owns the connection and must close it.
        /// </summary>
        public DataSet GetData(NpgsqlConnection i_connection, string i_command)
        {
            DataSet dataSet = new DataSet();
            NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter();
            NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(dataAdapter);
            dataAdapter.SelectCommand = new NpgsqlCommand(i_command, i_connection);
            dataAdapter.Fill(dataSet);
            return dataSet;
        }

        public void closeConnection(NpgsqlConnection i_connection)
        {
            i_connection.Close();
        }

        /// <summary>
        /// Creates an IPv4 TCP socket, binds it to the given address and port, and listens with a
        /// backlog of 1000. If the first Bind fails for any reason, it sets ReuseAddress and tries
        /// once more. A second failure returns null.
        /// </summary>
        Socket createSocketListener(IPAddress i_socketIp, int i_socketPort)
        {
            Socket result = null;
            IPEndPoint ipPointMain = new IPEndPoint(i_socketIp, i_socketPort);
            try
            {
                result = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch(Exception e)
            {
                m_eventViewer.logException(e);
                return null;
            }

            bool success = false;
            try
            {
                result.Bind(ipPointMain);
                m_eventViewer.log("Bind mainSocket success", EventViewer.TYPE_INFO);
                success = true;
            }
            catch (SocketException e)
            {
                m_eventViewer.logException(e);
                //Adddress already in use
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
            if(!success)
            {
                try
                {
                    m_eventViewer.log("try to Bind to ReuseAddress", 4);
                    result.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    result.Bind(ipPointMain);
                    m_eventViewer.log("Bind to ReuseAddress success", 4);
                }
                catch (SocketException e)
                {
                    m_eventViewer.logException(e);
                    return null;
                }
                catch (Exception e)
                {
                    m_eventViewer.logException(e);
                    return null;
                }
            }
            // Listen is outside the try blocks, so an exception here reaches socketThread.
            result.Listen(1000);
            return result;
        }

        public void dispose()
        {
            try
            {
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
                return;
            }
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Accept callback. AsyncState is the listener that beginAccept passed in. An
        /// ObjectDisposedException means the listener was closed, and the method returns without
        /// starting another accept, which ends the accept chain. Other accept errors are logged and
        /// accepting continues.
        /// </summary>
        private void OnPlayerConnect(IAsyncResult asyn)
        {
            Socket socket = asyn.AsyncState as Socket;
            if (socket == null)
            {
                m_eventViewer.log("OnPlayerConnect() m_mainSocket==null", EventViewer.TYPE_WARN);
                return;
            }
            Socket workerSocket = null;
            try
            {
                workerSocket = socket.EndAccept(asyn);
            }
            catch(ObjectDisposedException e)
            {
                m_eventViewer.log("OnPlayerConnect() ObjectDisposedException !!!", EventViewer.TYPE_WARN);
                m_eventViewer.logException(e);
                return;
            }
            catch (SocketException e)
            {
                m_eventViewer.log("OnPlayerConnect() SocketException !!!", EventViewer.TYPE_WARN);
                m_eventViewer.logException(e);
            }
            catch (Exception e)
            {
                m_eventViewer.log("OnPlayerConnect() Exception !!!", EventViewer.TYPE_WARN);
                m_eventViewer.logException(e);
            }
            try
            {
                if (workerSocket != null)
                {
                    // The accepted socket and m_delegateInit go to a new SocketPacket. No
                    // reference to that object is kept here.
                    new SocketPacket(workerSocket, m_delegateInit, m_eventViewer);
                }
                else
                {
                    m_eventViewer.log("OnPlayerConnect() socket==null", EventViewer.TYPE_WARN);
                }
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
            // Starting the next accept only after handling this one keeps exactly one accept
            // pending on the listener.
            beginAccept(socket);
        }

        /// <summary>
        /// If BeginAccept throws, the error is logged and no later connection is accepted until the
        /// listener is recreated.
        /// </summary>
        void beginAccept(Socket i_mainSocket)
        {
            try
            {
                i_mainSocket.BeginAccept(new AsyncCallback(OnPlayerConnect), i_mainSocket);
            }
            catch (Exception e)
            {
                m_eventViewer.logException(e);
            }
        }

        /// <summary>
        /// Called from a SocketPacket with the identity a player reported. It registers the station
        /// with type 1 and the packet, creating the business entry if it is new. It returns early
        /// while the table is empty.
        /// </summary>
        private void onSocketPacket(SocketPacket i_socketPacket, int i_businessId, string i_businessDbName, 
            int i_branchStationId, string i_appVersion, string i_airVersion, string i_localAddress)
        {
            if (m_businessPlayersCollection == null || m_businessPlayersCollection.Count == 0) return;
            BusinessPlayers businessPlayers = addBusinessPlayers(i_businessId);
            if (false == businessPlayers.register(i_branchStationId, 1, i_socketPacket, i_appVersion, i_airVersion, i_localAddress))
            {
                return;
            }
        }

        /// <summary>
        /// Tracks, per caller IP address, which business ids it asks for. IpAbused.addBusiness
        /// decides when that becomes abuse, and a warning is logged. Without a current request or
        /// host address, the result is false.
        /// </summary>
        public bool isAbused(int i_businessId)
        {
            if (HttpContext.Current.Request != null && HttpContext.Current.Request.UserHostAddress != null)
            {
                string ip = HttpContext.Current.Request.UserHostAddress;
                IpAbused ipAbused = null;
                lock (m_ipMap)
                {
                    ipAbused = (IpAbused)m_ipMap[ip];
                    if (ipAbused == null)
                    {
                        m_ipMap[ip] = ipAbused = new IpAbused();
                    }
                }
                // addBusiness runs outside the m_ipMap lock, so requests from the same address can
                // reach one IpAbused object at the same time.
                if (ipAbused.addBusiness(i_businessId))
                {
                    m_eventViewer.log(string.Format("Abused ip={0}", ip), EventViewer.TYPE_WARN);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The "unregister" command is dropped here, and so are commands for a business not in the
        /// table.
        /// </summary>
        public void broadcastCommand(int i_businessId, string i_command, params object[] i_params)
        {
            if (i_command == "unregister") return;
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers != null)
            {
                businessPlayers.broadcastCommand(i_command, i_params);
            }
        }

        /// <summary>
        /// Same filtering as broadcastCommand, but only the one station receives the command.
        /// </summary>
        public void sendCommand(int i_businessId,int branchStationId, string i_command, params object[] i_params)
        {
            if (i_command == "unregister") return;
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers != null)
            {
                businessPlayers.sendCommand(branchStationId, i_command, i_params);
            }
        }

        public void setEvent(int i_businessId, string i_eventName, string i_eventParam, bool i_broadcast, int i_fromStationId)
        {
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers != null)
            {
                businessPlayers.setEvent(i_eventName, i_eventParam, i_broadcast, i_fromStationId);
            }
        }

        public void broadcast(int i_businessId, int i_fromStationId, string i_eventName, string i_eventParam)
        {
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers != null)
            {
                businessPlayers.broadcast(i_eventName, i_eventParam, i_fromStationId);
            }
        }

        /// <summary>
        /// Returns null for an unknown business, otherwise whatever BusinessPlayers.getEvent
        /// returns.
        /// </summary>
        public string getEvent(int i_businessId, string i_eventName)
        {
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers != null)
            {
                return businessPlayers.getEvent(i_eventName);
            }
            return null;
        }

        /// <summary>
        /// Registers a player that reports over HTTP, with type 2 and no socket. It returns null in
        /// every case, including after a successful registration, so callers can't tell the
        /// outcomes apart from the result.
        /// </summary>
        public string initPlayer(int i_businessId, int i_branchStationId, string i_appVersion, string i_airVersion, string i_localAddress)
        {
            {
                if (m_businessPlayersCollection == null || m_businessPlayersCollection.Count == 0) return null;
                BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
                if (businessPlayers == null)
                {
                    // The lookup above is outside the lock, so two concurrent first calls for one
                    // business can each create an object. The later assignment replaces the
                    // earlier one.
                    lock (m_businessPlayersCollection)
                    {
                        m_businessPlayersCollection[i_businessId] = businessPlayers = new BusinessPlayers(i_businessId, this, m_eventViewer);
                    }
                }
                if (false == businessPlayers.register(i_branchStationId, 2, null, i_appVersion, i_airVersion, i_localAddress))
                {
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null while the table is empty or the business is unknown. Otherwise it returns
        /// the string that BusinessPlayers.updatePlayerStatus produces for the station.
        /// </summary>
        public string updatePlayerStatus(int i_businessId, int i_branchStationId, string i_status, int i_totalMemory, 
            string i_wd, int i_runningTime, string i_os, string i_cachingStatus)
        {
            {
                if (m_businessPlayersCollection == null || m_businessPlayersCollection.Count == 0) return null;
                BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
                if (businessPlayers == null) return null;
                return businessPlayers.updatePlayerStatus(i_branchStationId, i_status, i_totalMemory, i_wd, 
                    i_runningTime, i_os, i_cachingStatus);
            }

        }

        /// <summary>
        /// Returns "" for an unknown business. Otherwise it returns the XML text of the element
        /// built by getStatus, which is never attached to the document.
        /// </summary>
        public string getStatus(int i_businessId)
        {
            BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
            if (businessPlayers == null) return "";
            XmlDocument document = new XmlDocument();
            XmlElement element = businessPlayers.getStatus(document);
            return element.OuterXml;
        }

        /// <summary>
        /// Builds an IPs root holding one element per business. The element comes from
        /// getStationsIp, is tagged with a businessId attribute, and is skipped when null.
        /// </summary>
        public string getStationsIp()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("IPs"));
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        if (businessPlayers != null)
                        {
                            XmlElement element = businessPlayers.getStationsIp(document);
                            if (element != null)
                            {
                                element.SetAttribute("businessId", entry.Key.ToString());
                                document.DocumentElement.AppendChild(element);
                            }
                        }
                    }
                }
            }

            return document.OuterXml;
        }

        /// <summary>
        /// Like getStationsIp, but under a SocketStatus root, with each business's full getStatus
        /// element.
        /// </summary>
        public string getAllStatus()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("SocketStatus"));
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        if (businessPlayers != null)
                        {
                            XmlElement element = businessPlayers.getStatus(document);
                            element.SetAttribute("businessId", entry.Key.ToString());
                            document.DocumentElement.AppendChild(element);
                        }
                    }
                }
            }

            return document.OuterXml;
        }

        /// <summary>
        /// Takes business ids as text. Convert.ToInt32 throws FormatException for non-numeric
        /// entries, and that exception reaches the caller. Unknown ids are skipped, and the output
        /// order follows the input list.
        /// </summary>
        public string getStatusList(string[] i_businessList)
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("SocketStatus"));

            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (string businessId in i_businessList)
                    {
                        BusinessPlayers businessPlayers = m_businessPlayersCollection[Convert.ToInt32(businessId)] as BusinessPlayers;
                        if (businessPlayers != null)
                        {
                            XmlElement element = businessPlayers.getBusinessStatus(document);
                            element.SetAttribute("businessId", businessId);
                            document.DocumentElement.AppendChild(element);
                        }
                    }
                }
            }

            return document.OuterXml;
        }

        /// <summary>
        /// An unknown business gives false; otherwise BusinessPlayers decides.
        /// </summary>
        public bool allowDeleteStation(int i_business, int i_branchStationId)
        {
            BusinessPlayers businessPlayers = getBusinessPlayers(i_business);
            if (businessPlayers != null)
            {
                return businessPlayers.allowDeleteStation(i_branchStationId);
            }
            return false;
        }
        /// <summary>
        /// Deleting a business is allowed when it has no entry, or when its getConnectionCount for
        /// the 90000 duration is zero.
        /// </summary>
        public bool allowDeleteBusiness(int i_business)
        {
            BusinessPlayers businessPlayers = getBusinessPlayers(i_business);
            if (businessPlayers != null)
            {
                return businessPlayers.getConnectionCount(90000, null) == 0;
            }
            return true;
        }
        /// <summary>
        /// Sums getConnectionCount over all businesses while the table is locked.
        /// </summary>
        public int getConnectionCount(int i_duration, string i_appVer)
        {
            int result = 0;
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        result += businessPlayers.getConnectionCount(i_duration, i_appVer);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Lists businesses with at least one connected player as text with a trailing comma, e.g.
        /// "3,7,". The order follows Hashtable enumeration, not the ids.
        /// </summary>
        public string getBusinessesWithScreens()
        {
            string result = "";
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        if (businessPlayers.ConnectedCount>0)
                        {
                            result += entry.Key + ",";
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds "[id:value,...]" for businesses with connected players, e.g. "[3:2,7:1]". It
        /// gives "[]" when none qualify. Each value is whatever getLongConnections returns for
        /// i_time.
        /// </summary>
        public string getBusinessScreensCount(DateTime i_time)
        {
            string result = "";
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        if (businessPlayers.ConnectedCount > 0)
                        {
                            // A comma goes in only before entries after the first, so the list has
                            // no trailing separator.
                            if(result!="")
                            {
                                result += ",";
                            }
                            result += entry.Key + ":" + businessPlayers.getLongConnections(i_time);
                        }
                    }
                }
            }
            result = "["+result+"]";
            return result;
        }
        
        /// <summary>
        /// Same bracketed "id:value" format, with the value from getActivePlayers, which is also
        /// the count stationsHistoryThread records.
        /// </summary>
        public string getActivePlayers()
        {
            string result = "";
            if (m_businessPlayersCollection != null)
            {
                lock (m_businessPlayersCollection)
                {
                    foreach (DictionaryEntry entry in m_businessPlayersCollection)
                    {
                        BusinessPlayers businessPlayers = entry.Value as BusinessPlayers;
                        if (businessPlayers.ConnectedCount > 0)
                        {
                            if(result!="")
                            {
                                result += ",";
                            }
                            result += entry.Key + ":" + businessPlayers.getActivePlayers();
                        }
                    }
                }
            }
            result = "["+result+"]";
            return result;
        }

        // the business's players, added under the table's lock when the business is new
        private BusinessPlayers addBusinessPlayers(int i_businessId)
        {
            // Lookup and insertion happen under one lock, so callers racing on a new business all
            // receive the same object.
            lock (m_businessPlayersCollection)
            {
                BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
                if (businessPlayers == null)
                    m_businessPlayersCollection[i_businessId] = businessPlayers = new BusinessPlayers(i_businessId, this, m_eventViewer);
                return businessPlayers;
            }
        }

        /// <summary>
        /// Reads without locking and returns null for an unknown business.
        /// </summary>
        private BusinessPlayers getBusinessPlayers(int i_business)
        {
            return m_businessPlayersCollection[i_business] as BusinessPlayers;
        }

        public void logSubmit(int i_business, string i_appVersion, string i_appType)
        {
            BusinessPlayers businessPlayers = getBusinessPlayers(i_business);
            if (businessPlayers != null)
            {
                businessPlayers.logSubmit(i_appVersion, i_appType);
            }
        }

        public void logRequest(int i_business)
        {
            BusinessPlayers businessPlayers = getBusinessPlayers(i_business);
            if (businessPlayers != null)
            {
                businessPlayers.logRequest();
            }
        }

        /// <summary>
        /// False when the table or the business is missing; otherwise the station's answer for
        /// i_totalTime.
        /// </summary>
        public bool isPlaying(int i_businessId, int i_branchStationId, int i_totalTime)
        {
            if (m_businessPlayersCollection != null)
            {
                BusinessPlayers businessPlayers = m_businessPlayersCollection[i_businessId] as BusinessPlayers;
                if (businessPlayers != null)
                {
                    return businessPlayers.isPlaying(i_branchStationId, i_totalTime);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Turns a user's credentials and a station into a URL-safe code. The business id comes
        /// from the master login service. The clear text "businessId.stationId,key" (e.g.
        /// "12.5,&lt;key&gt;") is RC4-encrypted, and the StationKey is stored under "12.5". The
        /// ciphertext's UTF-16 bytes are base64-encoded with '=' replaced by '.', '+' by '_' and
        /// '/' by '-'. Login or network failures propagate to the caller.
        /// </summary>
        public string getQRKey(string i_user, string i_password, int i_stationId, int i_expired, string i_stationKey)
        {
            int businessId = getBusinessId(i_user, i_password);
            StationKey stationKey = new StationKey(businessId, i_stationId, i_expired, i_stationKey);
            string keyName = string.Format("{0}.{1}", businessId, i_stationId);
            RC4Engine cryptoEngine = new RC4Engine();
            cryptoEngine.InClearText = string.Format("{0},{1}", keyName, stationKey.key);
            cryptoEngine.EncryptionKey = m_encryptionKey;
            cryptoEngine.Encrypt();
            lock (m_stationMap)
            {
                m_stationMap[keyName] = stationKey;
            }

            // Encoding.Unicode is UTF-16 little-endian, two bytes per character. The decoding
            // methods must use the same encoding to rebuild the ciphertext.
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(cryptoEngine.CryptedText);
            string base64 = System.Convert.ToBase64String(bytes);
            base64 = base64.Replace("=", ".");
            base64 = base64.Replace("+", "_");
            base64 = base64.Replace("/", "-");
            return base64;
        }

        /// <summary>
        /// Reverses getQRKey's character swaps, base64 and RC4. It finds the StationKey under the
        /// decrypted key name, checks the key text with isValid, then sends the command to that
        /// station. Any exception, such as bad base64 or clear text without a comma, gives false.
        /// True is returned even when sendCommand silently drops the command.
        /// </summary>
        public bool sendRemoteCommand(string i_cryptedKey, string i_commandName, params object[] i_params)
        {
            try
            {
                i_cryptedKey = i_cryptedKey.Replace(".", "=");
                i_cryptedKey = i_cryptedKey.Replace("_", "+");
                i_cryptedKey = i_cryptedKey.Replace("-", "/");
                byte[] bytes = System.Convert.FromBase64String(i_cryptedKey);
                string cryptedText = System.Text.Encoding.Unicode.GetString(bytes);

                RC4Engine cryptoEngine = new RC4Engine();
                cryptoEngine.CryptedText = cryptedText;
                cryptoEngine.EncryptionKey = m_encryptionKey;
                cryptoEngine.Decrypt();
                // The first field is the "businessId.stationId" name used as the map key. The
                // second is the key text that isValid checks.
                string[] array = cryptoEngine.InClearText.Split(',');
                string keyName = array[0];
                string stationKeyText = array[1];
                StationKey stationKey = null;
                lock (m_stationMap)
                {
                    stationKey = (StationKey)m_stationMap[keyName];
                }
                if (stationKey == null) return false;
                if (stationKey.isValid(stationKeyText) == false)
                {
                    return false;
                }
                sendCommand(stationKey.businessId, stationKey.stationId, i_commandName, i_params);
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requests a token from the master LoginService, RSA-encrypts it with the credentials
        /// through the application's CryptoManager, and asks the service for the business id.
        /// Service errors are not caught here.
        /// </summary>
        private int getBusinessId(string i_userName, string i_password)
        {
            BusinessService.MasterService.LoginService loginService = new BusinessService.MasterService.LoginService();
            loginService.Url = m_masterUrl + "LoginService.asmx";
            string token = loginService.RequestToken();
            string key = "RSA_KEY_PLACEHOLDER";
            CryptoManager cryptoManager = (CryptoManager)HttpContext.Current.Application["cryptoManager"];
            string encrypt = cryptoManager.rsaEncrypt(token, key, i_userName, i_password);
            return loginService.GetBusinessId(encrypt);
        }

        /// <summary>
        /// Decodes and validates a code the same way as sendRemoteCommand, then reads that
        /// station's row. It returns "lanServerIp:lanServerPort,keyText" only when the LAN server
        /// is enabled, the IP isn't null and the port isn't 0. A missing row, a failed check or any
        /// exception gives null.
        /// </summary>
        public string getLanServer(string i_cryptedKey)
        {
            try
            {
                i_cryptedKey = i_cryptedKey.Replace(".", "=");
                i_cryptedKey = i_cryptedKey.Replace("_", "+");
                i_cryptedKey = i_cryptedKey.Replace("-", "/");
                byte[] bytes = System.Convert.FromBase64String(i_cryptedKey);
                string cryptedText = System.Text.Encoding.Unicode.GetString(bytes);

                RC4Engine cryptoEngine = new RC4Engine();
                cryptoEngine.CryptedText = cryptedText;
                cryptoEngine.EncryptionKey = m_encryptionKey;
                cryptoEngine.Decrypt();
                string[] array = cryptoEngine.InClearText.Split(',');
                string keyName = array[0];
                string stationKeyText = array[1];
                StationKey stationKey = null;
                lock (m_stationMap)
                {
                    stationKey = (StationKey)m_stationMap[keyName];
                }
                if (stationKey == null) return null;
                if (stationKey.isValid(stationKeyText) == false)
                {
                    return null;
                }
                NpgsqlConnection databaseConnection = openConnection();
                if (databaseConnection == null)
                {
                    m_eventViewer.log("Postgres getLanServer fail", EventViewer.TYPE_ERROR);
                    return null;
                }
                DataSet dataSet = null;
                try
                {
                    string sql = string.Format("select * from branch_stations where business_id={0} and branch_station_id={1}", stationKey.businessId, stationKey.stationId);
                    dataSet = GetData(databaseConnection, sql);
                }
                catch (Exception e)
                {
                    m_eventViewer.logException(e);
                    return null;
                }
                finally
                {
                    closeConnection(databaseConnection);
                }
                // No row means the station was not found for that business.
                if (dataSet.Tables[0].Rows.Count == 0) return null;
                DataRow dataRow = dataSet.Tables[0].Rows[0];
                bool lanServerEnabled = !((dataRow["lan_server_enabled"]) is DBNull) && (bool)dataRow["lan_server_enabled"];
                string lanServerIp = ((dataRow["lan_server_ip"]) is DBNull) ? null : (string)dataRow["lan_server_ip"];
                int lanServerPort = ((dataRow["lan_server_port"]) is DBNull) ? 0 : (int)dataRow["lan_server_port"];
                if (lanServerEnabled && lanServerIp != null && lanServerPort != 0)
                {
                    return string.Format("{0}:{1},{2}", lanServerIp, lanServerPort, stationKeyText);
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Every ten seconds reloads notification emails and station names and flags, and applies
        /// them only to businesses already in the table; others are neither created nor updated. It
        /// then calls checkForNotification once per business. A failed connection or query is
        /// logged and the pass is retried after the next sleep.
        /// </summary>
        public void notificationThread(object state)
        {
            while (true)
			{
                Thread.Sleep(10000);
                NpgsqlConnection databaseConnection = openConnection();
                if (databaseConnection == null)
                {
                    m_eventViewer.log("Postgres notificationThread fail", EventViewer.TYPE_ERROR);
                    continue;
                }
                DataSet globalSettingsDataSet;
                DataSet branchStationDataSet;
                try
                {
                    // One Notification.Email setting per business supplies the address stored in
                    // notificationEmail. If a business has several rows, the last one read is
                    // kept.
                    string sql = "select * from global_settings where change_type!=3 and param_key='Notification.Email'";
                    globalSettingsDataSet = GetData(databaseConnection, sql);
                    sql = "select * from branch_stations where change_type!=3";
                    branchStationDataSet = GetData(databaseConnection, sql);
                }
                catch (Exception e)
                {
                    m_eventViewer.log("Postgres notificationThread", EventViewer.TYPE_ERROR);
                    continue;
                }
                finally
                {
                    closeConnection(databaseConnection);
                }
                try
                {
                    DataTable globalSettingsTable = globalSettingsDataSet.Tables[0];
                    foreach (DataRow globalSettingsRow in globalSettingsTable.Rows)
                    {
                        int businessId = (int)globalSettingsRow["business_id"];
                        string businessEmail = globalSettingsRow["param_value"] as string;
                        BusinessPlayers businessPlayer = m_businessPlayersCollection[businessId] as BusinessPlayers;
                        if (businessPlayer != null)
                        {
                            businessPlayer.notificationEmail = businessEmail;
                        }
                    }

                    DataTable branchStationsTable = branchStationDataSet.Tables[0];
                    foreach (DataRow branchStationsRow in branchStationsTable.Rows)
                    {
                        int businessId = (int)branchStationsRow["business_id"];
                        int branchStationId = (int)branchStationsRow["branch_station_id"];
                        // This cast needs a non-null station_name; any exception in this block
                        // ends the current pass and is logged.
                        string stationName = (string)branchStationsRow["station_name"];
                        bool sendNotification = !((branchStationsRow["send_notification"]) is DBNull) && (bool)branchStationsRow["send_notification"];
                        BusinessPlayers businessPlayer = m_businessPlayersCollection[businessId] as BusinessPlayers;
                        if (businessPlayer != null)
                        {
                            businessPlayer.updatePlayer(branchStationId, stationName, sendNotification);
                        }
                    }

                    // The ids are copied under the lock, and the notification checks then run
                    // without holding it, so other threads can keep using the table meanwhile.
                    m_notifyBusinessList = new ArrayList();
                    lock (m_businessPlayersCollection)
                    {
                        foreach (DictionaryEntry entry in m_businessPlayersCollection)
                        {
                            m_notifyBusinessList.Add(entry.Key);
                        }
                    }
                    while (m_notifyBusinessList.Count > 0)
                    {
                        int notifyBusinessId = (int)m_notifyBusinessList[0];
                        m_notifyBusinessList.RemoveAt(0);
                        // A business whose entry is gone by this point gives null and is skipped.
                        BusinessPlayers businessPlayer = m_businessPlayersCollection[notifyBusinessId] as BusinessPlayers;
                        if (businessPlayer != null)
                        {
                            businessPlayer.checkForNotification();
                        }
                        // A two-millisecond pause between businesses spreads the notification
                        // checks over the pass.
                        Thread.Sleep(2);
                    }

                }
                catch(Exception e)
                {
                    m_eventViewer.log("notificationThread", EventViewer.TYPE_ERROR);
                    m_eventViewer.logException(e);
                }
            }
        }

    }//end of class
}//end of namespace
