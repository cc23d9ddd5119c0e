/*
 * Gives each business one Monitor lock, created on first use and kept in a concurrent map. Readers
 * and writers share that same exclusive lock. Acquiring waits up to ten minutes and returns false
 * on timeout. A release must come from the thread that acquired the lock, after a successful
 * acquire, or Monitor.Exit throws.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BusinessService
{
    public class LockManager
    {
        private ConcurrentDictionary<int, object> m_lockMap;
        public LockManager()
        {
            m_lockMap = new ConcurrentDictionary<int, object>();
        }
        public bool AcquireReaderLock(int i_businessId)
        {
            // A new object is built on every call, but only the first one for a business is
            // stored, so all callers lock the same object.
            object lockObject = m_lockMap.GetOrAdd(i_businessId, new object());
            return Monitor.TryEnter(lockObject, new TimeSpan(0, 10, 0));
        }
        public void ReleaseReaderLock(int i_businessId)
        {
            object lockObject = m_lockMap.GetOrAdd(i_businessId, new object());
            Monitor.Exit(lockObject);
        }
        public bool AcquireWriterLock(int i_businessId)
        {
            return AcquireReaderLock(i_businessId);
        }
        public void ReleaseWriterLock(int i_businessId)
        {
            ReleaseReaderLock(i_businessId);
        }
    }
}
