/*
 * Holds one business's in-memory advertising state and turns it into database writes and XML
 * replies. Three concurrent maps hold the state: ad-in domains, stations and ad-out businesses.
 * Row-loading and update calls fill the maps, creating entries on first use. The database overload
 * of updateAdInTables reloads stations and ad rates under the business writer lock, then lets
 * every ad-in domain append SQL with shared id counters. getAdInPackages, commitAdInPackages and
 * GetBusinessAds read the maps to build or commit XML, matching domains by their last two
 * dot-separated labels.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Xml;
using System.Security.Cryptography;

namespace BusinessService
{
    public class Business
    {
        private int m_businessId;
        private string m_name;
        /// <summary>
        /// Stays -1 until a caller sets resellerId.
        /// </summary>
        private int m_resellerId = -1;
        /// <summary>
        /// getAdInPackages, commitAdInPackages and GetBusinessAds look entries up by the last two
        /// dot-separated labels of a domain, so an entry is only found if it was stored under that
        /// form.
        /// </summary>
        ConcurrentDictionary<string, AdInDomain> m_adInDomainMap = new ConcurrentDictionary<string, AdInDomain>();
        /// <summary>
        /// Filled and refreshed by the database overload of updateAdInTables; this class never
        /// removes entries.
        /// </summary>
        ConcurrentDictionary<int, Station> m_stationMap = new ConcurrentDictionary<int, Station>();
        /// <summary>
        /// Keyed by a business id: populateAdOutRow uses the row's business_id column, while
        /// updateAdOut uses this business's own id.
        /// </summary>
        ConcurrentDictionary<int, AdOutBusiness> m_adOutBusinessMap = new ConcurrentDictionary<int, AdOutBusiness>();

        public Business(int i_businessId)
        {
            m_businessId = i_businessId;
        }
        public int businessId
        {
            get { return m_businessId; }
        }
        public int resellerId
        {
            get { return m_resellerId; }
            set { m_resellerId = value; }
        }
        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public void populateAdInRow(DataRow i_row)
        {
            string adOutDomain = (string)i_row["ad_out_domain"];
            // The factory runs only for a domain not yet in the map, so ad_in_domain_id comes from
            // the first row seen for that domain; later rows go to the existing entry.
            AdInDomain adInDomain = m_adInDomainMap.GetOrAdd(adOutDomain, (string i) => new AdInDomain(m_businessId, (int)i_row["ad_in_domain_id"], adOutDomain));
            adInDomain.populateAdInRow(i_row);
        }
        public void populateAdOutRow(DataRow i_row)
        {
            int businessId = (int)i_row["business_id"];
            AdOutBusiness adOutBusiness = m_adOutBusinessMap.GetOrAdd(businessId, (int i) => new AdOutBusiness(businessId));
            adOutBusiness.populateAdOutRow(i_row);
        }
        public void updateAdInTables(string i_fromDomain, int i_fromBusinessId, int i_fromPackageId, int i_adOutPackageStationId, bool i_packageDeleted, bool i_packageStationDeleted)
        {
            // A domain that was never loaded from rows gets -1 as its ad-in domain id.
            AdInDomain adInDomain = m_adInDomainMap.GetOrAdd(i_fromDomain, (string i) => new AdInDomain(m_businessId, -1, i_fromDomain));
            adInDomain.updateAdInTables(i_fromBusinessId, i_fromPackageId, i_adOutPackageStationId, i_packageDeleted, i_packageStationDeleted);
        }
        public void updateAdOut(XmlElement i_xmlAdOutBusiness, ref string i_sqlStatment2)
        {
            AdOutBusiness adOutBusiness = m_adOutBusinessMap.GetOrAdd(m_businessId, (int i) => new AdOutBusiness(m_businessId));
            adOutBusiness.updateAdOut(i_xmlAdOutBusiness, ref i_sqlStatment2);
        }
        /// <summary>
        /// Runs in one transaction: it loads ad rates, refreshes stations from station ads, then
        /// writes every domain's pending ad-in SQL and the advanced id counters to globals. It
        /// returns false after logging and rolling back on any exception.
        /// </summary>
        public bool updateAdInTables(TransactionManager i_transactionManager, Npgsql.NpgsqlConnection i_connection)
        {
            bool returnValue = true;
            // The lock is taken before the transaction and released in finally, so it is freed on
            // success, on failure and when BeginTransaction itself throws.
            i_transactionManager.LockBusinessWriter(m_businessId);
            Npgsql.NpgsqlTransaction transaction = null;
            try
            {
                transaction = i_connection.BeginTransaction();
                ConcurrentDictionary<int, AdRate> adRateMap = new ConcurrentDictionary<int, AdRate>();
                // Rows with change_type 3 are excluded here and in the station query; rows with a
                // null ad_rate_map are skipped below, so stations that point at them get a null
                // rate.
                string adRatesSql = string.Format("SELECT * FROM ad_rates WHERE business_id={0} AND change_type!=3", m_businessId);
                DataSet adRatesDataSet = i_transactionManager.GetData(adRatesSql, i_connection, transaction);
                foreach (DataRow row in adRatesDataSet.Tables[0].Rows)
                {
                    if (!(row["ad_rate_map"] is System.DBNull))
                    {
                        int adRateId = (int)row["ad_rate_id"];
                        adRateMap[adRateId] = new AdRate(row);
                    }
                }
                string stationAdsSql = string.Format("SELECT * FROM station_ads AS a1 \r\n                    INNER JOIN branch_stations AS a2\r\n                    ON a1.business_id=a2.business_id AND a1.branch_station_id=a2.branch_station_id\r\n                    WHERE a1.business_id={0}\r\n                      AND a1.change_type!=3 AND a2.change_type!=3 AND advertising_network!=0", m_businessId);
                DataSet stationAdsDataSet = i_transactionManager.GetData(stationAdsSql, i_connection, transaction);
                foreach (DataRow row in stationAdsDataSet.Tables[0].Rows)
                {
                    int stationId = (int)row["branch_station_id"];
                    AdRate adRate = null;
                    if (!(row["ad_rate_id"] is DBNull))
                    {
                        int adRateId = (int)row["ad_rate_id"];
                        // An id missing from adRateMap leaves adRate null.
                        adRateMap.TryGetValue(adRateId, out adRate);
                    }
                    // GetOrAdd keeps a station that is already loaded; its rate and name are
                    // refreshed on every call.
                    Station station = m_stationMap.GetOrAdd(stationId, (int i) => new Station(m_businessId, stationId, adRate));
                    station.adRate = adRate;
                    station.name = (string)row["station_name"];
                }
                string globalsSql = string.Format("SELECT changelist_id, ad_in_domain_id, ad_in_domain_business_id, ad_in_domain_business_package_id, ad_in_domain_business_package_station_id FROM globals WHERE business_id={0}", m_businessId);
                DataSet globalsDataSet = i_transactionManager.GetData(globalsSql, i_connection, transaction);
                if (globalsDataSet.Tables[0].Rows.Count > 0)
                {
                    DataRow row = globalsDataSet.Tables[0].Rows[0];
                    // Example: a stored changelist_id of 41 tags this batch as 42. The id counters
                    // below are advanced by each buildStatment call and written back in the same
                    // transaction.
                    int changelistId = (int)row["changelist_id"] + 1;
                    int adInDomainId = (int)row["ad_in_domain_id"];
                    int adInBusinessId = (int)row["ad_in_domain_business_id"];
                    int adInPackageId = (int)row["ad_in_domain_business_package_id"];
                    int adInPackageStationId = (int)row["ad_in_domain_business_package_station_id"];
                    string adInSql = "";
                    foreach (AdInDomain adInDomain in m_adInDomainMap.Values)
                    {
                        // Each domain appends to the shared SQL string and advances the counters
                        // by ref, so the ids it hands out follow on from those of the domains
                        // before it.
                        adInDomain.buildStatment(ref adInSql, changelistId,
                            ref adInDomainId, ref adInBusinessId, ref adInPackageId, ref adInPackageStationId);
                    }
                    // When no domain produced SQL, globals is left unchanged.
                    if (adInSql != "")
                    {
                        i_transactionManager.GetData(adInSql, i_connection, transaction);
                        string globalsUpdateSql = string.Format("UPDATE globals SET changelist_id={0}, ad_in_domain_id={1}, ad_in_domain_business_id={2}, ad_in_domain_business_package_id={3}, ad_in_domain_business_package_station_id={4} WHERE business_id={5}",
                                        changelistId, adInDomainId, adInBusinessId, adInPackageId, adInPackageStationId, m_businessId);
                        i_transactionManager.GetData(globalsUpdateSql, i_connection, transaction);
                    }
                }
                // With no globals row for this business, only the refreshed stations in memory
                // change; nothing is written.
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The error is logged and reported through the return value, not rethrown.
                AdManager.instance.eventViewer.logException(e);
                if (transaction != null)
                    transaction.Rollback();
                returnValue = false;
            }
            finally
            {
                i_transactionManager.UnlockBusinessWriter(m_businessId);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns null when the subdomain is not in i_adDomainMap or its reduced domain has no
        /// ad-in entry, even if stations exist. Otherwise it returns the domain's XML with a
        /// Stations list added.
        /// </summary>
        public XmlElement getAdInPackages(ConcurrentDictionary<string, AdDomain> i_adDomainMap, XmlDocument i_doc, string i_subdomain)
        {
            AdDomain adDomain = null;
            if (!i_adDomainMap.TryGetValue(i_subdomain, out adDomain))
                   return null;

            // Keeps the last two labels: for "shop.ads.example.com", LastIndexOf('.') finds ".com"
            // and the search before it finds ".example", giving "example.com". A name with one
            // dot, such as "example.com", is kept whole because the inner search returns -1.
            string fromDomain = i_subdomain.Substring(i_subdomain.LastIndexOf('.', i_subdomain.LastIndexOf('.') - 1) + 1);
            AdInDomain adInDomain;
            if (!m_adInDomainMap.TryGetValue(fromDomain, out adInDomain))
                return null;
            XmlElement xmlBusiness = adInDomain.getAdInPackages(adDomain, i_doc);

            // The domain's element becomes the root when it returns one; otherwise a Business
            // element is created below, only once a station produces XML.
            if (xmlBusiness != null)
            {
                xmlBusiness.SetAttribute("name", m_name);
            }

            XmlElement xmlStations = null;
            foreach (int id in m_stationMap.Keys)
            {
                Station station = m_stationMap[id];
                XmlElement xmlStation = station.getXML(i_doc);
                if (xmlStation == null)
                    continue;
                if (xmlBusiness == null)
                {
                    xmlBusiness = i_doc.CreateElement("Business");
                    xmlBusiness.SetAttribute("id", m_businessId.ToString());
                    xmlBusiness.SetAttribute("name", m_name);
                }
                // One Stations element is created for the first station and reused for the rest.
                if (xmlStations == null)
                {
                    xmlStations = i_doc.CreateElement("Stations");
                    xmlBusiness.AppendChild(xmlStations);
                }
                xmlStations.AppendChild(xmlStation);
            }

            return xmlBusiness;
        }
        /// <summary>
        /// Does nothing if the reduced domain has no ad-in entry. Otherwise it commits the domain
        /// and then every station.
        /// </summary>
        public void commitAdInPackages(string i_subdomain)
        {
            string fromDomain = i_subdomain.Substring(i_subdomain.LastIndexOf('.', i_subdomain.LastIndexOf('.') - 1) + 1);
            AdInDomain adInDomain;
            if (!m_adInDomainMap.TryGetValue(fromDomain, out adInDomain))
                return;

            adInDomain.commitAdInPackages();
            foreach (int id in m_stationMap.Keys)
            {
                Station station = m_stationMap[id];
                station.commit();
            }
        }
        /// <summary>
        /// Builds a BusinessAds document for one station, or for the whole business when
        /// i_stationId is -1. A Domains element is always included, though it may end up empty.
        /// </summary>
        public XmlElement GetBusinessAds(ConcurrentDictionary<string, AdDomain> i_adDomainMap, int i_stationId)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xmlBusinessAds = doc.CreateElement("BusinessAds");
            // The whole-business view adds ad-out status for every ad-out business; the station
            // view instead adds that station's ad rate, if it has one.
            if (i_stationId == -1)
            {
                XmlElement xmlAdOutStatus = doc.CreateElement("AdOutStatus");
                xmlBusinessAds.AppendChild(xmlAdOutStatus);
                foreach (AdOutBusiness adOutBusiness in m_adOutBusinessMap.Values)
                {
                    XmlElement xmlAdOutBusiness = adOutBusiness.getAdOut(doc);
                    xmlAdOutStatus.AppendChild(xmlAdOutBusiness);
                }
            }
            XmlElement xmlDomains = doc.CreateElement("Domains");
            xmlBusinessAds.AppendChild(xmlDomains);

            if (i_stationId != -1)
            {
                Station station;
                if (m_stationMap.TryGetValue(i_stationId, out station))
                {
                    if (station.adRate != null)
                    {
                        XmlElement xmlAdRate = station.adRate.toXML(doc);
                        xmlBusinessAds.AppendChild(xmlAdRate);
                    }
                }
            }

            foreach (String domain in i_adDomainMap.Keys)
            {
                // The same last-two-labels reduction as in getAdInPackages.
                string fromDomain = domain.Substring(domain.LastIndexOf('.', domain.LastIndexOf('.') - 1) + 1);

                AdInDomain adInDomain = null;
                ConcurrentDictionary<int, AdInDomainBusiness> adInBusinessMap = null;
                if (m_adInDomainMap.TryGetValue(fromDomain, out adInDomain))
                {
                    adInBusinessMap = adInDomain.adInBusinessMap;
                }
                // Blocked domains are left out only in a station view; with -1 they are still
                // passed to AdDomain.
                if(i_stationId != -1 && adInDomain != null && adInDomain.blocked)
                {
                    continue;
                }
                AdDomain adDomain = i_adDomainMap[domain];
                // adInBusinessMap is null when this business has no ad-in entry for the domain;
                // AdDomain decides what to emit and may return null, in which case nothing is
                // appended.
                XmlElement xmlDomain = adDomain.GetBusinessAds(doc, m_businessId, adInBusinessMap, m_adOutBusinessMap, i_stationId); 
                if(xmlDomain != null)
                {
                    xmlDomains.AppendChild(xmlDomain);
                }
            }
            return xmlBusinessAds;
        }
    }
}
