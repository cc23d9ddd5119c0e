/*
 * Keeps an in-memory tree of advertising data loaded from database rows and merges incoming XML
 * updates into it. Each difference it finds becomes SQL text appended to a caller-supplied string;
 * nothing here executes that SQL. One tree, AdOutBusiness to AdOutPackage to AdOutPackageStation,
 * tracks a per-station accept status. The other, AdPackage with its AdPackageContent and
 * AdPackageStation children, tracks package name, dates, contents and station schedules. In both
 * trees, populate methods fill state from rows first, then XML updates run: an id or status of -1
 * marks an object without a stored row and yields an INSERT, and a changed value yields an UPDATE.
 */
using System;
using System.Data;
using System.Globalization;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using System.Xml;

namespace BusinessService
{
    /// <summary>
    /// Groups the packages of one business, keyed by package id; packages are created on first
    /// sight, from a row or from XML, and are never removed by this class.
    /// </summary>
    public class AdOutBusiness
    {
        private int m_adOutBusinessId;
        private ConcurrentDictionary<int, AdOutPackage> m_adOutPackageMap = new ConcurrentDictionary<int, AdOutPackage>();

        public AdOutBusiness(int i_adOutBusinessId)
        {
            m_adOutBusinessId = i_adOutBusinessId;
        }

        /// <summary>
        /// Routes a database row to its package, creating the package on the first row with that
        /// ad_out_package_id; the package then records the station and accept status from the same
        /// row.
        /// </summary>
        public void populateAdOutRow(DataRow i_row)
        {
            int adOutPackageId = (int)i_row["ad_out_package_id"];
            AdOutPackage adOutPackage = m_adOutPackageMap.GetOrAdd(adOutPackageId, (i) => new AdOutPackage(adOutPackageId));
            adOutPackage.populateAdOutRow(i_row);
        }

        /// <summary>
        /// Expects every child node of the business element to be a package element with an id
        /// attribute. An unseen package id gets a new empty package, so all its stations count as
        /// new and produce INSERTs. SQL for all packages is appended in document order to the one
        /// string.
        /// </summary>
        public void updateAdOut(XmlElement i_xmlAdOutBusiness, ref string i_sqlStatment2)
        {
            foreach (XmlElement xmlAdOutPackage in i_xmlAdOutBusiness.ChildNodes)
            {
                int adOutPackageId = Convert.ToInt32(xmlAdOutPackage.GetAttribute("id"));
                AdOutPackage adOutPackage = m_adOutPackageMap.GetOrAdd(adOutPackageId, (i) => new AdOutPackage(adOutPackageId));
                adOutPackage.updateAdOut(xmlAdOutPackage, m_adOutBusinessId, ref i_sqlStatment2);
            }
        }

        /// <summary>
        /// Builds a Business element with one Package child per known package, in the enumeration
        /// order of the concurrent dictionary, which need not match insertion order.
        /// </summary>
        public XmlElement getAdOut(XmlDocument i_doc)
        {
            XmlElement business = i_doc.CreateElement("Business");
            business.SetAttribute("id", m_adOutBusinessId.ToString());
            foreach (AdOutPackage adOutPackage in m_adOutPackageMap.Values)
            {
                XmlElement package = adOutPackage.getAdOut(i_doc);
                business.AppendChild(package);
            }
            return business;
        }
    }

    /// <summary>
    /// Holds the stations of one package with their accept statuses, keyed by package station id.
    /// </summary>
    public class AdOutPackage
    {
        private int m_adOutPackageId;
        private ConcurrentDictionary<int, AdOutPackageStation> m_adOutPackageStationMap = new ConcurrentDictionary<int, AdOutPackageStation>();

        public AdOutPackage(int i_adOutPackageId)
        {
            m_adOutPackageId = i_adOutPackageId;
        }

        public void populateAdOutRow(DataRow i_row)
        {
            int adOutPackageStationId = (int)i_row["ad_out_package_station_id"];
            int acceptStatus = (int)i_row["accept_status"];
            // Only the first row for a station sets its accept status; later rows with the same
            // ad_out_package_station_id get the existing object back from GetOrAdd and change
            // nothing.
            AdOutPackageStation adOutPackageStation = m_adOutPackageStationMap.GetOrAdd(adOutPackageStationId, (i) => new AdOutPackageStation(adOutPackageStationId, acceptStatus));
        }

