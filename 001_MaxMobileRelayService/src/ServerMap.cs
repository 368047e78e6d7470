/*
 * Holds the process-wide map from company id to registered DataServer, with one Mutex guarding it.
 * The single instance comes from a static field initializer. Writers such as RegistrationService
 * call LockServerMap, change the public static dictionary directly, then call UnlockServerMap.
 * GetDataServer takes the same lock for reads. DataServer records the callback channel, the id and
 * the last keep-alive time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MaxMobileRelayService
{ 
    //Singleton ServerMap
    public sealed class ServerMap
    {
        static ServerMap() { }
        private ServerMap() 
        {
            serverMap = new Dictionary<String, DataServer>();
            serverLock = new Mutex();
        }

        //for singleton
        public static ServerMap Instance
        {
            get
            {
                return instance;
            }
        }

        //Get DataServer with CompanyId
        //Null if not existed
        public DataServer GetDataServer(String CompanyId)
        {
            // The finally block releases the mutex on both return paths.
            Instance.LockServerMap();
            try
            {
                if (serverMap.ContainsKey(CompanyId))
                {
                    return serverMap[CompanyId];
                }

                return null;
            }
            finally
            {
                Instance.UnlockServerMap();
            }
        }
        
        public void LockServerMap() 
        {
            try
            {
                // An AbandonedMutexException from WaitOne still grants ownership, so the lock is
                // held even when the exception is swallowed.
                serverLock.WaitOne() ;
            }
            catch { }
        }
        /// <summary>
        /// A Mutex belongs to the thread that acquired it, so this must run on the thread that
        /// called LockServerMap.
        /// </summary>
        public void UnlockServerMap() 
        {
            serverLock.ReleaseMutex();
        }

        //for singleton
        private static readonly ServerMap instance = new ServerMap();


        //Map of DataServer key or CompanyId
        public static Dictionary<String, DataServer> serverMap;
        private Mutex serverLock;

    }

    //DataServer
    public class DataServer
    {
        public DataServer(IRelayCallback callbackInterface, String companyId)
        {
            m_callbackInterface = callbackInterface;
            // Stamping the time at creation makes a new registration count as live for Register's
            // 130-second window.
            m_lastKeepAlive = DateTime.Now;
            m_companyId = companyId;
        }

        public IRelayCallback m_callbackInterface;
        public DateTime m_lastKeepAlive;
        public String m_companyId;
    }
}
