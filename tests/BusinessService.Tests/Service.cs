/*
 * Seeds a range of test businesses in PostgreSQL, runs start.sh, and gives the HTTP tests helpers
 * for SQL, page downloads and SOAP calls to the service at URL. Seeding runs once per test process
 * through a Lazy: the first read of started triggers it, and every later read gets the same
 * timestamp. Rows for ids 1001 to 1099 are first deleted from every public table that has a
 * business_id column, so reruns start from the same state. Each sql or query call opens and closes
 * its own connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Npgsql;

namespace BusinessService.Tests
{
    // The service as the README starts it: the test businesses' rows are seeded first, then
    // start.sh (re)starts the service so that it loads their stations.
    public static class Service
    {
        public const string URL = "http://127.0.0.1:8080/";
        public const int BUSINESS = 1001;
        public const string WEBSERVICE_PASSWORD = "velvetra-ws";
        /// <summary>
        /// Five folder levels above the test binaries, where start.sh and the src tree are expected
        /// to be.
        /// </summary>
        public static readonly string ROOT = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string CONNECTION = "Server=localhost;User Id=postgres;Password=velvetra;Database=VelveTra_BusinessesA;Encoding=UTF8";
        /// <summary>
        /// Lazy's default thread-safe mode runs start only once, even when several test classes
        /// read started at the same time.
        /// </summary>
        private static Lazy<DateTime> m_started = new Lazy<DateTime>(start);

        public static DateTime started
        {
            get { return m_started.Value; }
        }

        private static DateTime start()
        {
            // globals is cleared first, then every public table found through
            // information_schema.columns. Limiting the delete to 1001..1099 leaves every other
            // business's rows untouched.
            sql("DELETE FROM globals WHERE business_id >= 1001 AND business_id < 1100");
            foreach (string table in query("SELECT table_name FROM information_schema.columns WHERE column_name='business_id' AND table_schema='public'"))
            {
                sql("DELETE FROM " + table + " WHERE business_id >= 1001 AND business_id < 1100");
            }
            // Business 1001 gets changelist 2 as its last changelist, and 1002 is a second
            // business at changelist 0.
            sql("INSERT INTO globals (business_id, changelist_id) VALUES (@b, 2), (1002, 0)", "b", BUSINESS);
            // The tests expect rows with change_type 3 (Old, Recent, Gone) to be left out of the
            // shared lists, and rows with 1 to appear.
            sql("INSERT INTO resources (business_id, resource_id, changelist_id, change_type, resource_name, resource_type, resource_public, tree_path) VALUES (@b, 1, 1, 1, 'Logo', 'png', true, '/'), (@b, 2, 1, 3, 'Old', 'png', false, '/'), (@b, 3, 2, 3, 'Recent', 'png', false, '/')", "b", BUSINESS);
            // Changelist 1 is saved eleven days back and changelist 2 now, so changelist 1 rows
            // look older than ten days and changelist 2 rows look fresh.
            sql("INSERT INTO changelists (business_id, changelist_id, saved_time) VALUES (@b, 1, now() - interval '11 days'), (@b, 2, now())", "b", BUSINESS);
            sql("INSERT INTO player_data (business_id, player_data_id, changelist_id, change_type, player_data_value, player_data_public, tree_path) VALUES (@b, 1, 1, 1, '<Player label=\"Clock\"/>', true, '/'), (1002, 1, 1, 1, '<Player label=\"Full\"/>', true, '/'), (1002, 2, 1, 3, '<Player label=\"Gone\"/>', true, '/')", "b", BUSINESS);
            // Business 1001 gets station 1 on campaign board 1, station 2 with a loopback LAN
            // server on port 9999 that the QR test reads back, and station 3 with notifications
            // on. Business 1003's three stations serve the socket tests.
            sql("INSERT INTO branch_stations (business_id, branch_station_id, changelist_id, change_type, station_name, send_notification, lan_server_enabled, lan_server_ip, lan_server_port, campaign_board_id) VALUES " +
                "(@b, 1, 1, 1, 'Socket', false, false, null, null, 1), (@b, 2, 1, 1, 'Soap', false, true, '127.0.0.1', 9999, null), (@b, 3, 1, 1, 'Silent', true, false, null, null, null), " +
                "(1002, 1, 1, 1, 'History', false, false, null, null, null), (1003, 1, 1, 1, 'Lobby', false, false, null, null, null), (1003, 2, 1, 1, 'Hall', false, false, null, null, null), (1003, 3, 1, 1, 'Split', false, false, null, null, null)", "b", BUSINESS);
            // a campaign deleted over ten days ago, with its timeline, channel and channel player still live
            sql("INSERT INTO campaigns (business_id, campaign_id, changelist_id, change_type) VALUES (@b, 5, 1, 3)", "b", BUSINESS);
            sql("INSERT INTO campaign_timelines (business_id, campaign_timeline_id, changelist_id, change_type, campaign_id) VALUES (@b, 6, 1, 1, 5)", "b", BUSINESS);
            sql("INSERT INTO campaign_timeline_chanels (business_id, campaign_timeline_chanel_id, changelist_id, change_type, campaign_timeline_id) VALUES (@b, 7, 1, 1, 6)", "b", BUSINESS);
            sql("INSERT INTO campaign_timeline_chanel_players (business_id, campaign_timeline_chanel_player_id, changelist_id, change_type, campaign_timeline_chanel_id) VALUES (@b, 8, 1, 1, 7)", "b", BUSINESS);
            // Campaign board 1 links board 2 to campaign 3. GetSharedCampaignBoards reports these
            // ids once the stations have run long enough.
            sql("INSERT INTO campaign_boards (business_id, campaign_board_id, changelist_id, change_type, board_id, campaign_id) VALUES (@b, 1, 1, 1, 2, 3)", "b", BUSINESS);
            // This setting names the owner that the QR key and account tests sign in as.
            sql("INSERT INTO global_settings (business_id, global_setting_id, changelist_id, change_type, param_key, param_value) VALUES (@b, 1, 1, 1, 'Notification.Email', 'owner@business.example')", "b", BUSINESS);
            // start.sh runs only after seeding, so the restarted service loads the seeded
            // stations. The returned time marks that restart for tests that wait on elapsed time.
            run("bash", Path.Combine(ROOT, "start.sh"));
            return DateTime.Now;
        }

        /// <summary>
        /// Starts a program without a shell and blocks until it exits. A non-zero exit code throws
        /// and aborts seeding.
        /// </summary>
        public static void run(string i_program, string i_arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(i_program, i_arguments) { UseShellExecute = false });
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception(i_program + " " + i_arguments + " failed");
        }

        // i_parameters: name, value, name, value, ...
        private static NpgsqlCommand command(NpgsqlConnection i_connection, string i_sql, object[] i_parameters)
        {
            NpgsqlCommand command = new NpgsqlCommand(i_sql, i_connection);
            // Steps two at a time through name and value pairs. An odd-length array makes i + 1
            // run past the end and throw.
            for (int i = 0; i < i_parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)i_parameters[i], i_parameters[i + 1]);
            }
            return command;
        }

        public static void sql(string i_sql, params object[] i_parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(CONNECTION))
            {
                connection.Open();
                // The affected row count from ExecuteNonQuery is dropped.
                command(connection, i_sql, i_parameters).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of every row as a string through Convert.ToString, so a
        /// database null becomes an empty string.
        /// </summary>
        public static List<string> query(string i_sql, params object[] i_parameters)
        {
            List<string> result = new List<string>();
            using (NpgsqlConnection connection = new NpgsqlConnection(CONNECTION))
            {
                connection.Open();
                using (NpgsqlDataReader reader = command(connection, i_sql, i_parameters).ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(Convert.ToString(reader[0]));
                }
            }
            return result;
        }

        // the business's station in getStatus, or null
        public static XmlElement station(int i_stationId)
        {
            XmlDocument status = new XmlDocument();
            // getStatus returns its XML as text inside the result element, so that InnerText is
            // parsed again as its own document. Branch 0 is passed as branchId.
            status.LoadXml(soap("StationService.asmx", "getStatus", "i_businessId", BUSINESS, "branchId", 0).InnerText);
            // The id is pasted into the XPath as a number, so only integer ids reach the query.
            return (XmlElement)status.SelectSingleNode("//Station[@id='" + i_stationId + "']");
        }

        public static string get(string i_path)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // DownloadString throws on an HTTP error status, so a failing page fails the test
                // instead of returning text.
                return client.DownloadString(URL + i_path);
            }
        }

        // One SOAP call; a null value leaves its element out. Answers the method's result element.
        public static XmlElement soap(string i_service, string i_method, params object[] i_parameters)
        {
            // Bools go through XmlConvert so they read "true" or "false". Every value is escaped
            // with SecurityElement.Escape before it is placed inside its named element.
            StringBuilder body = new StringBuilder();
            for (int i = 0; i < i_parameters.Length; i += 2)
            {
                object value = i_parameters[i + 1] is bool ? XmlConvert.ToString((bool)i_parameters[i + 1]) : i_parameters[i + 1];
                if (value != null)
                    body.AppendFormat("<{0}>{1}</{0}>", i_parameters[i], System.Security.SecurityElement.Escape(Convert.ToString(value)));
            }
            // The method element carries the tempuri namespace, and the SOAPAction header below
            // names the same namespace and method.
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                string.Format("<{0} xmlns=\"http://tempuri.org/\">{1}</{0}>", i_method, body) + "</soap:Body></soap:Envelope>";
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = "\"http://tempuri.org/" + i_method + "\"";
                XmlDocument document = new XmlDocument();
                document.LoadXml(client.UploadString(URL + i_service, envelope));
                // The first element named after the method plus Response is taken, and its first
                // child is returned. When that child is missing or is not an element, the helper
                // answers null, and LicensedMethodsRefuseWithoutAKey relies on this.
                XmlElement response = (XmlElement)document.GetElementsByTagName(i_method + "Response")[0];
                return response.FirstChild as XmlElement;
            }
        }
    }
}
