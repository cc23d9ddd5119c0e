namespace BusinessService
{
    using System;
    using System.Data;
    using System.Collections.Concurrent;
    using System.Xml;

    /// <summary>
    /// Records what one local business (m_businessId) has accepted from one outside domain, as a
    /// tree of domain, businesses, packages and package stations. Database rows build the tree
    /// through the populate methods. updateAdInTables adds entries marked -1, or moves removed ones
    /// out of their maps into deletion queues. buildStatment then walks the tree, takes new ids
    /// from counters the caller passes by ref, and writes INSERTs with change_type 1 and the
    /// changelist id for new entries. It writes change_type 3 UPDATEs for each dequeued deletion.
    /// The accept_new_* values are handed down as defaults to newly created children, and a value
    /// of 2 is reported as blocked. getAdInPackages and GetBusinessAds render the tree as XML, and
    /// commitAdInPackages is passed down to every package station.
    /// </summary>
    public class AdInDomain
    {
        private int m_businessId;
        private int m_adInDomainId;
        private string m_domain;
        /// <summary>
        /// accept_new_business value, copied into each new business as its accept_new_package. The
        /// value 2 means blocked.
        /// </summary>
        private int m_acceptNewBusiness = 0;
        private ConcurrentDictionary<int, AdInDomainBusiness> m_adInBusinessMap = new ConcurrentDictionary<int, AdInDomainBusiness>();

        public AdInDomain(int i_businessId, int i_adInDomainId, string i_domain)
        {
            m_businessId = i_businessId;
            m_adInDomainId = i_adInDomainId;
            m_domain = i_domain;
        }

        public bool blocked { get { return m_acceptNewBusiness == 2; } }

        public void populateAdInRow(DataRow i_row)
        {
            // Read from every row before the null check, so the last row wins. Because it is set
            // before GetOrAdd, a business created from this row gets the current value.
            m_acceptNewBusiness = (int)i_row["accept_new_business"];
            if (i_row["ad_out_business_id"] is DBNull) return;
            int adOutBusinessId = (int)i_row["ad_out_business_id"];
            // ad_in_domain_business_id is read only the first time an outside business is seen.
            AdInDomainBusiness adInBusiness = m_adInBusinessMap.GetOrAdd(adOutBusinessId, (i) => new AdInDomainBusiness(m_businessId, (int)i_row["ad_in_domain_business_id"], adOutBusinessId, m_acceptNewBusiness));
            adInBusiness.populateAdInRow(i_row);
        }

        public void updateAdInTables(int i_fromBusinessId, int i_fromPackageId, int i_adOutPackageStationId, bool i_packageDeleted, bool i_packageStationDeleted)
        {
            // A business seen for the first time here starts at -1 with the domain's current
            // accept value, and buildStatment later writes its INSERT.
            AdInDomainBusiness adInBusiness = m_adInBusinessMap.GetOrAdd(i_fromBusinessId, (i) => new AdInDomainBusiness(m_businessId, -1, i_fromBusinessId, m_acceptNewBusiness));
            adInBusiness.updateAdInTables(i_fromPackageId, i_adOutPackageStationId, i_packageDeleted, i_packageStationDeleted);
        }

        /// <summary>
        /// The four counters are owned by the caller, so ids stay unique across every domain
        /// written into the same statement. Each is pre-incremented: a counter at 10 gives the new
        /// row id 11 and is left at 11.
        /// </summary>
        public void buildStatment(ref string i_sqlStatment, int i_changelistId, ref int i_lastAdInDomainId, ref int i_lastAdInDomainBusinessId, ref int i_lastAdInDomainBusinessPackageId, ref int i_lastAdInDomainBusinessPackageStationId)
        {
            if (m_adInDomainId == -1)
            {
                m_adInDomainId = ++i_lastAdInDomainId;
                // The domain row is written before its businesses, so the text lists parent rows
                // ahead of the child rows that refer to m_adInDomainId.
                i_sqlStatment += string.Format("INSERT INTO ad_in_domains (business_id, ad_in_domain_id, changelist_id, change_type, ad_out_domain, accept_new_business) VALUES ({0}, {1}, {2}, 1, '{3}', {4});\n", m_businessId, m_adInDomainId, i_changelistId, AdSqlText.Escape(m_domain), m_acceptNewBusiness);
            }

            foreach (AdInDomainBusiness adInDomainBusiness in m_adInBusinessMap.Values)
            {
                adInDomainBusiness.buildStatment(m_domain, ref i_sqlStatment, i_changelistId, m_adInDomainId, ref i_lastAdInDomainBusinessId, ref i_lastAdInDomainBusinessPackageId, ref i_lastAdInDomainBusinessPackageStationId);
            }
        }

        public ConcurrentDictionary<int, AdInDomainBusiness> adInBusinessMap { get { return m_adInBusinessMap; } }

        /// <summary>
        /// Returns null when no accepted business yields any packages, so the caller can leave this
        /// domain out.
        /// </summary>
        public XmlElement getAdInPackages(AdDomain i_adDomain, XmlDocument i_doc)
        {
            XmlElement xmlAdInBusiness = null;
            XmlElement xmlOutBusinesses = null;
            foreach( AdInDomainBusiness adInBusiness in m_adInBusinessMap.Values)
            {
                XmlElement xmlOutBusiness = adInBusiness.getAdInPackages(i_adDomain, i_doc);
                if (xmlOutBusiness == null) continue;

                if (xmlAdInBusiness == null)
                {
                    xmlAdInBusiness = i_doc.CreateElement("Business");
                    xmlAdInBusiness.SetAttribute("id", m_businessId.ToString());
                    xmlOutBusinesses = i_doc.CreateElement("OutBusinesses");
                    xmlAdInBusiness.AppendChild(xmlOutBusinesses);
                }

                xmlOutBusinesses.AppendChild(xmlOutBusiness);
            }
            return xmlAdInBusiness;
        }

        public void commitAdInPackages()
        {
            // Passes the commit down through every business to its packages and stations.
            foreach (AdInDomainBusiness adInBusiness in m_adInBusinessMap.Values)
            {
                adInBusiness.commitAdInPackages();
            }
        }
    }

    public class AdInDomainBusiness
    {
        private int m_businessId;
        private int m_adInDomainBusinessId;
        private int m_fromBusinessId;
        private int m_acceptNewPackage = 0;
        private ConcurrentDictionary<int, AdInDomainBusinessPackage> m_adInPackageMap = new ConcurrentDictionary<int, AdInDomainBusinessPackage>();
        /// <summary>
        /// Packages removed from the map wait here until the next buildStatment writes their delete
        /// statements.
        /// </summary>
        private ConcurrentQueue<AdInDomainBusinessPackage> m_deletedAdInPackageList = new ConcurrentQueue<AdInDomainBusinessPackage>();

        public AdInDomainBusiness(int i_businessId, int i_adInDomainBusinessId, int i_fromBusinessId, int i_acceptNewPackage)
        {
            m_businessId = i_businessId;
            m_adInDomainBusinessId = i_adInDomainBusinessId;
            m_fromBusinessId = i_fromBusinessId;
            m_acceptNewPackage = i_acceptNewPackage;
        }

        public bool blocked { get { return m_acceptNewPackage == 2; } }

        public void populateAdInRow(DataRow i_row)
        {
            // The Columns.Contains test lets row sets without package columns go through without a
            // lookup error.
            if (!i_row.Table.Columns.Contains("ad_package_id") || i_row["ad_package_id"] is DBNull) return;

            // The package's accept value becomes the default for stations of packages created from
            // this row and later.
            m_acceptNewPackage = (int)i_row["accept_new_package"];
            int adOutPackageId = (int)i_row["ad_package_id"];
            AdInDomainBusinessPackage adInPackage = m_adInPackageMap.GetOrAdd(adOutPackageId, (i) => new AdInDomainBusinessPackage(m_businessId, (int)i_row["ad_in_domain_business_package_id"], adOutPackageId, m_acceptNewPackage));

            adInPackage.populateAdInRow(i_row);
        }

        public void updateAdInTables(int i_fromPackageId, int i_adOutPackageStationId, bool i_packageDeleted, bool i_packageStationDeleted)
        {
            AdInDomainBusinessPackage adInPackage = null;
            // Only a package that was in the map is queued. The station change is still passed to
            // it, so a station removal reaches that package's own deletion queue.
            if (i_packageDeleted)
            {
                if(m_adInPackageMap.TryRemove(i_fromPackageId, out adInPackage))
                {
                    m_deletedAdInPackageList.Enqueue(adInPackage);
                }
            }
            else
            {
                // A package not yet accepted is created at -1 with this business's accept value.
                adInPackage = m_adInPackageMap.GetOrAdd(i_fromPackageId, (i) => new AdInDomainBusinessPackage(m_businessId, -1, i_fromPackageId, m_acceptNewPackage));
            }

            // Null only when a deletion names an unknown package, and then nothing happens.
            if (adInPackage != null)
            {
                adInPackage.updateAdInTables(i_adOutPackageStationId, i_packageStationDeleted);
            }
        }

        public void buildStatment(string i_domain, ref string i_sqlStatment, int i_changelistId, int i_adInDomainId, ref int i_lastAdInDomainBusinessId, ref int i_lastAdInDomainBusinessPackageId, ref int i_lastAdInDomainBusinessPackageStationId)
        {
            if (m_adInDomainBusinessId == -1)
            {
                m_adInDomainBusinessId = ++i_lastAdInDomainBusinessId;
                // change_type 1 marks an inserted row. The business's current accept_new_package
                // value is stored with it.
                i_sqlStatment += string.Format("INSERT INTO ad_in_domain_businesses (business_id, ad_in_domain_business_id, changelist_id, change_type, ad_in_domain_id, ad_out_business_id, accept_new_package) VALUES ({0}, {1}, {2}, 1, {3}, {4}, {5});\n", m_businessId, m_adInDomainBusinessId, i_changelistId, i_adInDomainId, m_fromBusinessId, m_acceptNewPackage);
            }

            foreach (AdInDomainBusinessPackage adInPackage in m_adInPackageMap.Values)
            {
                // The outside business is looked up by domain name and outside business id, and
                // the result may be null, which the package handles.
                AdDomainBusiness adDomainBusiness = AdManager.instance.getAdDomainBusiness(i_domain, m_fromBusinessId);
                adInPackage.buildStatment(adDomainBusiness, ref i_sqlStatment, i_changelistId, m_adInDomainBusinessId, ref i_lastAdInDomainBusinessPackageId, ref i_lastAdInDomainBusinessPackageStationId);
            }

            // handle deleted
            AdInDomainBusinessPackage adPackageDeleted;
            // Deletions are written after the inserts, and draining the queue means each deletion
            // is written only once.
            while (m_deletedAdInPackageList.TryDequeue(out adPackageDeleted))
            {
                adPackageDeleted.buildDeleteStatment(ref i_sqlStatment, i_changelistId);
            }
        }

        public XmlElement getAdInPackages(AdDomain i_adDomain, XmlDocument i_doc)
        {
            // Businesses that the outside domain does not list are left out of the result.
            if (i_adDomain.getBusiness(m_fromBusinessId) == null) return null;

            XmlElement xmlAdInBusiness = null;
            foreach (AdInDomainBusinessPackage adInPackage in m_adInPackageMap.Values)
            {
                XmlElement xmlAdInPackage = adInPackage.getAdInPackages(i_doc);
                if (xmlAdInPackage == null) continue;

                if (xmlAdInBusiness == null)
                {
                    xmlAdInBusiness = i_doc.CreateElement("Business");
                    xmlAdInBusiness.SetAttribute("id", m_fromBusinessId.ToString());
                }

                xmlAdInBusiness.AppendChild(xmlAdInPackage);
            }

            return xmlAdInBusiness;
        }

        public void commitAdInPackages()
        {
            foreach (AdInDomainBusinessPackage adInPackage in m_adInPackageMap.Values)
            {
                adInPackage.commitAdInPackages();
            }
        }

        /// <summary>
        /// Always returns a Business element with a Packages child, which may be empty. A package
        /// is added only when it is both accepted here and known to the outside business, and its
        /// own XML is not null.
        /// </summary>
        public XmlElement GetBusinessAds(XmlDocument i_doc, AdDomainBusiness adBusiness, int i_stationId)
        {
            XmlElement xmlBusiness = i_doc.CreateElement("Business");
            xmlBusiness.SetAttribute("name", adBusiness.name);
            XmlElement xmlPackages = i_doc.CreateElement("Packages");
            xmlBusiness.AppendChild(xmlPackages);

            foreach (int packageId in m_adInPackageMap.Keys)
            {
                AdPackage adPackage = adBusiness.getAdPackage(packageId);
                AdInDomainBusinessPackage adInPackage = null;
                // The entry is looked up again by key; a null from either side skips the package.
                m_adInPackageMap.TryGetValue(packageId, out adInPackage);
                if (adPackage == null || adInPackage == null) continue;

                XmlElement xmlPackage = adPackage.GetBusinessAds(i_doc, adInPackage, m_businessId, i_stationId);
                if (xmlPackage == null) continue;

                xmlPackages.AppendChild(xmlPackage);
            }

            return xmlBusiness;
        }
    }

    public class AdInDomainBusinessPackage
    {
        private int m_businessId;
        private int m_adInDomainBusinessPackageId;
        private int m_packageId;
        /// <summary>
        /// New stations receive 1 only when this value is 1. Both 0 and 2 (blocked) become 0 for
        /// them.
        /// </summary>
        private int m_acceptNewStation = 0;
        /// <summary>
        /// When set, a change to the outside package's date marks its stations as modified during
        /// buildStatment.
        /// </summary>
        private bool m_suspendModifiedPackageDate = false;
        private bool m_suspendModifiedContent = false;
        private ConcurrentDictionary<int, AdInDomainBusinessPackageStation> m_adInPackageStationMap = new ConcurrentDictionary<int, AdInDomainBusinessPackageStation>();
        private ConcurrentQueue<AdInDomainBusinessPackageStation> m_deletedAdInPackageStationList = new ConcurrentQueue<AdInDomainBusinessPackageStation>();

        public AdInDomainBusinessPackage(int i_businessId, int i_adInDomainBusinessPackageId, int i_packageId, int i_acceptNewStation)
        {
            m_businessId = i_businessId;
            m_adInDomainBusinessPackageId = i_adInDomainBusinessPackageId;
            m_packageId = i_packageId;
            m_acceptNewStation = i_acceptNewStation;
        }

        public void populateAdInRow(DataRow i_row)
        {
            // Rows without a package station change nothing, including the accept and suspend
            // values.
            if (i_row["ad_package_station_id"] is DBNull) return;

            m_acceptNewStation = (int)i_row["accept_new_station"];
            int adPackageStationId = (int)i_row["ad_package_station_id"];
            // Both suspend columns are cast to bool, so they must be non-null in any row that has
            // a package station.
            m_suspendModifiedPackageDate = (bool)i_row["suspend_modified_package_date"];
            m_suspendModifiedContent = (bool)i_row["suspend_modified_content"];
            // ad_in_domain_business_package_station_id is read only when the station is first
            // created from a row.
            AdInDomainBusinessPackageStation adInPackageStation = m_adInPackageStationMap.GetOrAdd(adPackageStationId, (i) => new AdInDomainBusinessPackageStation(m_businessId, (int)i_row["ad_in_domain_business_package_station_id"], adPackageStationId, m_acceptNewStation == 1 ? 1 : 0));

            adInPackageStation.populateAdInRow(i_row);
        }

        /// <summary>
        /// Unlike the upper layers, the station itself gets no further call here; only the map and
        /// the deletion queue change.
        /// </summary>
        public void updateAdInTables(int i_adOutPackageStationId, bool i_packageStationDeleted)
        {
            AdInDomainBusinessPackageStation adInPackageStation;
            if (i_packageStationDeleted)
            {
                if(m_adInPackageStationMap.TryRemove(i_adOutPackageStationId, out adInPackageStation))
                {
                    m_deletedAdInPackageStationList.Enqueue(adInPackageStation);
                }
            }
            else
            {
                adInPackageStation = m_adInPackageStationMap.GetOrAdd(i_adOutPackageStationId,(i)=> new AdInDomainBusinessPackageStation(m_businessId, -1, i_adOutPackageStationId, m_acceptNewStation == 1 ? 1 : 0));
            }
        }

        public void buildStatment(AdDomainBusiness i_adDomainBusiness, ref string i_sqlStatment, int i_changelistId, int i_adInDomainBusinessId, ref int i_lastAdInDomainBusinessPackageId, ref int i_lastAdInDomainBusinessPackageStationId)
        {
            if (m_adInDomainBusinessPackageId == -1)
            {
                m_adInDomainBusinessPackageId = ++i_lastAdInDomainBusinessPackageId;
                // A new package row always stores false for both suspend columns, whatever the
                // in-memory flags hold.
                i_sqlStatment += string.Format("INSERT INTO ad_in_domain_business_packages (business_id, ad_in_domain_business_package_id, changelist_id, change_type, ad_in_domain_business_id, ad_package_id, accept_new_station, suspend_modified_package_date, suspend_modified_content) VALUES ({0}, {1}, {2}, 1, {3}, {4}, {5}, false, false);", m_businessId, m_adInDomainBusinessPackageId, i_changelistId, i_adInDomainBusinessId, m_packageId, m_acceptNewStation);
            }

            // When the outside package is unknown, the method returns before both loops. Station
            // INSERTs and queued station deletions then wait for a later build.
            AdPackage adPackage = i_adDomainBusiness == null ? null : i_adDomainBusiness.getAdPackage(m_packageId);
            if (adPackage == null) return;

            // Each suspend flag pairs with its own outside flag. With m_suspendModifiedPackageDate
            // true and packageDateModified true, modified is true even when both content flags are
            // false.
            bool modified = (m_suspendModifiedPackageDate && adPackage.packageDateModified) || 
                            (m_suspendModifiedContent && adPackage.packageContentModified);
            // The outside package's flags are left for every other accepting package; the next
            // update of the outside package sets them anew.

            foreach (AdInDomainBusinessPackageStation adInPackageStation in m_adInPackageStationMap.Values)
            {
                // Each station receives the shared counter and the modified result computed once
                // for the package.
                adInPackageStation.buildStatment(adPackage, ref i_sqlStatment, i_changelistId, m_adInDomainBusinessPackageId, ref i_lastAdInDomainBusinessPackageStationId, modified);
            }

            // handle deleted
            AdInDomainBusinessPackageStation adPackageStationDeleted;
            while (m_deletedAdInPackageStationList.TryDequeue(out adPackageStationDeleted))
            {
                adPackageStationDeleted.buildDeleteStatment(ref i_sqlStatment, i_changelistId);
            }
        }

        public void buildDeleteStatment(ref string i_sqlStatment, int i_changelistId)
        {
            // change_type 3 marks the row deleted in the given changelist instead of removing it.
            i_sqlStatment += string.Format("UPDATE ad_in_domain_business_packages SET changelist_id={0}, change_type=3 WHERE business_id={1} AND ad_in_domain_business_package_id={2};", i_changelistId, m_businessId, m_adInDomainBusinessPackageId);

            AdInDomainBusinessPackageStation adPackageStationDeleted;
            // Station deletions still queued on a deleted package are written together with it.
            while (m_deletedAdInPackageStationList.TryDequeue(out adPackageStationDeleted))
            {
                adPackageStationDeleted.buildDeleteStatment(ref i_sqlStatment, i_changelistId);
            }
        }

        /// <summary>
        /// Returns null when no station yields any XML, so the business leaves this package out.
        /// </summary>
        public XmlElement getAdInPackages(XmlDocument i_doc)
        {
            XmlElement xmlAdInPackage = null;
            foreach (AdInDomainBusinessPackageStation adInPackageStation in m_adInPackageStationMap.Values)
            {
                XmlElement xmlAdInPackageStation = adInPackageStation.getAdInPackages(i_doc);
                if (xmlAdInPackageStation == null) continue;

                if (xmlAdInPackage == null)
                {
                    xmlAdInPackage = i_doc.CreateElement("Package");
                    xmlAdInPackage.SetAttribute("id", m_packageId.ToString());
                }

                xmlAdInPackage.AppendChild(xmlAdInPackageStation);
            }

            return xmlAdInPackage;
        }

        public void commitAdInPackages()
        {
            // Passes the commit on to each station that is still in the map; stations waiting in
            // the deletion queue are not included.
            foreach (AdInDomainBusinessPackageStation adInPackageStation in m_adInPackageStationMap.Values)
            {
                adInPackageStation.commitAdInPackages();
            }
        }

        public int packageId { get { return m_packageId; } }

        public AdInDomainBusinessPackageStation getAdInPackageStation(int i_toStationId)
        {
            AdInDomainBusinessPackageStation adInPackageStation = null;
            m_adInPackageStationMap.TryGetValue(i_toStationId,out adInPackageStation);
            // Null when the station is not accepted under this package.
            return adInPackageStation;
        }
    }
}
