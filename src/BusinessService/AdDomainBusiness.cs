namespace BusinessService
{
    using System;
    using System.Data;
    using System.Collections.Concurrent;
    using System.Xml;

    /// <summary>
    /// Holds one outside business within a domain: its packages, keyed by outside package id, and
    /// its stations, keyed by outside station id. The populate methods keep the business_name of
    /// the latest row and pass each row down to an AdPackage or AdDomainBusinessStation created the
    /// first time its id appears. The update methods take ids from per-class static counters for
    /// entries still marked -1, append INSERT or UPDATE text to the caller's ref string, and then
    /// recurse into packages or stations. The same string therefore gathers the SQL of the whole
    /// tree in parent-before-child order. AdDomainBusinessStation stores a station's name, writes
    /// its own SQL and renders it as a Station element.
    /// </summary>
    public class AdDomainBusiness
    {
        /// <summary>
        /// -1 until this business has a row in ad_domain_businesses.
        /// </summary>
        private int m_adDomainBusinessId;
        private string m_businessName;
        private ConcurrentDictionary<int, AdPackage> m_adPackageMap = new ConcurrentDictionary<int, AdPackage>();
        private ConcurrentDictionary<int, AdDomainBusinessStation> m_adDomainBusinessStationMap = new ConcurrentDictionary<int, AdDomainBusinessStation>();

        // Id counters
        static private int m_lastAdDomainBusinessId = -1;

        public AdDomainBusiness(int i_adDomainBusinessId)
        {
            m_adDomainBusinessId = i_adDomainBusinessId;

            // Keeps the shared counter at or above every loaded id, so that later allocations do
            // not reuse one.
            m_lastAdDomainBusinessId = Math.Max(m_lastAdDomainBusinessId, i_adDomainBusinessId);
        }

        public string name { get { return m_businessName; } set { m_businessName = value; } }

        public void populatePackageContentRow(DataRow i_row)
        {
            if (i_row["ad_out_package_id"] is DBNull) return;
            int adOutPackageId = (int)i_row["ad_out_package_id"];
            // ad_domain_business_package_id is read only when the package is first created from a
            // row.
            AdPackage adPackage = m_adPackageMap.GetOrAdd(adOutPackageId, (i) => new AdPackage((int)i_row["ad_domain_business_package_id"], adOutPackageId));
            adPackage.populatePackageContentRow(i_row);
        }

        public void populatePackageStationRow(DataRow i_row)
        {
            if (i_row["ad_out_package_id"] is DBNull) return;
            // Package-station rows carry the business name and overwrite it, while package-content
            // rows leave it as it is.
            m_businessName = (string)i_row["business_name"];
            int adOutPackageId = (int)i_row["ad_out_package_id"];
            AdPackage adPackage = m_adPackageMap.GetOrAdd(adOutPackageId, (i) => new AdPackage((int)i_row["ad_domain_business_package_id"], adOutPackageId));
            adPackage.populatePackageStationRow(i_row);
        }

        public void populateBusinessStationRow(DataRow i_row)
        {
            // Rows without an outside station are ignored before any column is cast.
            if (i_row["ad_out_station_id"] is DBNull) return;
            m_businessName = (string)i_row["business_name"];
            int adOutStationId = (int)i_row["ad_out_station_id"];
            AdDomainBusinessStation adStation = m_adDomainBusinessStationMap.GetOrAdd(adOutStationId, (i) => new AdDomainBusinessStation((int)i_row["ad_domain_business_station_id"], adOutStationId));
            adStation.populateBusinessStationRow(i_row);
        }

        public void updateAdGlobalAndAdInTables(ConcurrentDictionary<int, Business> i_adInMap, string i_fromSubdomain, int i_fromBusinessId, XmlElement i_xmlBusiness, ref string i_sqlStatment, int i_adDomainId)
        {
            // A missing name attribute comes back as an empty string.
            string businessName = i_xmlBusiness.GetAttribute("name");
            // A new business gets an INSERT with the XML name. An existing one gets an UPDATE only
            // when that name is non-empty and differs from the cached one.
            if (m_adDomainBusinessId == -1)
            {
                m_adDomainBusinessId = m_lastAdDomainBusinessId = m_lastAdDomainBusinessId + 1;
                i_sqlStatment += string.Format("INSERT INTO ad_domain_businesses (ad_domain_business_id, ad_domain_id, ad_out_business_id, business_name) VALUES ({0}, {1}, {2}, '{3}');\n", m_adDomainBusinessId, i_adDomainId, i_fromBusinessId, AdSqlText.Escape(businessName));
            }
            else
            {
                if (businessName != "" && businessName != m_businessName)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_businesses SET business_name='{0}' WHERE ad_domain_business_id={1};\n", AdSqlText.Escape(businessName), m_adDomainBusinessId);
                }
            }
            // The cached name is set even when it is empty, so the next comparison is made against
            // that value.
            m_businessName = businessName;

            // Each child element is taken as a package and must carry a numeric id attribute.
            foreach (XmlElement xmlPackage in i_xmlBusiness.ChildNodes)
            {
                int adOutPackageId = Convert.ToInt32(xmlPackage.GetAttribute("id"));
                // Packages seen only in the XML start at -1, so AdPackage can allocate their ids.
                AdPackage adPackage = m_adPackageMap.GetOrAdd(adOutPackageId, (i) => new AdPackage(-1, adOutPackageId));
                adPackage.updateAdGlobalAndAdInTables(i_adInMap, i_fromSubdomain, i_fromBusinessId, adOutPackageId, xmlPackage, ref i_sqlStatment, m_adDomainBusinessId);
            }
        }

        /// <summary>
        /// Unlike updateAdGlobalAndAdInTables, an existing business's name is never updated here.
        /// i_businessName is only used in the INSERT for a new business.
        /// </summary>
        public void updateGlobalStations(int i_fromBusinessId, string i_businessName, int i_stationId, string i_stationName, ref string i_sqlStatment, int i_adDomainId)
        {
            if (m_adDomainBusinessId == -1)
            {
                m_adDomainBusinessId = m_lastAdDomainBusinessId = m_lastAdDomainBusinessId + 1;
                i_sqlStatment += string.Format("INSERT INTO ad_domain_businesses (ad_domain_business_id, ad_domain_id, ad_out_business_id, business_name) VALUES ({0}, {1}, {2}, '{3}');\n", m_adDomainBusinessId, i_adDomainId, i_fromBusinessId, AdSqlText.Escape(i_businessName));
            }

            // The business INSERT above comes first, so m_adDomainBusinessId is already set when
            // the station INSERT uses it.
            AdDomainBusinessStation adStation = m_adDomainBusinessStationMap.GetOrAdd(i_stationId, (i) => new AdDomainBusinessStation(-1, i_stationId));
            adStation.updateGlobalStations(i_stationId, i_stationName, ref i_sqlStatment, m_adDomainBusinessId);
        }

        public AdPackage getAdPackage(int i_packageId)
        {
            AdPackage adPackage = null;
            m_adPackageMap.TryGetValue(i_packageId, out adPackage);
            return adPackage;
        }

        public AdDomainBusinessStation getAdDomainBusinessStation(int i_stationId)
        {
            AdDomainBusinessStation adDomainBusinessStation = null;
            m_adDomainBusinessStationMap.TryGetValue(i_stationId, out adDomainBusinessStation);
            return adDomainBusinessStation;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown package, while getAdPackage
        /// returns null.
        /// </summary>
        public AdPackageContent getAdPackageContent(int i_packageId, int i_adPackageContentId)
        {
            AdPackage adPackage = m_adPackageMap[i_packageId];
            return adPackage.getAdPackageContent(i_adPackageContentId);
        }

        public XmlElement getDomainBusinessStations(XmlDocument i_doc)
        {
            // An empty Stations element is returned when the business has no stations.
            XmlElement xmlStations = i_doc.CreateElement("Stations");

            foreach (AdDomainBusinessStation adStation in m_adDomainBusinessStationMap.Values)
            {
                XmlElement xmlStation = adStation.getXML(i_doc);
                xmlStations.AppendChild(xmlStation);
            }

            return xmlStations;
        }
    }

    public class AdDomainBusinessStation
    {
        private int m_adDomainBusinessStationId;
        private int m_adOutStationId;
        private string m_stationName;

        // Id counters
        static private int m_lastAdDomainBusinessStationId = -1;

        /// <summary>
        /// -1 marks a station with no ad_domain_business_stations row. As with the other classes,
        /// the static counter is raised to the largest loaded id.
        /// </summary>
        public AdDomainBusinessStation(int i_adDomainBusinessStationId, int i_adOutStationId)
        {
            m_adDomainBusinessStationId = i_adDomainBusinessStationId;
            m_adOutStationId = i_adOutStationId;

            m_lastAdDomainBusinessStationId = Math.Max(m_lastAdDomainBusinessStationId, i_adDomainBusinessStationId);
        }

        public void populateBusinessStationRow(DataRow i_row)
        {
            // The cast requires station_name to be non-null in the row.
            m_stationName = (string)i_row["station_name"];
        }

        public void updateGlobalStations(int i_stationId, string i_stationName, ref string i_sqlStatment, int i_adDomainBusinessId)
        {
            // A new station is inserted under the business id passed in; an existing one is
            // renamed only for a non-empty name that differs from the stored one.
            if (m_adDomainBusinessStationId == -1)
            {
                m_adDomainBusinessStationId = m_lastAdDomainBusinessStationId = m_lastAdDomainBusinessStationId + 1;
                i_sqlStatment += string.Format("INSERT INTO ad_domain_business_stations (ad_domain_business_station_id, ad_domain_business_id, ad_out_station_id, station_name) VALUES ({0}, {1}, {2}, '{3}');\n", m_adDomainBusinessStationId, i_adDomainBusinessId, i_stationId, AdSqlText.Escape(i_stationName));
            }
            else
            {
                if (i_stationName != "" && i_stationName != m_stationName)
                {
                    i_sqlStatment += string.Format("UPDATE ad_domain_business_stations SET station_name='{0}' WHERE ad_domain_business_station_id={1};\n", AdSqlText.Escape(i_stationName), m_adDomainBusinessStationId);
                }
            }
            // Stored even when empty, the same as the business name.
            m_stationName = i_stationName;
        }

        public XmlElement getXML(XmlDocument i_doc)
        {
            XmlElement xmlStation = i_doc.CreateElement("Station");
            // The id written out is the outside station id, not the ad_domain_business_station_id.
            xmlStation.SetAttribute("id", m_adOutStationId.ToString());
            xmlStation.SetAttribute("name", m_stationName);
            return xmlStation;
        }

        public string stationName { get { return m_stationName; } }
    }
}
