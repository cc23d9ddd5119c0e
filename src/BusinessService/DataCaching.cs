/*
 * Holds one cache entry for BusinessCaching: an XML result, its primary-key table and a last-use
 * time. Getting or setting data stamps the time, while pks and Length do not. Length is the
 * character count of the serialized XML, or 0 when there is none.
 */
using System;
using System.Collections;
using System.Xml;

namespace BusinessService
{
    public class DataCaching
    {
        private XmlElement m_data;
        private Hashtable m_pks;
        private DateTime m_lastUse;
        public DataCaching()
        {
        }

        public XmlElement data
        {
            get {
                m_lastUse = DateTime.Now;
                return m_data; 
            }
            set {
                m_lastUse = DateTime.Now;
                m_data = value;
            }
        }
        public Hashtable pks
        {
            get { return m_pks; }
            set { m_pks = value; }
        }

        public DateTime lastUse
        {
            get { return m_lastUse; }
        }
        public Int64 Length
        {
            get {
                if (m_data != null && m_data.OuterXml != null)
                {
                    return m_data.OuterXml.Length;
                }
                return 0;
            }
        }
    }
}
