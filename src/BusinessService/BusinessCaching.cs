/*
 * Caches XML results and primary-key tables under string keys, one DataCaching entry per key. The
 * outer Hashtable is locked to find or create an entry, and each entry is locked to read or change
 * its fields. clearOldCaching evicts entries idle for more than 30 seconds and reports the cached
 * size; dispose clears the table and must be the last call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace BusinessService
{
    public class BusinessCaching
    {
        private Hashtable m_sqlCaching = new Hashtable();
        public BusinessCaching()
        {
        }
        public XmlElement getSqlCaching(string i_key)
        {
            DataCaching dataCaching = null;
            lock (m_sqlCaching)
            {
                // Reading data stamps the entry's last use, so each get keeps it from eviction;
                // getSqlPks reads pks, which does not.
                dataCaching = (DataCaching)m_sqlCaching[i_key];
            }
            if (dataCaching == null)
                return null;
            lock (dataCaching)
            {
                return dataCaching.data;
            }
        }

        public Hashtable getSqlPks(string i_key)
        {
            DataCaching dataCaching = null;
            lock (m_sqlCaching)
            {
                dataCaching = (DataCaching)m_sqlCaching[i_key];
            }
            if (dataCaching == null)
                return null;
            lock (dataCaching)
            {
                return dataCaching.pks;
            }
        }
        public void setSqlCaching(string i_key, XmlElement i_result,  Hashtable i_pks)
        {
            DataCaching dataCaching = null;
            lock(m_sqlCaching)
            {
                dataCaching = (DataCaching)m_sqlCaching[i_key];
                if(dataCaching == null)
                {
                    // A missing key gets a new entry inside the table lock, so two concurrent
                    // setters for one key share the same entry.
                    m_sqlCaching[i_key] = dataCaching = new DataCaching();
                }
            }
            lock(dataCaching)
            {
                dataCaching.data = i_result;
                dataCaching.pks = i_pks;
            }
        }
        /// <summary>
        /// Returns the total OuterXml character count of all entries, divided by 1000 with integer
        /// division, measured before eviction. For example, 2500 characters returns 2.
        /// </summary>
        public Int64 clearOldCaching()
        {
            Int64 totalLenth = 0;
            ArrayList keys = new ArrayList();
            lock(m_sqlCaching)
            {
                foreach (string key in m_sqlCaching.Keys)
                {
                    DataCaching dataCaching = null;
                    // Re-locking the same table on the same thread is allowed because Monitor
                    // locks are re-entrant.
                    lock (m_sqlCaching)
                    {
                        dataCaching = (DataCaching)m_sqlCaching[key];
                        if (dataCaching == null)
                            continue;
                        totalLenth += dataCaching.Length;
                    }
                    lock (dataCaching)
                    {
                        // Entries with more than 30 seconds since data was last read or set are
                        // emptied here; their keys are removed after the loop, because a Hashtable
                        // cannot be changed while it is being enumerated.
                        if ((DateTime.Now - dataCaching.lastUse).TotalSeconds > 30)
                        {
                            keys.Add(key);
                            if(dataCaching.pks != null)
                            {
                                dataCaching.pks.Clear();
                                dataCaching.pks = null;
                            }
                            if (dataCaching.data != null)
                            {
                                dataCaching.data.RemoveAll();
                                dataCaching.data = null;
                            }
                        }
                    }
                }
            }
            lock (m_sqlCaching)
            {
                foreach (string key in keys)
                {
                    m_sqlCaching.Remove(key);
                }
            }
            return totalLenth/1000;
        }
        /// <summary>
        /// Sets the table to null, and the other methods lock on it, so no call may follow this
        /// one.
        /// </summary>
        public void dispose()
        {
            if(m_sqlCaching != null)
            {
                m_sqlCaching.Clear();
                m_sqlCaching = null;
            }
        }
    }
}