        public void updateAdOut(XmlElement i_xmlPackage, int i_businessId, ref string i_sqlStatment2)
        {
            foreach (XmlElement xmlPackageStation in i_xmlPackage.ChildNodes)
            {
                int adOutPackageStationId = Convert.ToInt32(xmlPackageStation.GetAttribute("id"));
                // A station created here starts at status -1, which makes its updateAdOut emit an
                // INSERT rather than an UPDATE; stations already loaded keep their stored status.
                int acceptStatus = -1;
                AdOutPackageStation adOutPackageStation = m_adOutPackageStationMap.GetOrAdd(adOutPackageStationId, (i) => new AdOutPackageStation(adOutPackageStationId, acceptStatus));
                adOutPackageStation.updateAdOut(xmlPackageStation, i_businessId, ref i_sqlStatment2);
            }
        }

        /// <summary>
        /// Serializes the package as a Package element with one Station child per known station.
        /// </summary>
        public XmlElement getAdOut(XmlDocument i_doc)
        {
            XmlElement package = i_doc.CreateElement("Package");
            package.SetAttribute("id", m_adOutPackageId.ToString());
            foreach (AdOutPackageStation adOutPackageStation in m_adOutPackageStationMap.Values)
            {
                XmlElement station = adOutPackageStation.getAdOut(i_doc);
                package.AppendChild(station);
            }
            return package;
        }
    }


    /// <summary>
    /// Tracks one station's accept status and compares it with incoming XML to decide which SQL
    /// statement, if any, to append.
    /// </summary>
    public class AdOutPackageStation
    {
        private int m_adOutPackageStationId;
        /// <summary>
        /// -1 means no stored row yet; any other value is the last status loaded or merged.
        /// </summary>
        private volatile int m_acceptStatus = 0;
        public AdOutPackageStation(int i_adOutPackageStationId, int i_acceptStatus)
        {
            m_adOutPackageStationId = i_adOutPackageStationId;
            m_acceptStatus = i_acceptStatus;
        }

        /// <summary>
        /// Example: a new station at -1 receiving status 2 appends an INSERT with 2; a second call
        /// with 2 appends nothing; a third with 0 appends an UPDATE to 0. A missing or non-numeric
        /// status attribute makes Convert.ToInt32 throw before anything is appended.
        /// </summary>
        public void updateAdOut(XmlElement i_xmlPackageStation, int i_businessId, ref string i_sqlStatment2)
        {
            int newStatus = Convert.ToInt32(i_xmlPackageStation.GetAttribute("status"));
            if (m_acceptStatus == -1)
            {
                i_sqlStatment2 += string.Format("INSERT INTO ad_out_package_station_status (business_id, ad_out_package_station_id, accept_status) VALUES ({0}, {1}, {2});\n", i_businessId, m_adOutPackageStationId, newStatus);
            }
            else if (m_acceptStatus != newStatus)
            {
                // The business and station ids together select the row to change.
                i_sqlStatment2 += string.Format("UPDATE ad_out_package_station_status SET accept_status='{0}' WHERE business_id={1} AND ad_out_package_station_id={2};\n", newStatus, i_businessId, m_adOutPackageStationId);
            }
            // Stored after the SQL is built so the next call compares against it and no longer
            // treats the station as new.
            m_acceptStatus = newStatus;
        }

        /// <summary>
        /// Emits the in-memory status, which updateAdOut replaces as soon as it appends its SQL.
        /// </summary>
        public XmlElement getAdOut(XmlDocument i_doc)
        {
            XmlElement station = i_doc.CreateElement("Station");
            station.SetAttribute("id", m_adOutPackageStationId.ToString());
            station.SetAttribute("status", m_acceptStatus.ToString());
            return station;
        }
    }

    /// <summary>
    /// One package as seen by the receiving side: its name, dates, contents and target stations.
    /// updateAdGlobalAndAdInTables and GetBusinessAds share a reader-writer lock, so GetBusinessAds
    /// waits while an update is running.
    /// </summary>
    public class AdPackage
    {
        /// <summary>
        /// Highest package id seen by any constructor, shared by all instances; new packages take
        /// the next value through Interlocked.Increment, so with nothing loaded the first one gets
        /// 0.
        /// </summary>
        static private int m_lastAdDomainBusinessPackageId = -1;

