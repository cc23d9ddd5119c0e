using System;
using System.Collections.Concurrent;

namespace BusinessService
{
    /// <summary>
    /// The ad exchange's one instance: the outside domains by subdomain and the event log.
    /// </summary>
    public class AdManager
    {
        public static AdManager instance;

        private EventViewer m_eventViewer;
        private ConcurrentDictionary<string, AdDomain> m_adDomainMap = new ConcurrentDictionary<string, AdDomain>();

        public AdManager(EventViewer i_eventViewer)
        {
            m_eventViewer = i_eventViewer;
            instance = this;
        }

        public EventViewer eventViewer
        {
            get { return m_eventViewer; }
        }

        public ConcurrentDictionary<string, AdDomain> adDomainMap
        {
            get { return m_adDomainMap; }
        }

        /// <summary>
        /// The outside business of the subdomain whose last two labels are i_domain, or null.
        /// </summary>
        public AdDomainBusiness getAdDomainBusiness(string i_domain, int i_businessId)
        {
            foreach (string subdomain in m_adDomainMap.Keys)
            {
                string domain = subdomain.Substring(subdomain.LastIndexOf('.', subdomain.LastIndexOf('.') - 1) + 1);
                if (domain != i_domain)
                    continue;
                AdDomainBusiness adDomainBusiness = m_adDomainMap[subdomain].getBusiness(i_businessId);
                if (adDomainBusiness != null)
                    return adDomainBusiness;
            }
            return null;
        }
    }
}
