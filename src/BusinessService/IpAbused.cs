/*
 * Contains two small classes. IpAbused counts distinct businesses seen within a sliding 30-minute
 * window and flags abuse when there are more than 30. StationKey holds a five-digit station key,
 * either supplied or generated at random, and its isValid check uses a sliding expiry measured in
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Security.Cryptography;

namespace BusinessService
{
    public class IpAbused
    {
        private Hashtable m_businessMap = new Hashtable();
        public IpAbused()
        {
        }
        /// <summary>
        /// Drops entries older than 30 minutes, records this business as seen now, and returns true
        /// when more than 30 remain. For example, the 31st distinct business within the window
        /// returns true. Adding a business again only refreshes its time, and any exception returns
        /// false.
        /// </summary>
        public bool addBusiness(int i_businessId)
        {
            bool bAbused = false;
            try
            {
                lock (m_businessMap)
                {
                    // Clear the dictionary
                    ArrayList removeKey = new ArrayList();
                    foreach (DictionaryEntry dd in m_businessMap)
                    {
                        if ((DateTime.Now - (DateTime)dd.Value).TotalMinutes > 30)
                        {
                            removeKey.Add(dd.Key);
                        }
                    }
                    foreach (int key in removeKey)
                    {
                        m_businessMap.Remove(key);
                    }
                    m_businessMap[i_businessId] = DateTime.Now;
                    bAbused = (m_businessMap.Count > 30);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return bAbused;
        }
    }
    public class StationKey
    {
        private String m_key;
        private int m_expired;
        private DateTime m_lastUse;
        private int m_businessId = -1;
        private int m_stationId = -1;
        public StationKey(int i_businessId, int i_stationId, int i_expired, string i_key)
        {
            m_businessId = i_businessId;
            m_stationId = i_stationId;
            m_expired = i_expired;
            if (i_key != null)
            {
                m_key = i_key;
            }
            else
            {
                //Create key
                byte[] randomBytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                // The result always falls between 10000 and 99998. For example, an unsigned value
                // of 100000 gives 100000 % 89999 = 10001, and adding 10000 yields "20001".
                m_key = (10000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 89999)).ToString();

            }
            m_lastUse = DateTime.Now;
        }

        public int businessId
        {
            get { return m_businessId; }
        }

        public int stationId
        {
            get { return m_stationId; }
        }

        public string key
        {
            get { return m_key; }
        }

        /// <summary>
        /// A key is valid only if it matches exactly and no more than m_expired seconds have passed
        /// since its last successful use. Each success restarts that window; failures do not.
        /// </summary>
        public Boolean isValid(String i_key)
        {
            if (i_key != m_key)
            {
                return false;
            }
            if ((DateTime.Now - m_lastUse).TotalSeconds > m_expired)
            {
                return false;
            }
            m_lastUse = DateTime.Now;
            return true;
        }
    }
}
