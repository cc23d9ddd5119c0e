// Stand-in for the UniKey hardware licence key, a device that no machine here has: IsPresent()
// always answers false, and nothing makes it answer otherwise. xmlConfig is the root element of
// the key's XML config file (playerLicenses, Master/Website@domain, Master/Sources).
using System.Xml;

namespace BusinessService
{
    public class UniKey
    {
        private XmlElement m_xmlConfig;

        public UniKey(string i_configFile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(i_configFile);
            m_xmlConfig = document.DocumentElement;
        }

        public XmlElement xmlConfig
        {
            get { return m_xmlConfig; }
        }

        public bool IsPresent()
        {
            return false;
        }
    }
}
