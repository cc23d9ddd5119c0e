/*
 * Holds, for one outside subdomain, the businesses known under it and turns incoming XML or
 * station data into SQL text that adds what is missing. Database rows come in through the populate
 * methods, are sorted by ad_out_business_id, and are passed down to an AdDomainBusiness created
 * the first time that id appears. The update methods give every entry still marked -1 the next
 * value of a static counter and append INSERT statements to a string the caller owns and passes by
 * ref. GetBusinessAds reads the same map to build a Domain element for a requesting business.
 * Population has to run before any update, because the counters only learn of ids already stored
 * through the constructors it calls.
 */
namespace BusinessService
{
    using System;
    using System.Data;
    using System.Collections.Concurrent;
    using System.Xml;

    internal static class AdSqlText
    {
        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' SQL literal, for example
        /// O'Neil becomes O''Neil; null is passed back as null, which string.Format writes as empty
        /// text.
        /// </summary>
        public static string Escape(string i_text)
        {
            return i_text == null ? null : i_text.Replace("'", "''");
        }
    }

    public class AdDomain
    {
        // members
        private int m_adDomainId;
        private string m_subdomain;
        /// <summary>
        /// Keyed by the outside business id, not by the ad_domain_business_id that each entry
        /// stores.
        /// </summary>
        private ConcurrentDictionary<int, AdDomainBusiness> m_adDomainBusinessMap = new ConcurrentDictionary<int, AdDomainBusiness>();

        // Id counters
        static private int m_lastAdDomainId = -1;

        /// <summary>
        /// -1 marks a domain with no ad_domains row yet. Raising the shared counter to the largest
        /// id seen keeps new ids above the loaded ones: after loading ids 3 and 7 the counter is 7,
        /// so the next new domain gets 8.
        /// </summary>
        public AdDomain(int i_adDomainId, string i_subdomain)
        {
            m_adDomainId = i_adDomainId;
            m_subdomain = i_subdomain;
            m_lastAdDomainId = Math.Max(m_lastAdDomainId, i_adDomainId);
        }

        public void populatePackageContentRow(DataRow i_row)
        {
            // Rows without a business are skipped; this check comes first because the cast below
            // fails on DBNull.
            if (i_row["ad_out_business_id"] is DBNull) return;
            int adOutBusinessId = (int)i_row["ad_out_business_id"];
            // The factory only runs the first time an outside id is seen, so ad_domain_business_id
            // is read from the first row of each business and ignored in later rows.
            AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(adOutBusinessId, (i) => new AdDomainBusiness((int)i_row["ad_domain_business_id"]));
            adBusiness.populatePackageContentRow(i_row);
        }

        public void populatePackageStationRow(DataRow i_row)
        {
            if (i_row["ad_out_business_id"] is DBNull) return;
            int adOutBusinessId = (int)i_row["ad_out_business_id"];
            AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(adOutBusinessId, (i) => new AdDomainBusiness((int)i_row["ad_domain_business_id"]));
            adBusiness.populatePackageStationRow(i_row);
        }

        public void populateBusinessStationRow(DataRow i_row)
        {
            if (i_row["ad_out_business_id"] is DBNull) return;
            int adOutBusinessId = (int)i_row["ad_out_business_id"];
            AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(adOutBusinessId, (i) => new AdDomainBusiness((int)i_row["ad_domain_business_id"]));
            adBusiness.populateBusinessStationRow(i_row);
        }

        public void updateAdGlobalAndAdInTables(ConcurrentDictionary<int, Business> i_adInMap, XmlElement i_xmlDomain, ref string i_sqlStatment)
        {
            // The domain INSERT is written before the businesses are walked, so that m_adDomainId
            // already holds its new value when it is passed to their INSERTs.
            if (m_adDomainId == -1)
            {
                m_adDomainId = m_lastAdDomainId = m_lastAdDomainId + 1;
                i_sqlStatment += string.Format("INSERT INTO ad_domains (ad_domain_id, ad_out_subdomain) VALUES ({0}, '{1}');\n", m_adDomainId, AdSqlText.Escape(m_subdomain));
            }
            
            // Each child is taken as a business element. The foreach casts every node to
            // XmlElement, so the children must all be elements.
            foreach (XmlElement xmlBusiness in i_xmlDomain.ChildNodes)
            {
                // GetAttribute gives an empty string when the attribute is missing, and
                // Convert.ToInt32 throws on that, so every business element needs a numeric id.
                int fromBusinessId = Convert.ToInt32(xmlBusiness.GetAttribute("id"));
                // A business not loaded from the database starts at -1, so the next call allocates
                // its id and writes its INSERT.
                AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(fromBusinessId, (i) => new AdDomainBusiness(-1));
                adBusiness.updateAdGlobalAndAdInTables(i_adInMap, m_subdomain, fromBusinessId, xmlBusiness, ref i_sqlStatment, m_adDomainId);
            }
        }

