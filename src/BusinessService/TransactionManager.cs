/*
 * Serves per-business reads and submits against one local Postgres database, and runs a background
 * purge of old deleted rows. Each public database operation opens its own connection and takes the
 * business's reader lock for reads or writer lock for commits, template saves and account deletes.
 * It then delegates to a Request, Submit, Create or Delete transaction object, and releases the
 * lock and closes the connection in finally. Split submits store a SubmitTransaction under a GUID
 * cookie in BeginSubmit2, gather uploads and XML through that cookie, and commit once in
 * CommitSubmit2. Each commit first clears the business's entry in the cache map shared with
 * RequestTransaction.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Xml;
using System.Xml.Schema;

using Microsoft.Win32;
using Npgsql;

namespace BusinessService 
{
	public class TransactionManager
	{
        /// <summary>
        /// Open submit sessions, keyed by the cookie string from BeginSubmit2. The synchronized
        /// wrapper makes single reads and writes thread-safe, but CommitSubmit2 still locks
        /// SyncRoot for its read-then-clear pair.
        /// </summary>
        private System.Collections.Hashtable    m_sessions = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
		private HttpApplicationState            m_application;
		private string                          m_adNetDomain;
		private string                          m_businessResourceDir;
        private string                          m_amazonAccessKeyID;
        private string                          m_amazonSecretAccessKey;
        private string                          m_amazonResourceBucket;
		private EventViewer						m_eventViewer;
        private string                          m_businessDbName;
        private string                          m_postgresPassword;
        /// <summary>
        /// Per-business BusinessCaching objects keyed by business id. The map is passed to each
        /// RequestTransaction, and clearSqlCaching and clearOldCaching lock the map itself while
        /// they change or walk it.
        /// </summary>
        private System.Collections.Hashtable    m_businessCachingMap = new System.Collections.Hashtable();
        /// <summary>
        /// Per-business reader/writer locks. Reads of a business share the reader lock, and every
        /// operation here that changes a business takes the writer lock.
        /// </summary>
        private LockManager                     m_lockManager;

		/// <summary>
		/// Reads settings from application state. The domain and resource directory use direct
		/// casts, which throw if the value has another type. The storage keys, bucket and event
		/// viewer use as, so they become null if missing or of another type.
		/// </summary>
		public TransactionManager(HttpApplicationState i_application) 
		{
			this.m_application = i_application;

			m_adNetDomain = (string)m_application["adNetDomain"];
			m_businessResourceDir = (string)m_application["businessResourceDir"];
            m_amazonAccessKeyID = m_application["amazonAccessKeyID"] as string;
            m_amazonSecretAccessKey = m_application["amazonSecretAccessKey"] as string;
            m_amazonResourceBucket = m_application["amazonResourceBucket"] as string;
            m_lockManager = new LockManager();
            m_eventViewer = m_application["eventViewer"] as EventViewer;
            // Every connection from openConnection uses this fixed database name.
            m_businessDbName = "VelveTra_BusinessesA";

            // The constructor needs HKLM\SOFTWARE\VelveTra\Postgres with a "password" value. If
            // any key is missing, construction throws.
            RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            RegistryKey velveTraKey = softwareKey.OpenSubKey("VelveTra");
            RegistryKey postgresKey = velveTraKey.OpenSubKey("Postgres");
            m_postgresPassword = (string)postgresKey.GetValue("password");
            postgresKey.Close();
            velveTraKey.Close();
            softwareKey.Close();

            // The cleanup thread starts last, once the password and event viewer it uses are set;
            // its loop never returns.
            Thread t = new Thread(new ParameterizedThreadStart(cleanupThread));
            t.Start();
		}
        /// <summary>
        /// Returns the request result as a string, or null when the connection can't open or the
        /// transaction throws; the exception is logged, not rethrown. The connection opens before
        /// the lock, so a failed open returns without ever taking the lock.
        /// </summary>
        public string RequestData(int i_business, string i_businessDbName, string i_xmlTableRequest, int i_fromChangelist, bool i_reqDeleted)
        {
            string ret = null;
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres RequestData fail"), (int)system_event_severity_code.High);
                return null;
            }
            // The lock is taken only after the null check. The finally below releases it and
            // closes the connection on every path that enters try.
            m_lockManager.AcquireReaderLock(i_business);
            try
            {
                // A new RequestTransaction is built for each call and receives the shared cache
                // map, which clearSqlCaching empties for this business before each commit.
                RequestTransaction transaction = new RequestTransaction(m_businessResourceDir, i_business, m_eventViewer, m_businessCachingMap);

                ret = transaction.RequestData(connection, i_xmlTableRequest, i_fromChangelist, i_reqDeleted);
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            finally
            {
                m_lockManager.ReleaseReaderLock(i_business);
                closeConnection(connection);
            }
            

            return ret;
        }
        /// <summary>
        /// Same flow as RequestData but returns an XmlElement. A failed open returns null without a
        /// log entry here, though openConnection has already logged it.
        /// </summary>
        public XmlElement RequestData2(int i_business, string i_businessDbName, string i_xmlTableRequest, int i_fromChangelist, bool i_reqDeleted)
        {
            XmlElement ret = null;
            NpgsqlConnection connection = openConnection();
            if (connection == null)
                return null;
            m_lockManager.AcquireReaderLock(i_business);

            try
            {
                RequestTransaction transaction = new RequestTransaction(m_businessResourceDir, i_business, m_eventViewer, m_businessCachingMap);

                ret = transaction.RequestData2(connection, i_xmlTableRequest, i_fromChangelist, i_reqDeleted);
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            finally
            {
                m_lockManager.ReleaseReaderLock(i_business);
                closeConnection(connection);
            }


            return ret;
        }
        /// <summary>
        /// Returns -1 when the connection can't open, but 0 when the transaction throws, because
        /// ret starts at 0 and the catch leaves it unchanged.
        /// </summary>
        public int getLastChangelistId(int i_business, string i_businessDbName)
        {
            int ret = 0;
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres getLastChangelistId fail"), (int)system_event_severity_code.High);
                return -1;
            }
            m_lockManager.AcquireReaderLock(i_business);
            try
            {
                RequestTransaction transaction = new RequestTransaction(m_businessResourceDir, i_business, m_eventViewer, m_businessCachingMap);

                ret = transaction.GetLastChangelistId(connection);
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            finally
            {
                m_lockManager.ReleaseReaderLock(i_business);
                closeConnection(connection);
            }

            return ret;
        }
        /// <summary>
        /// Creates a SubmitTransaction with a null privilege that is not stored in the sessions
        /// table. The caller keeps it and hands it to CommitSubmit together with the privilege. No
        /// connection or lock is used here.
        /// </summary>
        public SubmitTransaction BeginSubmit(int i_business, string i_businessDbName)
		{
            SubmitTransaction ret = new SubmitTransaction(m_adNetDomain, m_businessResourceDir, m_amazonAccessKeyID, m_amazonSecretAccessKey, m_amazonResourceBucket, i_business, null, m_eventViewer);
			return ret;
		}
        /// <summary>
        /// Starts a cookie session. The SubmitTransaction carries the privilege and is stored under
        /// a new GUID string. Later calls to uploadFiles, uploadResource, BuildCommitData and
        /// CommitSubmit2 must pass that string back.
        /// </summary>
        public string BeginSubmit2(int i_business, Privilege i_privilege)
        {
            Guid gcookie = Guid.NewGuid();
            string cookie = gcookie.ToString();
            SubmitTransaction submitTransaction = new SubmitTransaction(m_adNetDomain, m_businessResourceDir, m_amazonAccessKeyID, m_amazonSecretAccessKey, m_amazonResourceBucket, i_business, i_privilege, m_eventViewer);
            m_sessions[cookie] = submitTransaction;
            return cookie;
        }
        /// <summary>
        /// An unknown or already committed cookie is ignored silently. No business lock or
        /// connection is taken here.
        /// </summary>
        public void uploadFiles(string i_cookie, HttpFileCollection i_files, string i_filename)
        {
            SubmitTransaction submitTransaction = m_sessions[i_cookie] as SubmitTransaction;
            if (submitTransaction == null)
                return;
            submitTransaction.uploadFiles(i_files, i_filename);
        }
        /// <summary>
        /// Returns false only for an unknown or already committed cookie; otherwise it returns true
        /// once UploadResource returns without throwing.
        /// </summary>
        public bool uploadResource(string i_cookie, string i_url, string i_fileName)
        {
            SubmitTransaction submitTransaction = m_sessions[i_cookie] as SubmitTransaction;
            if (submitTransaction == null)
                return false;
            submitTransaction.UploadResource(i_url, i_fileName, true);
            return true;
        }
        /// <summary>
        /// Commits a submit created by BeginSubmit under the business writer lock. Exceptions from
        /// SubmitData reach the caller unlogged, since the catch only rethrows; finally still
        /// releases the lock and closes the connection.
        /// </summary>
        public string CommitSubmit(SubmitTransaction i_submitTransaction, int i_business, Privilege i_privilege, string i_xmlData, int i_maxBusinessPlayers)
		{
            string ret = null;
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres CommitSubmit fail"), (int)system_event_severity_code.High);
                return null;
            }
            m_lockManager.AcquireWriterLock(i_business);
            try
            {
                // The business's cache entry is dropped while the writer lock is held, so no
                // cached entry for it from before this commit remains in the map. Older entries of
                // other businesses are then trimmed.
                clearSqlCaching(i_business);
                clearOldCaching();
                // The socket manager comes from application state and is null if absent;
                // SubmitData receives it as is.
                SocketNamespace.SocketManager socketManager = m_application["socketManager"] as SocketNamespace.SocketManager;
                ret = i_submitTransaction.SubmitData(connection, i_business, i_privilege, i_xmlData, socketManager, i_maxBusinessPlayers);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                m_lockManager.ReleaseWriterLock(i_business);
                closeConnection(connection);
            }
            return ret;
		}
        /// <summary>
        /// Hands the XML to the session's SubmitTransaction with no connection or lock, and ignores
        /// unknown cookies. CommitSubmit2 takes no XML of its own, so XML data for the commit is
        /// passed in here first.
        /// </summary>
        public void BuildCommitData(string i_cookie, string i_xmlData)
        {
            SubmitTransaction submitTransaction = m_sessions[i_cookie] as SubmitTransaction;
            if (submitTransaction == null)
                return;
            submitTransaction.BuildCommitData(i_xmlData);
        }

        /// <summary>
        /// Commits the cookie's session and returns SubmitData2's result. Returns null when the
        /// cookie is unknown or already used, or when the connection can't open. Exceptions from
        /// the commit are logged and then rethrown.
        /// </summary>
        public string CommitSubmit2(string i_cookie, int i_maxBusinessPlayers)
        {
            string ret = null;
            SubmitTransaction submitTransaction;
            // The session is taken and removed in one step before committing, so a cookie can
            // commit only once, even if the commit fails or two commits come together.
            lock (m_sessions.SyncRoot)
            {
                submitTransaction = m_sessions[i_cookie] as SubmitTransaction;
                // Setting the entry to null leaves the key in the table with a null value. Later
                // lookups of this cookie then get null from as and act as if the cookie were
                // unknown.
                if (submitTransaction != null)
                    m_sessions[i_cookie] = null;
            }
            if (submitTransaction == null)
            {
                return null;
            }
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres CommitSubmit2 fail"), (int)system_event_severity_code.High);
                return null;
            }
            // The business id comes from the stored transaction, not from the caller, so the lock
            // and the cache clear match the business the session was opened for.
            m_lockManager.AcquireWriterLock(submitTransaction.businessId);
            try
            {
                SocketNamespace.SocketManager    socketManager = m_application["socketManager"] as SocketNamespace.SocketManager;
                clearSqlCaching(submitTransaction.businessId);
                clearOldCaching();
                ret = submitTransaction.SubmitData2(connection, socketManager, i_maxBusinessPlayers);
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
                throw;
            }
            finally
            {
                m_lockManager.ReleaseWriterLock(submitTransaction.businessId);
                closeConnection(connection);
            }
            return ret;
        }

        /// <summary>
        /// Lets a caller hold a business's writer lock across several steps. Each call must be
        /// paired with UnlockBusinessWriter for the same id, or the lock stays held.
        /// </summary>
        public void LockBusinessWriter(int i_business)
        {
            m_lockManager.AcquireWriterLock(i_business);
        }

        public void UnlockBusinessWriter(int i_business)
        {
            m_lockManager.ReleaseWriterLock(i_business);
        }
        /// <summary>
        /// Returns true when CreateTransaction.SaveTemplate finishes. The return inside try still
        /// runs finally, so the lock is released and the connection closed before true reaches the
        /// caller. Exceptions are logged and give false.
        /// </summary>
        public bool SaveTemplate(int i_business, string i_businessDbName, int i_templateBusinessId)
        {
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres SaveTemplate fail"), (int)system_event_severity_code.High);
                return false;
            }
            m_lockManager.AcquireWriterLock(i_business);
            try
            {
                CreateTransaction createTransaction = new CreateTransaction(m_businessResourceDir, m_amazonAccessKeyID, m_amazonSecretAccessKey, m_amazonResourceBucket, i_business, m_eventViewer);
                createTransaction.SaveTemplate(connection, i_templateBusinessId);
                return true;
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            finally
            {
                m_lockManager.ReleaseWriterLock(i_business);
                closeConnection(connection);
            }
            return false;
        }
        /// <summary>
        /// Runs DeleteTransaction under the business writer lock and returns true only if it
        /// doesn't throw.
        /// </summary>
        public bool DeleteAccount(string i_businessDbName, int i_business)
        {
            bool ret = false;
            NpgsqlConnection connection = openConnection();
            if (connection == null)
            {
                m_eventViewer.log(string.Format("Postgres DeleteAccount fail"), (int)system_event_severity_code.High);
                return false;
            }
            m_lockManager.AcquireWriterLock(i_business);
            try
            {
                DeleteTransaction deleteTransaction = new DeleteTransaction(m_businessResourceDir, i_business, m_eventViewer);
                deleteTransaction.DeleteAccount(connection, i_business);
                ret=true;
            }
            catch (Exception ex)
            {
                m_eventViewer.logException(ex);
            }
            finally
            {
                m_lockManager.ReleaseWriterLock(i_business);
                closeConnection(connection);
            }
            return ret;
        }

        /// <summary>
        /// Opens a new connection to the local server on every call, using the password read from
        /// the registry. CommandTimeout=3600 lets a command run up to an hour, and Timeout=1024
        /// bounds the connect wait in seconds. Any failure is logged and gives null, which every
        /// caller in this class checks before locking.
        /// </summary>
        public NpgsqlConnection openConnection()
        {
            try
            {
                string connString = string.Format("Server=localhost;User Id=postgres;Password={0};Database={1};Encoding=UTF8;CommandTimeout=3600;Timeout=1024", m_postgresPassword, m_businessDbName);
                NpgsqlConnection connection = new NpgsqlConnection(connString);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                m_eventViewer.log("Postgres TransactionManager openConnection Fail", (int)system_event_severity_code.High);
                m_eventViewer.logException(ex);
                return null;
            }
        }
        /// <summary>
        /// Expects a non-null connection; callers here reach it only after openConnection
        /// succeeded.
        /// </summary>
        public void closeConnection(NpgsqlConnection i_connection)
        {
            i_connection.Close();
        }
        /// <summary>
        /// Disposes and removes one business's cache entry under the map lock; a business with no
        /// entry is left as is.
        /// </summary>
        public void clearSqlCaching(int i_businessId)
        {
            lock (m_businessCachingMap)
            {
                BusinessCaching businessCaching = m_businessCachingMap[i_businessId] as BusinessCaching;
                if (businessCaching != null)
                {
                    businessCaching.dispose();
                    m_businessCachingMap.Remove(i_businessId);
                }
            }
        }
        /// <summary>
        /// Holds the map lock for the whole walk, so no entry is added or removed while the foreach
        /// enumerates keys; such a change would make the enumerator throw. Each BusinessCaching
        /// trims itself through its own clearOldCaching. A full garbage collection is then forced,
        /// and the calling commit thread waits for pending finalizers.
        /// </summary>
        public void clearOldCaching()
        {
            Int64 memUsed = 0;
            lock (m_businessCachingMap)
                foreach (int businessId in m_businessCachingMap.Keys)
                {
                    BusinessCaching businessCaching = null;
                    // Monitor locks are re-entrant, so this inner lock on the same map, taken by
                    // the thread that already holds it, doesn't block.
                    lock (m_businessCachingMap)
                    {
                        businessCaching = m_businessCachingMap[businessId] as BusinessCaching;
                        if (businessCaching == null)
                            continue;
                    }
                    memUsed += businessCaching.clearOldCaching();
                }
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        /// <summary>
        /// Purges rows marked deleted, one business at a time, with the first pass one minute after
        /// start. Each pass selects every business with changelists saved more than 864000 seconds
        /// (10 days) ago and not yet cleaned, together with its highest such changelist id. For
        /// each business it then clears links and marks orphan children, deletes rows with
        /// change_type=3 up to that id, and flags those changelists as cleaned.
        /// </summary>
        public void cleanupThread(object state)
        {
            while (true)
            {
                Thread.Sleep(1*60*1000);
                NpgsqlConnection connection = openConnection();
                // A failed open skips to the next loop turn, which sleeps one minute first, so the
                // pass is retried every minute until a connection opens.
                if (connection == null)
                {
                    m_eventViewer.log(string.Format("Postgres cleanupThread fail"), (int)system_event_severity_code.High);
                    continue;
                }
                DataSet ds = null;
                string sql;
                try
                {
                    // For example, a business whose uncleaned changelists 40, 41 and 45 were all
                    // saved over 10 days ago yields one row with a1=45. The batch below then
                    // purges deleted rows of that business up to changelist 45.
                    ds = GetData("select business_id, max(changelist_id) as a1 from changelists where EXTRACT(epoch FROM age(now(), saved_time))>864000 AND (cleanup is null OR cleanup=false) GROUP BY business_id",connection);
                }
                catch (Exception ex)
                {
                    // A failed select closes the connection and retries after one minute, not 24
                    // hours.
                    closeConnection(connection);
                    m_eventViewer.logException(ex);
                    continue;
                }
                sql ="";
                try
                {
                    m_eventViewer.log(string.Format("Postgres cleanupThread start count={0}",ds.Tables[0].Rows.Count), (int)system_event_severity_code.Information);
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // Both columns are cast straight to int, so business_id and the max()
                        // result must read back as 32-bit integers.
                        int businessId = (int)row["business_id"];
                        int changelistId = (int)row["a1"];
                        NpgsqlTransaction transaction = null;
                        try
                        {
                            // One transaction per business. The delete batch runs inside it and is
                            // committed for this business alone; a failure rolls it back and the
                            // loop moves on to the next business.
                            transaction = connection.BeginTransaction();
                            // These UPDATEs set change_type=3 on child rows whose parent is
                            // already deleted (change_type=3), so the deletes below also remove
                            // the orphans. Parents are marked before their children, so
                            // grandchildren are marked from parents that were themselves just
                            // marked: timelines follow campaigns, channels follow timelines, and
                            // channel players follow channels.
                            GetData(string.Format(
                            @"UPDATE campaign_timelines AS a1 
                            SET change_type=3
                            FROM campaigns AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_id=a2.campaign_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Viewers of deleted board templates are marked deleted too.
                            GetData(string.Format(
                            @"UPDATE board_template_viewers AS a1 
                            SET change_type=3
                            FROM board_templates AS a2
                            WHERE a1.business_id=a2.business_id and a1.board_template_id=a2.board_template_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_chanels AS a1 
                            SET change_type=3
                            FROM campaign_timelines AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_id=a2.campaign_timeline_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Resource links of catalog items are marked deleted when their
                            // resource is deleted.
                            GetData(string.Format(
                                @"UPDATE catalog_item_resources AS a1 
                            SET change_type=3
                            FROM resources AS a2
                            WHERE a1.business_id=a2.business_id and a1.resource_id=a2.resource_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}",businessId, changelistId),
                            connection);
                            // Board-viewer channels follow deleted board template viewers,
                            // including viewers the board_template_viewers update above has just
                            // marked.
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_board_viewer_chanels AS a1 
                            SET change_type=3
                            FROM board_template_viewers AS a2
                            WHERE a1.business_id=a2.business_id and a1.board_template_viewer_id=a2.board_template_viewer_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_chanel_players AS a1 
                            SET change_type=3
                            FROM campaign_timeline_chanels AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_chanel_id=a2.campaign_timeline_chanel_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_sequences AS a1 
                            SET change_type=3
                            FROM campaign_timelines AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_id=a2.campaign_timeline_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE station_ads AS a1 
                            SET change_type=3
                            FROM branch_stations AS a2
                            WHERE a1.business_id=a2.business_id and a1.branch_station_id=a2.branch_station_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Deleted campaign events drop their timeline reference, and the next
                            // statement drops it from any event whose timeline is deleted up to
                            // this changelist. As a result, no campaign_events row still names
                            // such a timeline when campaign_timelines rows are deleted later in
                            // the batch.
                            GetData(string.Format(
                            @"update campaign_events 
                            set campaign_timeline_id=null 
                            where change_type=3 and campaign_timeline_id is not null and
                            business_id={0} and changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_events AS a1
                            SET campaign_timeline_id = null
                            FROM campaign_timelines AS a2
                            WHERE a1.business_id=a2.business_id AND a1.campaign_timeline_id=a2.campaign_timeline_id 
                            AND a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Same pattern for branch stations: deleted stations, and stations
                            // whose campaign board is deleted, lose their campaign_board_id before
                            // campaign_boards rows are deleted.
                            GetData(string.Format(
                            @"update branch_stations 
                            set campaign_board_id=null 
                            where change_type=3 and campaign_board_id is not null and
                            business_id={0} and changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE branch_stations AS a1
                            SET campaign_board_id = null
                            FROM campaign_boards AS a2
                            WHERE a1.business_id=a2.business_id AND a1.campaign_board_id=a2.campaign_board_id 
                            AND a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Board-viewer channels are marked a second time, now from deleted
                            // timeline channels, which the campaign_timeline_chanels update above
                            // has already marked.
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_board_viewer_chanels AS a1 
                            SET change_type=3
                            FROM campaign_timeline_chanels AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_chanel_id=a2.campaign_timeline_chanel_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Channels of deleted campaigns, and below that schedules and board
                            // templates of deleted timelines, are marked the same way as the other
                            // children.
                            GetData(string.Format(
                            @"UPDATE campaign_channels AS a1 
                            SET change_type=3
                            FROM campaigns AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_id=a2.campaign_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_schedules AS a1 
                            SET change_type=3
                            FROM campaign_timelines AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_id=a2.campaign_timeline_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            GetData(string.Format(
                            @"UPDATE campaign_timeline_board_templates AS a1 
                            SET change_type=3
                            FROM campaign_timelines AS a2
                            WHERE a1.business_id=a2.business_id and a1.campaign_timeline_id=a2.campaign_timeline_id 
                            and a1.change_type!=3 and a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Campaigns clear their soft_keyboard_player_data_id when it points at
                            // deleted player_data, before player_data rows are deleted in the
                            // batch.
                            GetData(string.Format(
                            @"UPDATE campaigns AS a1
                            SET soft_keyboard_player_data_id = null
                            FROM player_data AS a2
                            WHERE a1.business_id=a2.business_id AND a1.soft_keyboard_player_data_id=a2.player_data_id 
                            AND a2.change_type=3 and
                            a1.business_id={0} and a2.changelist_id<={1}", businessId, changelistId),
                            connection);
                            // Deletes run children first and parents last: channel players before
                            // channels, channels before timelines, and timelines before campaigns.
                            // Each delete is limited to this business and changelist id. The final
                            // update marks those changelists cleaned, so the select skips them on
                            // later passes.
                            sql = string.Format(
                            @"
                            
                            delete from campaign_timeline_chanel_players where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_board_viewer_chanels where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_chanels where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_sequences where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_board_viewer_channels where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_board_templates where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timeline_schedules where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_sequence_timelines where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_events where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_timelines where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_channel_players where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_channels where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_sequence_schedules where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_sequences where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from board_template_viewers where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from board_templates where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_banners where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_item_categories where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_item_categories where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_item_resources where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_item_infos where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_items where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from catalog_item_resource_groups where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from category_values where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from player_data where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from music_channel_songs where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from music_channels where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from resources where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from station_ads  where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from branch_stations where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaign_boards where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from boards where business_id={0} and changelist_id<={1} and change_type=3;
                            delete from campaigns where business_id={0} and changelist_id<={1} and change_type=3;
                            update changelists set cleanup=true where business_id={0} and changelist_id<={1};
                        ", businessId, changelistId);
                            // The whole batch goes out as one command on the transaction; GetData
                            // only executes it here, and the returned DataSet is discarded.
                            GetData(sql,connection,transaction);

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // transaction is null only when BeginTransaction itself threw.
                            // Otherwise the batch is rolled back, and the sql text is logged with
                            // the exception.
                            if (transaction != null)
                                transaction.Rollback();
                            m_eventViewer.log("cleanupThread fail\n" + sql, (int)system_event_severity_code.High);
                            m_eventViewer.logException(ex);
                        }
                        // A ten-second pause follows each business, whether it succeeded or
                        // failed. A pass over n businesses therefore takes at least 10·n seconds;
                        // for 30 businesses, at least five minutes.
                        Thread.Sleep(10 * 1000);
                    }
                }
                catch (Exception ex)
                {
                    m_eventViewer.logException(ex);
                }
                finally
                {
                    // Closing in finally covers both a finished loop and an exception from logging
                    // or from reading the rows.
                    closeConnection(connection);
                }
                m_eventViewer.log(string.Format("Postgres cleanupThread finish"), (int)system_event_severity_code.Information);
                // Counting the one-minute sleep at the top of the loop, the next pass starts 24
                // hours and one minute after this point.
                Thread.Sleep(24 * 60 * 60 * 1000);
            }
        }
        /// <summary>
        /// Runs any SQL through a data adapter's Fill into a new DataSet; statements that return no
        /// result set leave it empty. An open connection is used as given and left open.
        /// </summary>
        public DataSet GetData(string i_command, NpgsqlConnection i_connection)
        {
            DataSet dataSet = new DataSet();
            NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter();
            NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(dataAdapter);
            dataAdapter.SelectCommand = new NpgsqlCommand(i_command, i_connection);
            dataAdapter.Fill(dataSet);
            return dataSet;
        }
        /// <summary>
        /// Same as the overload above, with the command bound to the given transaction; the cleanup
        /// delete batch uses it so the batch commits or rolls back as one.
        /// </summary>
        public DataSet GetData(string i_command, NpgsqlConnection i_connection, NpgsqlTransaction i_transaction)
        {
            DataSet dataSet = new DataSet();
            NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter();
            NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(dataAdapter);
            dataAdapter.SelectCommand = new NpgsqlCommand(i_command, i_connection, i_transaction);
            dataAdapter.Fill(dataSet);
            return dataSet;
        }
    }
}
