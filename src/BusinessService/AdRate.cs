/*
 * Copies one rate row into strings and writes it back out as a Rate element with the map and four
 * hour rates as attributes.
 */
using System.Data;
using System.Xml;

namespace BusinessService
{
    public class AdRate
    {
        private string m_map;
        private string m_rate0;
        private string m_rate1;
        private string m_rate2;
        private string m_rate3;

        public AdRate(DataRow i_row)
        {
            m_map = (string)i_row["ad_rate_map"];
            // Rates are kept through ToString, so a DBNull rate becomes an empty attribute.
            m_rate0 = i_row["hour_rate0"].ToString();
            m_rate1 = i_row["hour_rate1"].ToString();
            m_rate2 = i_row["hour_rate2"].ToString();
            m_rate3 = i_row["hour_rate3"].ToString();
        }

        public XmlElement toXML(XmlDocument i_doc)
        {
            XmlElement xmlRate = i_doc.CreateElement("Rate");
            xmlRate.SetAttribute("map", m_map);
            xmlRate.SetAttribute("rate0", m_rate0);
            xmlRate.SetAttribute("rate1", m_rate1);
            xmlRate.SetAttribute("rate2", m_rate2);
            xmlRate.SetAttribute("rate3", m_rate3);
            return xmlRate;
        }
    }
}