        public void updateGlobalStations(int i_businessId, string i_businessName, int i_stationId, string i_stationName, ref string i_sqlStatment2)
        {
            AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(i_businessId, (i) => new AdDomainBusiness(-1));
            // The name is overwritten on every call, whether the entry is new or already exists.
            adBusiness.name = i_businessName;
            adBusiness.updateGlobalStations(i_businessId, i_businessName, i_stationId, i_stationName, ref i_sqlStatment2, m_adDomainId);
        }

        public AdDomainBusiness getBusiness(int i_businessId)
        {
            AdDomainBusiness adBusiness = null;
            m_adDomainBusinessMap.TryGetValue(i_businessId, out adBusiness);
            // Null when the business is unknown.
            return adBusiness;
        }
        
        /// <summary>
        /// Registers the business in memory only. No SQL is written, and the name replaces any
        /// earlier one.
        /// </summary>
        public AdDomainBusiness GetOrAdd(int i_businessId, string i_businessName)
        {
            AdDomainBusiness adBusiness = m_adDomainBusinessMap.GetOrAdd(i_businessId, (i) => new AdDomainBusiness(-1));
            adBusiness.name = i_businessName;
            return adBusiness;
        }

        /// <summary>
        /// When i_stationId is -1, blocked accepting businesses are still listed and every business
        /// gets its Stations list. For any other station, blocked ones are left out and no stations
        /// are attached.
        /// </summary>
        public XmlElement GetBusinessAds(XmlDocument i_doc, int i_businessId, ConcurrentDictionary<int, AdInDomainBusiness> i_adInBusinessMap, ConcurrentDictionary<int, AdOutBusiness> i_adOutBusinessMap, int i_stationId)
        {
            XmlElement xmlAdOutBusinesses = null;

            foreach (int toBusinessId in m_adDomainBusinessMap.Keys)
            {
                AdDomainBusiness adBusiness = getBusiness(toBusinessId);
                if (adBusiness == null) continue;

                // The Domain element is made only once a business is found, so an empty map gives
                // a null result.
                if (xmlAdOutBusinesses == null)
                {
                    xmlAdOutBusinesses = i_doc.CreateElement("Domain");
                    xmlAdOutBusinesses.SetAttribute("domain", m_subdomain);
                }

                AdInDomainBusiness adInBusiness = null;
                XmlElement xmlBusiness = null;
                // i_adInBusinessMap may be null, and then no business is marked adIn="1".
                if (i_adInBusinessMap != null)
                {
                    i_adInBusinessMap.TryGetValue(toBusinessId, out adInBusiness);
                }
                if (adInBusiness != null)
                {
                    // The blocked flag only filters when a single station is asked for.
                    if (i_stationId == -1 || !adInBusiness.blocked)
                    {
                        xmlBusiness = adInBusiness.GetBusinessAds(i_doc, adBusiness, i_stationId);
                        xmlBusiness.SetAttribute("adIn", "1");
                        xmlBusiness.SetAttribute("id", toBusinessId.ToString());
                        xmlAdOutBusinesses.AppendChild(xmlBusiness);
                    }
                }

                if (i_stationId == -1)
                {
                    if(xmlBusiness == null)
                    {
                        AdOutBusiness adOutBusiness;
                        // i_adOutBusinessMap must not be null here. A plain entry marked adIn="0"
                        // is added only if this map has an entry for i_businessId.
                        if (i_adOutBusinessMap.TryGetValue(i_businessId, out adOutBusiness))
                        {
                            xmlBusiness = i_doc.CreateElement("Business");
                            xmlBusiness.SetAttribute("name", adBusiness.name);
                            xmlBusiness.SetAttribute("adIn", "0");
                            xmlBusiness.SetAttribute("id", toBusinessId.ToString());
                            xmlAdOutBusinesses.AppendChild(xmlBusiness);
                        }
                    }

                    if (xmlBusiness != null)
                    {
                        // Stations are attached only to a business element that was actually added
                        // above.
                        XmlElement xmlStations = adBusiness.getDomainBusinessStations(i_doc);
                        xmlBusiness.AppendChild(xmlStations);
                    }
                }
            }

            return xmlAdOutBusinesses;
        }
    }
}