        /// <summary>
        /// -1 until an id exists; updateAdGlobalAndAdInTables treats -1 as a package to insert.
        /// </summary>
        private int m_adDomainBusinessPackageId;
        private int m_adOutPackageId;
        private string m_packageName;
        private string m_startDate;
        private string m_endDate;
        /// <summary>
        /// Both flags are reset at the start of each updateAdGlobalAndAdInTables call, so they
        /// describe only the latest update.
        /// </summary>
        private bool m_packageDateModified = false;
        private bool m_packageContentModified = false;
        private ConcurrentDictionary<int, AdPackageContent> m_adContentMap = new ConcurrentDictionary<int, AdPackageContent>();
        private ConcurrentDictionary<int, AdPackageStation> m_adStationMap = new ConcurrentDictionary<int, AdPackageStation>();
        /// <summary>
        /// Set of target station ids, each mapped to true, that GetBusinessAds uses to skip
        /// packages not reaching a requested station; this class only adds to it.
        /// </summary>
        private Hashtable m_stations = new Hashtable();

        private ReaderWriterLockSlim m_readerWriterLockSlim = new ReaderWriterLockSlim();

        /// <summary>
        /// Pass -1 for a package without a stored id; a loaded id raises the shared counter so
        /// later allocations do not reuse it.
        /// </summary>
        public AdPackage(int i_adDomainBusinessPackageId, int i_adOutPackageId)
        {
            m_adDomainBusinessPackageId = i_adDomainBusinessPackageId;
            m_adOutPackageId = i_adOutPackageId;
            m_lastAdDomainBusinessPackageId = Math.Max(m_lastAdDomainBusinessPackageId, i_adDomainBusinessPackageId);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown station id rather than returning null.
        /// </summary>
        public AdPackageStation getAdPackageStation(int i_adOutPackageStationId)
        {
            return m_adStationMap[i_adOutPackageStationId];
        }

        public bool packageDateModified
        {
            get
            {
                return m_packageDateModified;
            }
            set
            {
                m_packageDateModified = value;
            }
        }

        public bool packageContentModified
        {
            get
            {
                return m_packageContentModified;
            }
            set
            {
                m_packageContentModified = value;
            }
        }

        /// <summary>
        /// Rows whose content id is DBNull are ignored entirely, package name and dates included.
        /// Every other row overwrites the name and dates, so the last row read wins.
        /// </summary>
        public void populatePackageContentRow(DataRow i_row)
        {
            if (i_row["ad_out_package_content_id"] is System.DBNull)
                return;

            m_packageName = (string)i_row["package_name"];
            // Dates are kept as short date strings in the current culture;
            // updateAdGlobalAndAdInTables compares the XML startDate and endDate text against
            // these strings.
            m_startDate = ((DateTime)i_row["start_date"]).ToShortDateString();
            m_endDate = ((DateTime)i_row["end_date"]).ToShortDateString();

            int adOutPackageContentId = (int)i_row["ad_out_package_content_id"];
            // The factory reads ad_package_content_id from the same row; an existing content is
            // reused and only its fields are refreshed.
            AdPackageContent adPackageContent = m_adContentMap.GetOrAdd(adOutPackageContentId, (i) => new AdPackageContent((int)i_row["ad_package_content_id"], m_adOutPackageId, adOutPackageContentId));
            adPackageContent.populatePackageContentRow(i_row);
        }

        /// <summary>
        /// Ignores rows whose station id is DBNull; otherwise creates or reuses the station, fills
        /// its schedule and target, and records the target station id for GetBusinessAds filtering.
        /// </summary>
        public void populatePackageStationRow(DataRow i_row)
        {
            if (i_row["ad_out_package_station_id"] is System.DBNull)
                return;

            int adOutPackageStationId = (int)i_row["ad_out_package_station_id"];
            AdPackageStation adPackageStation = m_adStationMap.GetOrAdd(adOutPackageStationId, (i) => new AdPackageStation((int)i_row["ad_package_station_id"], adOutPackageStationId));
            adPackageStation.populatePackageStationRow(i_row);
            m_stations[adPackageStation.stationId] = true;
        }

        /// <summary>
        /// Holds the write lock for the whole merge and releases it in finally even when something
        /// throws; SQL appended before a failure stays in i_sqlStatment. The package element needs
        /// Contents and Stations children, or SelectSingleNode returns null and the ChildNodes
        /// access throws.
        /// </summary>
        public void updateAdGlobalAndAdInTables(ConcurrentDictionary<int, Business> i_adInMap, string i_fromSubdomain, int i_fromBusinessId, int i_adOutPackageId, XmlElement i_xmlAdOutPackage, ref string i_sqlStatment, int i_adDomainBusinessId)
        {
            m_readerWriterLockSlim.EnterWriteLock();
            try
            {
                // For a package, changeType 3 marks it as newly added; the flag is only passed on
                // to the receiving business, while INSERT versus UPDATE depends on the stored id.
                bool packageAdded = i_xmlAdOutPackage.GetAttribute("changeType") == "3";
                string packageName = i_xmlAdOutPackage.GetAttribute("name");
                string startDate = i_xmlAdOutPackage.GetAttribute("startDate");
                string endDate = i_xmlAdOutPackage.GetAttribute("endDate");

                bool packageAddedDB;
                m_packageDateModified = false;
                m_packageContentModified = false;
                // Example: with the counter at 41 after loading, a new package gets id 42 and one
                // INSERT. packageAddedDB is then true, so new contents below leave the
                // content-modified flag unset.
                if (m_adDomainBusinessPackageId == -1)
                {
                    packageAddedDB = true;
                    m_adDomainBusinessPackageId = Interlocked.Increment(ref m_lastAdDomainBusinessPackageId);
                    i_sqlStatment += string.Format("INSERT INTO ad_domain_business_packages (ad_domain_business_package_id, ad_domain_business_id, ad_out_package_id, package_name, start_date, end_date) VALUES ({0}, {1}, {2}, '{3}', '{4}', '{5}');\n",
                        m_adDomainBusinessPackageId, i_adDomainBusinessId, i_adOutPackageId, packageName.Replace("'", "''"), startDate.Replace("'", "''"), endDate.Replace("'", "''"));
                }
                else // m_adDomainBusinessPackageId != -1
                {
                    packageAddedDB = false;
                    if (packageName != m_packageName)
                    {
                        i_sqlStatment += string.Format("UPDATE ad_domain_business_packages SET package_name='{0}' WHERE ad_domain_business_package_id={1};\n",
                            packageName.Replace("'", "''"), m_adDomainBusinessPackageId);
                    }

                    // Only a date change sets packageDateModified; a name change produces SQL but
                    // no flag.
                    if (startDate != m_startDate || endDate != m_endDate)
                    {
                        m_packageDateModified = true;
                        i_sqlStatment += string.Format("UPDATE ad_domain_business_packages SET start_date='{0}', end_date='{1}' WHERE ad_domain_business_package_id={2};\n",
                            startDate.Replace("'", "''"), endDate.Replace("'", "''"), m_adDomainBusinessPackageId);
                    }
                }

                // The XML values become the comparison base for the next update whether or not SQL
                // was emitted.
                m_packageName = packageName;
                m_startDate = startDate;
                m_endDate = endDate;

                XmlNodeList xmlNodes = i_xmlAdOutPackage.SelectSingleNode("Contents").ChildNodes;
                foreach (XmlElement xmlAdPackageContent in xmlNodes)
                {
                    int adOutPackageContentId = Convert.ToInt32(xmlAdPackageContent.GetAttribute("id"));
                    AdPackageContent adPackageContent;
                    // The lock keeps the existence check, creation and read as one step on this
                    // map. New contents start at id -1, so their updateGlobalTables emits an
                    // INSERT; in an already stored package such an addition also marks the
                    // contents as modified.
                    lock (m_adContentMap)
                    {
                        if (!m_adContentMap.ContainsKey(adOutPackageContentId))
                        {
                            if (!packageAddedDB)
                            {
                                m_packageContentModified = true;
                            }
                            m_adContentMap[adOutPackageContentId] = new AdPackageContent(-1, m_adOutPackageId, adOutPackageContentId);
                        }
                        adPackageContent = m_adContentMap[adOutPackageContentId];
                    }
                    // The content itself may set m_packageContentModified when its duration or
                    // reparations per hour change.
                    adPackageContent.updateGlobalTables(xmlAdPackageContent, ref i_sqlStatment, m_adDomainBusinessPackageId, ref m_packageContentModified);
                }

                xmlNodes = i_xmlAdOutPackage.SelectSingleNode("Stations").ChildNodes;
                foreach (XmlElement xmlAdPackageStation in xmlNodes)
                {
                    int adOutPackageStationId = Convert.ToInt32(xmlAdPackageStation.GetAttribute("id"));
                    bool stationAdded = xmlAdPackageStation.GetAttribute("changeType") == "3";
                    // A station not seen before starts at id -1 and is inserted by
                    // updateGlobalTables; its target business and station come from the XML.
                    AdPackageStation adPackageStation = m_adStationMap.GetOrAdd(adOutPackageStationId, (i) => new AdPackageStation(-1, i));
                    int toBusinessId = Convert.ToInt32(xmlAdPackageStation.GetAttribute("businessId"));
                    int toStationId = Convert.ToInt32(xmlAdPackageStation.GetAttribute("stationId"));
                    adPackageStation.updateGlobalTables(xmlAdPackageStation, ref i_sqlStatment, m_adDomainBusinessPackageId, toBusinessId, toStationId);
                    // The new target joins the set, and an earlier target of a retargeted station
                    // stays in it too.
                    m_stations[toStationId] = true;

                    // Creates the receiving business on demand in the shared map and passes it the
                    // sender's domain, business, package and station ids with both added flags.
                    Business inBusiness = i_adInMap.GetOrAdd(toBusinessId, (i) => new Business(i));
                    // Keeps the last two dot-separated labels: for "a.b.example.com" the result is
                    // "example.com"; with a single dot, as in "example.com", the inner search
                    // returns -1 and the whole string is kept.
                    string fromDomain = i_fromSubdomain.Substring(i_fromSubdomain.LastIndexOf('.', i_fromSubdomain.LastIndexOf('.') - 1) + 1);
                    inBusiness.updateAdInTables(fromDomain, i_fromBusinessId, i_adOutPackageId, adOutPackageStationId, packageAdded, stationAdded);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                m_readerWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns null when a specific station (not -1) is asked for and no station of this
        /// package targets it. Otherwise it returns a Package element with its non-deleted contents
        /// and the stations aimed at i_businessId. Runs under the read lock, so several readers can
        /// build XML at once.
        /// </summary>
        public XmlElement GetBusinessAds(XmlDocument i_doc, AdInDomainBusinessPackage i_adInDomainBusinessPackage, int i_businessId, int i_stationId)
        {
            XmlElement package = null;

            m_readerWriterLockSlim.EnterReadLock();
            try
            {
                if (i_stationId == -1 || m_stations.ContainsKey(i_stationId))
                {
                    package = i_doc.CreateElement("Package");
                    package.SetAttribute("id", m_adOutPackageId.ToString());
                    package.SetAttribute("name", m_packageName);
                    package.SetAttribute("startDate", m_startDate);
                    package.SetAttribute("endDate", m_endDate);

                    XmlElement contents = i_doc.CreateElement("Contents");
                    package.AppendChild(contents);
                    // Content ids come from the map keys because the content element carries no
                    // id; deleted contents return null and are left out.
                    foreach (int adOutPackageContentId in m_adContentMap.Keys)
                    {
                        AdPackageContent adPackageContent = m_adContentMap[adOutPackageContentId];
                        XmlElement content = adPackageContent.GetBusinessAds(i_doc);
                        if (content != null)
                        {
                            content.SetAttribute("id", adOutPackageContentId.ToString());
                            contents.AppendChild(content);
                        }
                    }

                    XmlElement stations = i_doc.CreateElement("Stations");
                    package.AppendChild(stations);
                    foreach (int adOutPackageStationId in m_adStationMap.Keys)
                    {
                        AdPackageStation adPackageStation = m_adStationMap[adOutPackageStationId];
                        // Stations aimed at other businesses are skipped even though the package
                        // itself is listed.
                        if (adPackageStation.businessId != i_businessId)
                            continue;

                        if (i_stationId != -1 && adPackageStation.stationId != i_stationId)
                            continue;

                        // With a specific station, the receiving side must hold a record for this
                        // package station with status 1; a missing record or other status hides
                        // it. With -1 this check is skipped and i_adInDomainBusinessPackage is
                        // never read.
                        if (i_stationId != -1)
                        {
                            AdInDomainBusinessPackageStation adInDomainBusinessPackageStation = i_adInDomainBusinessPackage.getAdInPackageStation(adOutPackageStationId);
                            if (adInDomainBusinessPackageStation == null)
                                continue;
                            if (adInDomainBusinessPackageStation.status != 1)
                                continue;
                        }
                        XmlElement station = adPackageStation.getStation(i_doc);
                        stations.AppendChild(station);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                m_readerWriterLockSlim.ExitReadLock();
            }
            return package;
        }

        /// <summary>
        /// Looks up by the key of m_adContentMap, the ad_out_package_content_id; an unknown key
        /// throws KeyNotFoundException.
        /// </summary>
        public AdPackageContent getAdPackageContent(int i_adPackageContentId)
        {
            return m_adContentMap[i_adPackageContentId];
        }
    }

    /// <summary>
    /// One content item of a package: name, duration, reparations per hour, optional resource and
    /// player data ids, and a deleted flag.
    /// </summary>
    public class AdPackageContent
    {
        /// <summary>
        /// Shared highest content id seen, advanced like the package counter in AdPackage.
        /// </summary>
        static private int m_lastAdDomainBusinessPackageContentId = -1;
        private int m_adDomainBusinessPackageContentId;
        private int m_adOutPackageId;
        private int m_adOutPackageContentId;
        private string m_name;
        private double m_duration;
        private int m_reparationsPerHour;
        private int m_resourceId;
        private int m_playerDataId;
        /// <summary>
        /// Deleted contents stay in the package map with this flag set; GetBusinessAds leaves them
        /// out.
        /// </summary>
        private bool m_packageContentDeleted = false;

        public AdPackageContent(int i_adDomainBusinessPackageContentId, int i_adOutPackageId, int i_adOutPackageContentId)
        {
            m_adDomainBusinessPackageContentId = i_adDomainBusinessPackageContentId;
            m_adOutPackageId = i_adOutPackageId;
            m_adOutPackageContentId = i_adOutPackageContentId;
            m_lastAdDomainBusinessPackageContentId = Math.Max(m_lastAdDomainBusinessPackageContentId, i_adDomainBusinessPackageContentId);
        }

        /// <summary>
        /// content_deleted and the two optional ids accept DBNull, mapped to false and -1; the
        /// other columns must hold values of the cast types or the casts throw.
        /// </summary>
        public void populatePackageContentRow(DataRow i_row)
        {
            m_packageContentDeleted = i_row["content_deleted"] is System.DBNull ? false : (bool)i_row["content_deleted"];
            m_name = (string)i_row["content_name"];
            m_duration = Convert.ToDouble(i_row["duration"]);
            m_reparationsPerHour = (int)i_row["reparations_per_hour"];
            m_resourceId = i_row["resource_id"] is System.DBNull ? -1 : (int)i_row["resource_id"];
            m_playerDataId = i_row["player_data_id"] is System.DBNull ? -1 : (int)i_row["player_data_id"];
        }

        /// <summary>
        /// Empty resourceId or playerDataId attributes become -1, which is also what the SQL
        /// stores. Duration is parsed and written with the invariant culture, so 12.5 keeps its dot
        /// whatever the machine culture.
        /// </summary>
        public void updateGlobalTables(XmlElement i_xmlContent, ref string i_sqlStatment, int i_adDomainBusinessPackageId, ref bool i_packageContentModified)
        {
            // For a content, changeType 3 is stored as the deleted flag.
            bool packageContentDeleted = i_xmlContent.GetAttribute("changeType") == "3";
            string name = i_xmlContent.GetAttribute("name");
            int resourceId = i_xmlContent.GetAttribute("resourceId") != "" ? Convert.ToInt32(i_xmlContent.GetAttribute("resourceId")) : -1;
            int playerDataId = i_xmlContent.GetAttribute("playerDataId") != "" ? Convert.ToInt32(i_xmlContent.GetAttribute("playerDataId")) : -1;
            double duration = Convert.ToDouble(i_xmlContent.GetAttribute("duration"), CultureInfo.InvariantCulture);
            int reparationsPerHour = Convert.ToInt32(i_xmlContent.GetAttribute("reparationsPerHour"));

            // Only a content at id -1 is inserted; the INSERT writes TRUE or FALSE, while the
            // later UPDATE writes the quoted text of the bool.
            if (m_adDomainBusinessPackageContentId == -1)
            {
                m_adDomainBusinessPackageContentId = Interlocked.Increment(ref m_lastAdDomainBusinessPackageContentId);
                i_sqlStatment += string.Format("INSERT INTO ad_domain_business_package_contents (ad_package_content_id, ad_domain_business_package_id, ad_out_package_content_id, content_name, duration, reparations_per_hour, content_deleted, resource_id, player_data_id) VALUES ({0}, {1}, {2}, '{3}', {4}, {5}, {6}, {7}, {8});\n",
                    m_adDomainBusinessPackageContentId, i_adDomainBusinessPackageId, m_adOutPackageContentId, name.Replace("'", "''"), duration.ToString(CultureInfo.InvariantCulture), reparationsPerHour, packageContentDeleted ? "TRUE" : "FALSE", resourceId, playerDataId);
            }
            else // m_adDomainBusinessPackageContentId != -1
            {
                if (packageContentDeleted != m_packageContentDeleted)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_contents SET content_deleted='{0}' WHERE ad_package_content_id={1};\n", packageContentDeleted, m_adDomainBusinessPackageContentId);
                }

                if (name != m_name)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_contents SET content_name='{0}' WHERE ad_package_content_id={1};\n", name.Replace("'", "''"), m_adDomainBusinessPackageContentId);
                }

                // Only duration or reparations per hour changes raise the caller's
                // content-modified flag; name, deletion and id changes produce SQL alone.
                if (m_duration != duration || m_reparationsPerHour != reparationsPerHour)
                {
                    i_packageContentModified = true;
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_contents SET duration={0}, reparations_per_hour={1} WHERE ad_package_content_id={2};\n", duration.ToString(CultureInfo.InvariantCulture), reparationsPerHour, m_adDomainBusinessPackageContentId);
                }

                if (m_resourceId != resourceId || m_playerDataId != playerDataId)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_contents SET resource_id={0}, player_data_id={1} WHERE ad_package_content_id={2};\n", resourceId, playerDataId, m_adDomainBusinessPackageContentId);
                }
            }
            // The new values replace the old after comparison so the next call compares against
            // them.
            m_packageContentDeleted = packageContentDeleted;
            m_name = name;
            m_resourceId = resourceId;
            m_playerDataId = playerDataId;
            m_duration = duration;
            m_reparationsPerHour = reparationsPerHour;
        }

        public int package
        {
            get
            {
                return m_adOutPackageId;
            }
        }

        public int adPackageContentId
        {
            get
            {
                return m_adDomainBusinessPackageContentId;
            }
        }

        /// <summary>
        /// Returns null for a deleted content and omits optional ids equal to -1; the caller adds
        /// the id attribute.
        /// </summary>
        public XmlElement GetBusinessAds(XmlDocument i_doc)
        {
            if (m_packageContentDeleted)
                return null;

            XmlElement content = i_doc.CreateElement("Content");
            content.SetAttribute("name", m_name);
            content.SetAttribute("duration", m_duration.ToString(CultureInfo.InvariantCulture));
            content.SetAttribute("reparationsPerHour", m_reparationsPerHour.ToString());
            if (m_resourceId != -1)
            {
                content.SetAttribute("resourceId", m_resourceId.ToString());
            }
            if (m_playerDataId != -1)
            {
                content.SetAttribute("playerDataId", m_playerDataId.ToString());
            }
            return content;
        }
    }

    /// <summary>
    /// Schedule and target of one package station: days mask, start and end hour, and the business
    /// and station it is sent to.
    /// </summary>
    public class AdPackageStation
    {
        /// <summary>
        /// Shared highest station id seen; stations created with -1 take the next value through
        /// Interlocked.Increment.
        /// </summary>
        static private int m_lastAdDomainBusinessPackageStationId = -1;

        private int m_adDomainBusinessPackageStationId;
        private int m_adOutPackageStationId;
        /// <summary>
        /// Both stay -1 until a row or an XML update sets them; GetBusinessAds filters on these
        /// values.
        /// </summary>
        private int m_adOutBusinessId = -1;
        private int m_adOutStationId = -1;
        private int m_daysMask = 0;
        private int m_hourStart = 0;
        private int m_hourEnd = 0;
        /// <summary>
        /// Set by updateGlobalTables when the schedule changes; callers can clear it through the
        /// setter.
        /// </summary>
        private bool m_packageStationModified = false;

        public AdPackageStation(int i_adDomainBusinessPackageStationId, int i_adOutPackageStationId)
        {
            m_adDomainBusinessPackageStationId = i_adDomainBusinessPackageStationId;
            m_adOutPackageStationId = i_adOutPackageStationId;
            m_lastAdDomainBusinessPackageStationId = Math.Max(m_lastAdDomainBusinessPackageStationId, i_adDomainBusinessPackageStationId);
        }

        public int businessId
        {
            get
            {
                return m_adOutBusinessId;
            }
        }

        public int stationId
        {
            get
            {
                return m_adOutStationId;
            }
        }

        public bool packageStationModified
        {
            get
            {
                return m_packageStationModified;
            }
            set
            {
                m_packageStationModified = value;
            }
        }

        public void populatePackageStationRow(DataRow i_row)
        {
            // Locks the instance while the five columns are copied in.
            lock (this)
            {
                m_daysMask = (int)i_row["days_mask"];
                m_hourStart = (int)i_row["hour_start"];
                m_hourEnd = (int)i_row["hour_end"];
                m_adOutBusinessId = (int)i_row["to_business_id"];
                m_adOutStationId = (int)i_row["to_station_id"];
            }
        }

        /// <summary>
        /// Target ids arrive as parameters, while the three schedule attributes are read here and
        /// must parse as integers.
        /// </summary>
        public void updateGlobalTables(XmlElement i_xmlAdOutPackageStation, ref string i_sqlStatment, int i_adDomainBusinessPackageId, int i_toBusinessId, int i_toStationId)
        {
            int daysMask = Convert.ToInt32(i_xmlAdOutPackageStation.GetAttribute("daysMask"));
            int hourStart = Convert.ToInt32(i_xmlAdOutPackageStation.GetAttribute("hourStart"));
            int hourEnd = Convert.ToInt32(i_xmlAdOutPackageStation.GetAttribute("hourEnd"));
            if (m_adDomainBusinessPackageStationId == -1)
            {
                m_adDomainBusinessPackageStationId = Interlocked.Increment(ref m_lastAdDomainBusinessPackageStationId);
                i_sqlStatment += string.Format("INSERT INTO ad_domain_business_package_stations (ad_package_station_id, ad_domain_business_package_id, ad_out_package_station_id, days_mask, hour_start, hour_end, to_business_id, to_station_id) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7});\n",
                    m_adDomainBusinessPackageStationId, i_adDomainBusinessPackageId, m_adOutPackageStationId, daysMask, hourStart, hourEnd, i_toBusinessId, i_toStationId);
            }
            else // m_adDomainBusinessPackageStationId != -1
            {
                // Example: stored mask 127 with hours 8 to 20 and incoming 127 with 8 to 22
                // appends one schedule UPDATE and sets the modified flag; a retarget alone appends
                // only the second UPDATE.
                if (daysMask != m_daysMask || hourStart != m_hourStart || hourEnd != m_hourEnd)
                {
                    m_packageStationModified = true;
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_stations SET days_mask={0}, hour_start={1}, hour_end={2} WHERE ad_package_station_id={3};\n", daysMask, hourStart, hourEnd, m_adDomainBusinessPackageStationId);
                }
                if (i_toBusinessId != m_adOutBusinessId || i_toStationId != m_adOutStationId)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_package_stations SET to_business_id={0}, to_station_id={1} WHERE ad_package_station_id={2};\n", i_toBusinessId, i_toStationId, m_adDomainBusinessPackageStationId);
                }
            }
            // Stored after comparison so the next call compares against these values.
            m_adOutBusinessId = i_toBusinessId;
            m_adOutStationId = i_toStationId;
            m_daysMask = daysMask;
            m_hourStart = hourStart;
            m_hourEnd = hourEnd;
        }

        /// <summary>
        /// Writes the package station id and target station; the target business id is not
        /// included.
        /// </summary>
        public XmlElement getStation(XmlDocument i_doc)
        {
            XmlElement station = i_doc.CreateElement("Station");
            station.SetAttribute("packageStationId", m_adOutPackageStationId.ToString());
            station.SetAttribute("toStationId", m_adOutStationId.ToString());
            station.SetAttribute("daysMask", m_daysMask.ToString());
            station.SetAttribute("hourStart", m_hourStart.ToString());
            station.SetAttribute("hourEnd", m_hourEnd.ToString());
            return station;
        }
    }
}
