/*
 * Holds a station's id, name and ad rate for one business. getXML emits a Station element with the
 * id and name, and commit records the current name as the old name.
 */
using System;
using System.Xml;
using System.Collections.Concurrent;

namespace BusinessService
{
    /// <summary>
    /// One station of a business, with an ad rate that may be null.
    /// </summary>
    public class Station
    {
        private int m_businessId;
        private int m_stationId;
        private String m_stationName;
        private AdRate m_adRate;

        private String m_oldStationName = null;

        public Station(int i_businessId, int i_stationId, AdRate i_adRate)
        {
            m_businessId = i_businessId;
            m_stationId = i_stationId;
            m_adRate = i_adRate;
        }
        public String name
        {
            get { return m_stationName; }
            set { m_stationName = value; }
        }
        public AdRate adRate
        {
            get { return m_adRate; }
            set { m_adRate = value; }
        }

        public XmlElement getXML(XmlDocument i_doc)
        {          
            XmlElement xmlStation = i_doc.CreateElement("Station");
            xmlStation.SetAttribute("id", m_stationId.ToString());
            xmlStation.SetAttribute("name", m_stationName);
            return xmlStation;
        }
        public void commit()
        {
            m_oldStationName = m_stationName;
        }
    }
}
