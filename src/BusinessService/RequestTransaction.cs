/*
 * Builds an XML Result of table rows for one business from PostgreSQL, answering a request
 * document that names tables. RequestData2 stamps the latest changelist id, asks a remote status
 * endpoint whether the business is blocked, then takes one of two paths. When the request carries
 * board_templates, campaigns and campaign_timeline_board_templates filters, it filters rows in
 * memory down to one campaign board and caches each table's XML and row keys per business in a map
 * supplied by the caller. Otherwise it queries each table with changelist, deleted-row, where and
 * orderBy conditions. For a blocked business whose first requested table is branch_stations, the
 * result is cut down and a fixed blocking campaign is appended.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using Npgsql;
using System.Data;

namespace BusinessService
{
    /// <summary>
    /// Handles all data requests from the network
    /// </summary>
    public class RequestTransaction : Transaction
    {
        /// <summary>
        /// Map is shared through the constructor argument, and every access in this class takes a
        /// lock on the map object itself before reading or inserting an entry.
        /// </summary>
        private Hashtable m_businessCachingMap = null; // key: businessId, val: BusinessCaching

        /// <summary>
        /// Keeps a reference to the caller's map rather than a copy, so cache entries written here
        /// are seen by every holder of the same map.
        /// </summary>
        public RequestTransaction(string i_businessResourceDir, int i_businessId, EventViewer i_eventViewer, Hashtable i_businessCachingMap)
            : base(i_businessResourceDir, i_businessId, i_eventViewer)
        {
            m_businessCachingMap = i_businessCachingMap;
        }
        /// <summary>
        /// String form of RequestData2: returns the Result element's OuterXml, and any exception
        /// from RequestData2 propagates unchanged.
        /// </summary>
        public String RequestData(NpgsqlConnection i_connection, String i_xmlTableRequest, Int32 i_fromChangelist, Boolean i_reqDeleted)
        {
            return RequestData2(i_connection, i_xmlTableRequest, i_fromChangelist, i_reqDeleted).OuterXml;
        }
        /// <summary>
        /// Expects a request whose root element holds one child element per table, each with a name
        /// attribute and optional where and orderBy attributes. The cached path ignores
        /// i_fromChangelist and i_reqDeleted and always drops change_type 3 rows; only the general
        /// path uses them.
        /// </summary>
        public XmlElement RequestData2(NpgsqlConnection i_connection, String i_xmlTableRequest, Int32 i_fromChangelist, Boolean i_reqDeleted)
        {
            // Every node in the answer must belong to this document, which is why cached elements
            // from earlier calls are imported further down instead of appended directly.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlResult = xmlDoc.CreateElement("Result");

            // add last changelist Id
            xmlResult.SetAttribute("lastChangelistId", getLastChangelistId(i_connection).ToString());

            // Stays as initialised when the download fails; only the exact replies "blocked" and
            // "reseller_blocked" change behaviour later, and any other reply counts as not
            // blocked.
            string blockedInfo = "";
            try
            {
                System.Net.WebClient wc = new System.Net.WebClient();
                // Runs on every call, before the request is even parsed, and any network error is
                // swallowed by the catch below.
                blockedInfo = wc.DownloadString(String.Format("https://status.example/Web/isBlocked.ashx?businessId={0}", m_businessId));
            }
            catch (Exception)
            {
                // ignored, the business is treated as not blocked
            }
            try
            {
                XmlDocument xmlRequestDoc = new XmlDocument();
                // Malformed request XML throws here and reaches the outer catch, which logs it and
                // rethrows.
                xmlRequestDoc.LoadXml(i_xmlTableRequest);

                // A blocked business whose first requested table is board_templates gets a Result
                // holding only the lastChangelistId attribute and no tables.
                if (blockedInfo == "blocked" || blockedInfo == "reseller_blocked")
                {
                    // Only the first child of the request root is examined, and it is cast to an
                    // element.
                    String tableName = ((XmlElement)(xmlRequestDoc.DocumentElement.FirstChild)).GetAttribute("name");
                    if (tableName == "board_templates")
                    {
                        return xmlResult;
                    }
                }

                // -1 marks "not requested"; the cached path below runs only when all three ids
                // were found.
                Int32 boardTemplateId = -1;
                Int32 campaignId = -1;
                Int32 campaignBoardId = -1;

                // scan for boardTemplateId, campaignId, campaignBoardId
                foreach (XmlElement xmlTable in xmlRequestDoc.DocumentElement)
                {
                    String name = xmlTable.GetAttribute("name");
                    String where = xmlTable.GetAttribute("where"); // extra conditions

                    if (name == "board_templates" && where.Length > 0)
                    {
                        // The prefix is skipped by length alone, so a where of "board_id=7" yields
                        // 7; the same holds for the two branches below with their own prefixes.
                        boardTemplateId = Convert.ToInt32(where.Substring("board_id=".Length));
                    }
                    else if (name == "campaigns" && where.Length > 0)
                    {
                        campaignId = Convert.ToInt32(where.Substring("campaign_id=".Length));
                    }
                    else if (name == "campaign_timeline_board_templates" && where.Length > 0)
                    {
                        campaignBoardId = Convert.ToInt32(where.Substring("campaign_board_id=".Length));
                    }
                }

                // Cached, board-scoped path: every table is read whole for the business and then
                // filtered in memory against the three ids.
                if (boardTemplateId != -1 && campaignId != -1 && campaignBoardId != -1)
                {
                    foreach (XmlElement xmlTable in xmlRequestDoc.DocumentElement)
                    {
                        String name = xmlTable.GetAttribute("name");
                        // Names that are not plain identifiers are skipped silently, since the
                        // name is put straight into the SQL text.
                        if (!isValidTableName(name)) continue;

                        // Cache key is the table name, with "." and the campaign board id added
                        // for tables starting with campaign or board, e.g.
                        // "campaign_timelines.12"; any other table is keyed by its name alone, so
                        // one entry serves every board of the business.
                        String keySql = name;
                        if (name.IndexOf("campaign") == 0 || name.IndexOf("board") == 0)
                        {
                            keySql = keySql + "." + campaignBoardId;
                        }

                        // get the table
                        String sql = String.Format("SELECT * FROM {0} WHERE business_id='{1}' AND change_type<>3 ",
                                   name,
                                   m_businessId.ToString());

                        DataSet dataSet;
                        // Returns null when the business has no cache entry yet or the key was
                        // never stored, which sends control into the query branch.
                        XmlElement xmlTableGot = getSqlCaching(m_businessId, keySql);
                        if (xmlTableGot == null)
                        {
                            xmlTableGot = xmlDoc.CreateElement("Table");
                            xmlTableGot.SetAttribute("name", name);

                            // Limits the optimization warning below to one log line per table per
                            // call.
                            Boolean firstFail = true;

                            try
                            {
                                dataSet = GetData(sql, i_connection);
                            }
                            catch (Npgsql.PostgresException npgSqlException)
                            {
                                // 42P01 is PostgreSQL's undefined_table state: the table is left
                                // out of the result and nothing is cached for it, so a later
                                // request queries it again.
                                if (npgSqlException.SqlState == "42P01")
                                {
                                    // the table does not exist, it can be after restore backup
                                    // skip it
                                    continue;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            DataTable dataTable = dataSet.Tables[0];

                            // Collects the key of every row emitted; it is cached with the table
                            // so that child tables can later filter on it through getSqlPks.
                            Hashtable rowsProcessed = new Hashtable();
                            Hashtable pks = null;
                            // Child tables look up their parent's key set under the parent's cache
                            // key, e.g. campaign_channel_players reads the set cached under
                            // "campaign_channels.12". The parent must have been processed earlier
                            // in this request or a previous one; otherwise pks stays null.
                            if (name == "board_template_viewers")
                            {
                                pks = getSqlPks(m_businessId, String.Format("board_templates.{0}", campaignBoardId));
                            } else if (name == "campaign_channel_players")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_channels.{0}", campaignBoardId));
                            } else if (name == "campaign_timeline_board_viewer_chanels")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_timeline_board_templates.{0}", campaignBoardId));
                            }
                            else if (name == "campaign_timeline_chanels")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_timelines.{0}", campaignBoardId));
                            }
                            else if (name == "campaign_timeline_chanel_players")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_timeline_chanels.{0}", campaignBoardId));
                            }
                            else if (name == "campaign_timeline_schedules")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_timelines.{0}", campaignBoardId));
                            }
                            else if (name == "campaign_timeline_board_viewer_channels")
                            {
                                pks = getSqlPks(m_businessId, String.Format("campaign_timeline_board_templates.{0}", campaignBoardId));
                            }

                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                // The row key is the value in the second column, read as Int32.
                                Int32 pk = (Int32)dataRow[1];

                                try
                                {
                                    // Each filter skips a row whose parent id does not match, and
                                    // a skipped row is also left out of rowsProcessed. Tables not
                                    // listed here pass through unfiltered.
                                    if (name == "boards")
                                    {
                                        if ((Int32)dataRow["board_id"] != boardTemplateId) continue;
                                    } else if (name == "board_templates")
                                    {
                                        if ((Int32)dataRow["board_id"] != boardTemplateId) continue;
                                    } else if (name == "board_template_viewers")
                                    {
                                        // The column value is passed boxed without a cast;
                                        // Hashtable lookup still matches Int32 keys by value.
                                        if (!pks.Contains(dataRow["board_template_id"])) continue;
                                    }
                                    else if (name == "campaigns")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    } else if (name == "campaign_channels")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    } else if (name == "campaign_channel_players")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_channel_id"])) continue;
                                    } else if (name == "campaign_boards")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    } else if (name == "campaign_events")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    } else if (name == "campaign_timeline_board_templates")
                                    {
                                        if ((Int32)dataRow["campaign_board_id"] != campaignBoardId) continue;
                                    } else if (name == "campaign_timeline_board_viewer_chanels")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_timeline_board_template_id"])) continue;
                                    }
                                    else if (name == "campaign_timeline_board_viewer_channels")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_timeline_board_template_id"])) continue;
                                    }
                                    else if (name == "campaign_timelines")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    } else if (name == "campaign_timeline_chanels")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_timeline_id"])) continue;
                                    } else if (name == "campaign_timeline_chanel_players")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_timeline_chanel_id"])) continue;
                                    } else if (name == "campaign_timeline_schedules")
                                    {
                                        if (!pks.Contains((Int32)dataRow["campaign_timeline_id"])) continue;
                                    } else if (name == "campaign_timeline_sequences")
                                    {
                                        if ((Int32)dataRow["campaign_id"] != campaignId) continue;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any exception while filtering, such as a missing column, a
                                    // different type or a null pk set, is caught here, and the row
                                    // is then kept as if it had matched.
                                    if (firstFail)
                                    {
                                        firstFail = false;
                                        m_eventViewer.log("RequestData2 Optimization fail on table: " + name, EventViewer.TYPE_WARN);
                                    }
                                }

                                // Recorded even for rows kept after a filter failure, so child
                                // tables include their children too.
                                rowsProcessed[pk] = true;

                                XmlElement xmlRec = xmlDoc.CreateElement("Rec");
                                xmlTableGot.AppendChild(xmlRec);

                                // Columns become Col elements in table column order with no names,
                                // so readers of the result find values by position.
                                foreach (DataColumn dataColumn in dataTable.Columns)
                                {

                                    if (dataColumn.ColumnName != "business_id")
                                    {

                                            XmlElement xmlCol = xmlDoc.CreateElement("Col");
                                            xmlRec.AppendChild(xmlCol);

                                            // DBNull converts to an empty string; null Decimal
                                            // values become "0" and null Boolean values become
                                            // "False", while nulls of every other type stay empty.
                                            String strValue = dataRow[dataColumn].ToString();
                                            if (dataRow[dataColumn] is System.DBNull)
                                            {
                                                if (dataColumn.DataType.Name == "Decimal")
                                                {
                                                    strValue = "0";
                                                }
                                                else if (dataColumn.DataType.Name == "Boolean")
                                                {
                                                    strValue = "False";
                                                }
                                            }
                                            xmlCol.InnerText = strValue;

                                    }
                                }
                            }

                            // cache it
                            setSqlCaching(m_businessId, keySql, xmlTableGot, rowsProcessed);
                        }
                        else
                        {
                            // The cached element belongs to the document of an earlier call, so it
                            // is deep-imported as a copy; the stored element itself is never
                            // attached to this result.
                            xmlTableGot = xmlDoc.ImportNode(xmlTableGot, true) as XmlElement;
                        }
                        // Tables are appended in request order; skipped or missing tables leave no
                        // element.
                        xmlResult.AppendChild(xmlTableGot);


                    }
                } // for each table in the query
                else
                {
                    // General path: one SQL query per table, with all filtering done by the
                    // database.
                    foreach (XmlElement xmlTable in xmlRequestDoc.DocumentElement)
                    {
                        String name = xmlTable.GetAttribute("name");
                        if (!isValidTableName(name)) continue;
                        String where = xmlTable.GetAttribute("where"); // extra conditions
                        String orderBy = xmlTable.GetAttribute("orderBy"); // sort by

                        // request a data table
                        String sql = String.Format("SELECT * FROM {0} WHERE business_id='{1}' ", name, m_businessId.ToString());
                        // Only a positive changelist id limits rows to later changes; 0 or a
                        // negative value returns all rows.
                        if (i_fromChangelist > 0)
                        {
                            sql = sql + " AND changelist_id>" + i_fromChangelist.ToString();
                        }
                        // Rows with change_type 3 are left out unless the caller asks for deleted
                        // rows.
                        if (!i_reqDeleted)
                        {
                            sql += " AND change_type<>3";
                        }
                        // Created before the SQL is finished so that whereSql can attach its
                        // parameters to this command.
                        NpgsqlCommand command = new NpgsqlCommand("", i_connection);
                        // GetAttribute returns an empty string for a missing attribute, so only a
                        // non-empty where adds conditions.
                        if (where is String && where != "") sql = sql + whereSql(where, command);
                        if (orderBy is String && orderBy != "")
                        {
                            // Only comma-separated identifiers, each with an optional ASC or DESC
                            // in any case, are allowed: "name DESC, id" passes, "id; x" throws
                            // ArgumentException, which the outer catch logs and rethrows.
                            if (!Regex.IsMatch(orderBy, @"^\s*[A-Za-z_]\w*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_]\w*(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase))
                                throw new ArgumentException("Invalid orderBy: " + orderBy);
                            sql = sql + " ORDER BY " + orderBy;
                        }
                        DataSet dataSet;
                        XmlElement xmlTableGot = xmlDoc.CreateElement("Table");
                        xmlTableGot.SetAttribute("name", name);
                        try
                        {
                            command.CommandText = sql;
                            dataSet = new DataSet();
                            // The adapter runs this command itself, so the parameters added by
                            // whereSql are bound to the query.
                            new NpgsqlDataAdapter(command).Fill(dataSet);
                        }
                        catch (Npgsql.PostgresException npgSqlException)
                        {
                            if (npgSqlException.SqlState == "42P01")
                            {
                                // the table does not exist, it can be after restore backup
                                // skip it
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        // Rows are converted exactly as in the cached path: positional Col
                        // elements, business_id left out, and the same null defaults.
                        DataTable dataTable = dataSet.Tables[0];
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            XmlElement xmlRec = xmlDoc.CreateElement("Rec");
                            xmlTableGot.AppendChild(xmlRec);

                            foreach (DataColumn dataColumn in dataTable.Columns)
                            {

                                if (dataColumn.ColumnName != "business_id")
                                {

                                        XmlElement xmlCol = xmlDoc.CreateElement("Col");
                                        xmlRec.AppendChild(xmlCol);

                                        String strValue = dataRow[dataColumn].ToString();
                                        if (dataRow[dataColumn] is System.DBNull)
                                        {
                                            if (dataColumn.DataType.Name == "Decimal")
                                            {
                                                strValue = "0";
                                            }
                                            else if (dataColumn.DataType.Name == "Boolean")
                                            {
                                                strValue = "False";
                                            }
                                        }
                                        xmlCol.InnerText = strValue;

                                }
                            }
                        }
                        xmlResult.AppendChild(xmlTableGot);

                    }
                } // for each table in the query

                // For a blocked business requesting branch_stations first, the answer is rewritten
                // into a blocking answer and returned early.
                if (blockedInfo == "blocked" || blockedInfo == "reseller_blocked")
                {
                    String tableName = ((XmlElement)(xmlRequestDoc.DocumentElement.FirstChild)).GetAttribute("name");
                    if (tableName == "branch_stations")
                    {
                        // Keeps only the first table of the result and removes every later one.
                        while (xmlResult.ChildNodes.Count > 1)
                        {
                            xmlResult.RemoveChild(xmlResult.ChildNodes[1]);
                        }
                        // clean the quota for branch stations
                        foreach (XmlElement xmlRec in xmlResult.FirstChild)
                        {
                            // Overwrites the fifth and the fifty-eighth Col of each record by
                            // position, so these indices depend on that table's column order.
                            XmlElement xmlReserved = (XmlElement)xmlRec.ChildNodes[4];
                            xmlReserved.InnerXml = "100000"; // max modules
                            XmlElement xmlCount = (XmlElement)xmlRec.ChildNodes[57];
                            xmlCount.InnerXml = "0"; // count modules
                        }

                        XmlDocument xmlBlockedDoc = new XmlDocument();
                        // Fills the template's single {0} placeholder with a message whose text
                        // depends on which of the two block kinds was returned.
                        String stationBlockedXml = String.Format(m_xmlBlocking, blockedInfo == "blocked" ? "Please contact support via http://chat.example" : "Please contact your Admin");
                        xmlBlockedDoc.LoadXml(stationBlockedXml);

                        XmlElement xmlResPlayerData = xmlBlockedDoc.DocumentElement;
                        // Only the template's Table elements are imported and appended after the
                        // first table; the template root's own lastChangelistId attribute is not
                        // copied.
                        foreach (XmlElement xmlRec in xmlResPlayerData)
                        {
                            XmlNode xmlNode = xmlDoc.ImportNode(xmlRec, true);
                            xmlResult.AppendChild(xmlNode);
                        }
                        return xmlResult;
                    }
                }
            }
            catch (Exception exp)
            {
                // Logs the method name and then the exception, and the bare throw keeps the
                // original exception and stack for the caller.
                m_eventViewer.log("RequestData2", (int)EventViewer.Level.Error);
                m_eventViewer.logException(exp);
                throw;
            }
            // Reached by both paths when no blocking rewrite applies.
            return xmlResult;
        }

        private static bool isValidTableName(String i_name)
        {
            // Accepts a letter or underscore followed by letters, digits or underscores:
            // "campaigns" passes, while "campaigns;x" and null fail.
            return i_name != null && Regex.IsMatch(i_name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        // A where attribute holds "column op number" conditions joined by AND, e.g. "board_id=2";
        // each number goes to i_command as a parameter. Any other text is refused.
        private static String whereSql(String i_where, NpgsqlCommand i_command)
        {
            // Tracing "board_id=2 AND x>-1.5" gives " AND board_id=@where0 AND x>@where1" with
            // parameters 2 and -1.5. The leading " AND " lets the caller append it straight after
            // the business_id clause.
            String sql = "";
            // Splits only on AND surrounded by whitespace, in any case; OR, quoted strings and
            // column-to-column comparisons then fail the match below.
            foreach (String condition in Regex.Split(i_where, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match match = Regex.Match(condition, @"^\s*([A-Za-z_]\w*)\s*(=|<>|!=|<=|>=|<|>)\s*(-?[0-9]+(\.[0-9]+)?)\s*$");
                if (!match.Success)
                    throw new ArgumentException("Invalid where: " + i_where);
                // Naming from the current parameter count keeps names unique even if the command
                // already carries parameters.
                String parameter = "where" + i_command.Parameters.Count;
                // Parsed with the invariant culture, so "." is always the decimal separator
                // whatever the server locale.
                i_command.Parameters.AddWithValue(parameter, Decimal.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture));
                sql += " AND " + match.Groups[1].Value + match.Groups[2].Value + "@" + parameter;
            }
            return sql;
        }

        /// <summary>
        /// Reads the business row of globals; when there is none it logs an error and returns 0,
        /// which RequestData2 puts in lastChangelistId.
        /// </summary>
        private Int32 getLastChangelistId(NpgsqlConnection i_connection)
        {
            Int32 changelistId = 0;
            // The business id is an integer and is formatted into the SQL text directly.
            String sql = String.Format("SELECT changelist_id from globals where business_id='{0}'", m_businessId);
            DataSet dataSet = GetData(sql, i_connection);

            if (dataSet.Tables[0].Rows.Count > 0)
            {
                DataRow dataRow = dataSet.Tables[0].Rows[0];
                // Only the first row is read if several match, and the column is cast to Int32.
                changelistId = (Int32)dataRow["changelist_id"];
            }
            else
            {
                m_eventViewer.log(String.Format("Transaction.cs, getLastChangelistId() Fail.\nbusinessId={0}", m_businessId), (int)EventViewer.Level.Error);
            }

            return changelistId;
        }
        /// <summary>
        /// Public entry to the same lookup, with identical result and logging.
        /// </summary>
        public Int32 GetLastChangelistId(NpgsqlConnection i_connection) // wrapper method to be called from other classes
        {
            return getLastChangelistId(i_connection);
        }

        /// <summary>
        /// The lock covers only finding the business entry; the BusinessCaching call runs outside
        /// the lock. Returns null when the business has no entry yet.
        /// </summary>
        public XmlElement getSqlCaching(Int32 i_businessId, String i_key)
        {
            BusinessCaching businessCaching = null;
            lock (m_businessCachingMap)
            {
                businessCaching = m_businessCachingMap[i_businessId] as BusinessCaching;
            }
            if (businessCaching == null) return null;

            return businessCaching.getSqlCaching(i_key);
        }

        /// <summary>
        /// Same lookup as getSqlCaching; a null result leaves the cached path's pk filter failing,
        /// and the row is then kept.
        /// </summary>
        public Hashtable getSqlPks(Int32 i_businessId, String i_key)
        {
            BusinessCaching businessCaching = null;
            lock (m_businessCachingMap)
            {
                businessCaching = m_businessCachingMap[i_businessId] as BusinessCaching;
            }
            if (businessCaching == null) return null;

            return businessCaching.getSqlPks(i_key);
        }

        /// <summary>
        /// Lookup and creation of the business entry happen inside one lock, so two first writers
        /// for a business end up sharing one entry; the store itself runs after the lock is
        /// released.
        /// </summary>
        public void setSqlCaching(Int32 i_businessId, String i_key, XmlElement i_result, Hashtable i_pks)
        {
            BusinessCaching businessCaching = null;
            lock (m_businessCachingMap)
            {
                businessCaching = m_businessCachingMap[i_businessId] as BusinessCaching;
                if (businessCaching == null)
                {
                    m_businessCachingMap[i_businessId] = businessCaching = new BusinessCaching();
                }
            }
            
            businessCaching.setSqlCaching(i_key, i_result, i_pks);
        }

        /// <summary>
        /// Template Result with positional Col records for several tables; it is a String.Format
        /// pattern with one {0} inside the player_data text, so any literal brace added to it must
        /// be doubled.
        /// </summary>
        private static string m_xmlBlocking = @"
<Result lastChangelistId=""2000004"">
    <Table name=""campaigns"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>1</Col>
            <Col>blocked</Col>
            <Col>0</Col>
            <Col>False</Col>
            <Col>esc</Col>
            <Col></Col>
            <Col>5</Col>
            <Col>False</Col>
            <Col></Col>
            <Col>0</Col>
            <Col></Col>
            <Col></Col>
            <Col>1000</Col>
            <Col></Col>
        </Rec>
    </Table>
    <Table name=""campaign_boards"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>100000</Col>
            <Col>Output</Col>
            <Col>False</Col>
            <Col>0</Col>
            <Col>0</Col>
        </Rec>
    </Table>
    <Table name=""boards"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>S800x600</Col>
            <Col>1920</Col>
            <Col>1080</Col>
            <Col>False</Col>
            <Col>0</Col>
            <Col>0</Col>
            <Col></Col>
        </Rec>
    </Table>
    <Table name=""board_templates"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>sd1</Col>
        </Rec>
    </Table>
    <Table name=""board_template_viewers"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>v1</Col>
            <Col>0</Col>
            <Col>0</Col>
            <Col>1920</Col>
            <Col>1080</Col>
            <Col>False</Col>
            <Col>0</Col>
            <Col>False</Col>
        </Rec>
    </Table>
    <Table name=""campaign_timelines"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>Timeline</Col>
            <Col>60</Col>
            <Col>True</Col>
            <Col></Col>
            <Col>False</Col>
            <Col></Col>
            <Col>False</Col>
            <Col></Col>
            <Col>0</Col>
        </Rec>
    </Table>
    <Table name=""campaign_timeline_board_templates"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>100000</Col>
            <Col>100000</Col>
            <Col>0</Col>
            <Col>60</Col>
        </Rec>
    </Table>
    <Table name=""campaign_timeline_board_viewer_chanels"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>100000</Col>
            <Col>100000</Col>
        </Rec>
    </Table>
    <Table name=""campaign_timeline_chanels"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>CH</Col>
            <Col>13260</Col>
            <Col>False</Col>
            <Col>False</Col>
            <Col>True</Col>
            <Col>True</Col>
            <Col></Col>
            <Col>0</Col>
        </Rec>
    </Table>
    <Table name=""campaign_timeline_chanel_players"">
        <Rec>
            <Col>100000</Col>
            <Col>2000002</Col>
            <Col>1</Col>
            <Col>100000</Col>
            <Col>0</Col>
            <Col>22.9</Col>
            <Col>-1</Col>
            <Col>-1</Col>
            <Col>&lt;Player src=""100000"" /&gt;</Col>
            <Col>False</Col>
            <Col>-1</Col>
            <Col>True</Col>
            <Col></Col>
        </Rec>
    </Table>
    <Table name=""campaign_timeline_sequences"">
        <Rec>
            <Col>100000</Col>
            <Col>2000000</Col>
            <Col>2</Col>
            <Col>100000</Col>
            <Col>100000</Col>
            <Col>0</Col>
            <Col>1</Col>
        </Rec>
    </Table>
    <Table name=""player_data"">
        <Rec>
            <Col>100000</Col>
            <Col>2000005</Col>
            <Col>2</Col>
            <Col>
&lt;Player player=&quot;3510&quot; label=&quot;block&quot; autoScaling=&quot;1&quot;&gt;
    &lt;Data&gt;
        &lt;Layout rotation=&quot;0&quot; x=&quot;0&quot; y=&quot;0&quot; width=&quot;600&quot; height=&quot;600&quot; /&gt;
        &lt;Scene defaultDuration=&quot;10&quot; scrolling=&quot;0&quot;&gt;
            &lt;Layout&gt;
                &lt;BasicLayout /&gt;
            &lt;/Layout&gt;
            &lt;Players&gt;
                &lt;Player player=&quot;3241&quot; label=&quot;Label&quot; autoScaling=&quot;1&quot;&gt;
                    &lt;Data&gt;
                        &lt;Layout rotation=&quot;0&quot; x=&quot;7.105427357601002e-15&quot; y=&quot;0&quot; width=&quot;600&quot; height=&quot;142&quot; /&gt;
                        &lt;Label&gt;
                            &lt;Text&gt;Maximum number of stations exceeded.&lt;/Text&gt;
                            &lt;Font fontSize=&quot;36&quot; fontColor=&quot;16711680&quot; fontFamily=&quot;Arial&quot; fontWeight=&quot;normal&quot; fontStyle=&quot;normal&quot; textDecoration=&quot;none&quot; textAlign=&quot;left&quot; autoScaling=&quot;1&quot; /&gt;
                        &lt;/Label&gt;
                    &lt;/Data&gt;
                &lt;/Player&gt;
                &lt;Player player=&quot;3241&quot; label=&quot;Label&quot; autoScaling=&quot;1&quot;&gt;
                    &lt;Data&gt;
                        &lt;Layout rotation=&quot;0&quot; x=&quot;0&quot; y=&quot;142&quot; width=&quot;600&quot; height=&quot;108&quot; /&gt;
                        &lt;Label&gt;
                            &lt;Text&gt;{0}&lt;/Text&gt;
                            &lt;Font fontSize=&quot;24&quot; fontColor=&quot;16777215&quot; fontFamily=&quot;Arial&quot; fontWeight=&quot;normal&quot; fontStyle=&quot;normal&quot; textDecoration=&quot;none&quot; textAlign=&quot;left&quot; autoScaling=&quot;1&quot; /&gt;
                        &lt;/Label&gt;
                    &lt;/Data&gt;
                &lt;/Player&gt;
            &lt;/Players&gt;
        &lt;/Scene&gt;
    &lt;/Data&gt;
&lt;/Player&gt;            </Col>
            <Col>False</Col>
            <Col></Col>
            <Col></Col>
            <Col>0</Col>
            <Col>False</Col>
            <Col>False</Col>
        </Rec>
    </Table>
</Result>
";

    }
}
