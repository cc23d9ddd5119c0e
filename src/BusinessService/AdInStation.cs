/*
 * For one business, keeps a station-content entry per content id of an outgoing package; update
 * fills the map from that package's content map, and buildStatment then walks the entries.
 */
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace BusinessService
{
    public class AdInStation
    {
        private int m_businessId;
        private ConcurrentDictionary<int, AdStationContent> m_adStationContentMap = new ConcurrentDictionary<int, AdStationContent>();

        public AdInStation(int i_businessId)
        {
            m_businessId = i_businessId;
        }

        /// <param name="i_adContentMap">this is the content in the out package</param>
        public void update(ConcurrentDictionary<int, AdPackageContent> i_adContentMap)
        {
            foreach (int contentId in i_adContentMap.Keys)
            {
                // GetOrAdd keeps any existing entry, so repeating an id adds nothing, and ids
                // absent from a later map stay.
                m_adStationContentMap.GetOrAdd(contentId, (key) => new AdStationContent());
            }
        }

        public void buildStatment(ref string i_sqlStatment)
        {
            foreach (AdStationContent adStationContent in m_adStationContentMap.Values)
            {

            }
        }
    }
}
