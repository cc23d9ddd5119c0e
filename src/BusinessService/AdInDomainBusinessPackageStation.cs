using System.Data;
using System.Xml;

namespace BusinessService
{
    /// <summary>
    /// This class is used to record the relationship between the business station and the station of this business who had received
    /// </summary>
    public class AdInDomainBusinessPackageStation
    {
        // This is the id of this business
        private int m_businessId;

        // This is the id of this business station
        private int m_adInDomainBusinessPackageStationId;

        // This is the id of the out station that has received by us
        private int m_adOutPackageStationId;

        // This is the old status of these custom stations
        private volatile int m_oldStatus;

        // This is the status of the station
        private volatile int m_status;

        /// <param name="i_businessId">this is the id of the incoming business</param>
        /// <param name="i_adInDomainBusinessPackageStationId">this is the id of the incoming ad business package station in domain</param>
        /// <param name="i_adOutPackageStationId">this is the id of the outgoing ad package station</param>
        /// <param name="i_status">this is the status of the incoming package station</param>
        public AdInDomainBusinessPackageStation(int i_businessId, int i_adInDomainBusinessPackageStationId, int i_adOutPackageStationId, int i_status)
        {
            m_businessId = i_businessId;

            m_adInDomainBusinessPackageStationId = i_adInDomainBusinessPackageStationId;
            m_adOutPackageStationId = i_adOutPackageStationId;

            // We set the last status to be initial so that we will know this element is newly build
            m_oldStatus = -1;
            m_status = i_status;
        }

        /// <param name="i_row">this is the row of the ad incoming station</param>
        public void populateAdInRow(DataRow i_row)
        {
            m_status = (int)i_row["accept_status"];
        }

        /// <param name="i_adPackage">this is the out package</param>
        /// <param name="i_sqlStatment">this is the sql clause to be used to write in the database</param>
        /// <param name="i_lastAdInDomainBusinessPackageStationId">this is the last id in the 'ad in business package station in domain' incoming id</param>
        /// <param name="i_changelistId">this is the changelist id of this change</param>
        /// <param name="i_suspend">this indicate if this have set to suspend automatically</param>
        public void buildStatment(AdPackage i_adPackage, ref string i_sqlStatment, int i_changelistId, int i_adInDomainBusinessPackageId, ref int i_lastAdInDomainBusinessPackageStationId, bool i_suspend)
        {
            // The station id is looked up in the out package, and its modified flag is read on the
            // next line, so the lookup must find a station.
            AdPackageStation adPackageStation = i_adPackage.getAdPackageStation(m_adOutPackageStationId);
            if (adPackageStation.packageStationModified == true)
            {
                // A modified source station forces suspension even when the caller passed false,
                // and the flag is cleared so the same modification only triggers this once.
                i_suspend = true;
                adPackageStation.packageStationModified = false;
            }

            // Lets check if we need to build a new ad incoming business package station
            if (m_adInDomainBusinessPackageStationId == -1)
            {
                // As with contents, -1 marks a station not yet stored; it takes the next id from
                // the shared counter, which the caller keeps across all stations in the batch.
                m_adInDomainBusinessPackageStationId = ++i_lastAdInDomainBusinessPackageStationId;

                // A new station is written with its current status and suspend_modified_station
                // false, and is never suspended in the same call, even if its source was modified.
                i_sqlStatment += string.Format("INSERT INTO ad_in_domain_business_package_stations (business_id, ad_in_domain_business_package_station_id, changelist_id, change_type, ad_in_domain_business_package_id, ad_package_station_id, accept_status, suspend_modified_station) VALUES ({0}, {1}, {2}, 1, {3}, {4}, {5}, false);\n", m_businessId, m_adInDomainBusinessPackageStationId, i_changelistId, i_adInDomainBusinessPackageId, m_adOutPackageStationId, m_status);
            }
            else
            {
                // Here, if the out station has been modified on it's core station, 
                // and this inner station is accepted, then we suspend it
                if (i_suspend == true && m_status == 1)
                {
                    m_status = 2;
                    i_sqlStatment += string.Format("UPDATE ad_in_domain_business_package_stations SET changelist_id={0}, change_type=2, accept_status={1} WHERE business_id={2} AND ad_in_domain_business_package_station_id={3};\n", i_changelistId, m_status, m_businessId, m_adInDomainBusinessPackageStationId);
                }
            }
        }

        /// <param name="i_sqlStatment">this is the sql clause to be used to write in the database</param>
        /// <param name="i_changelistId">this is the changelist id of this change</param>
        public void buildDeleteStatment(ref string i_sqlStatment, int i_changelistId)
        {
            // Marks the station deleted with change type 3 rather than removing the row; no
            // newline is appended after the semicolon.
            i_sqlStatment += string.Format("UPDATE ad_in_domain_business_package_stations SET changelist_id={0}, change_type=3 WHERE business_id={1} AND ad_in_domain_business_package_station_id={2};", i_changelistId, m_businessId, m_adInDomainBusinessPackageStationId);
        }

        /// <param name="i_doc">this is the xml document</param>
        /// <returns>
        /// this is the xml element to contain this incoming business package
        /// </returns>
        public XmlElement getAdInPackages(XmlDocument i_doc)
        {
            XmlElement xmlStation = i_doc.CreateElement("Station");
            xmlStation.SetAttribute("id", m_adOutPackageStationId.ToString());
            // Exports the out station id, not this entry's own id, together with the current
            // status.
            xmlStation.SetAttribute("status", m_status.ToString());
            return xmlStation;
        }

        /// <summary>
        /// Records the current status as the committed one, so later changes can be told apart from
        /// the last exported state.
        /// </summary>
        public void commitAdInPackages() { m_oldStatus = m_status; }

        public int status { get { return m_status; } }
    }
}
