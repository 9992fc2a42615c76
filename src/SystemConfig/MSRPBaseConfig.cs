/*
 * Provides one lazily created shared instance, built with double-checked locking, that returns the
 * SDE main database connection string. The string is read from appSettings on each access, and a
 * missing key gives null.
 */
using System;
using System.Configuration;

namespace IXVOTEC.MSRP.SystemConfig
{
    /// <summary>
    /// MSRP基础配置（单件）
    /// </summary>
    public class MSRPBaseConfig
    {
        /// <summary>
        /// Marked volatile so that a thread passing the unlocked null check never sees a partly
        /// constructed instance.
        /// </summary>
        private static volatile MSRPBaseConfig _Instance = null;
        private static object syncRoot = new Object();

        private MSRPBaseConfig()
        {
        }

        public static MSRPBaseConfig Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again under the lock, because two threads that both saw null
                        // would otherwise each create an instance.
                        if (_Instance == null)
                        {
                            _Instance = new MSRPBaseConfig();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// MSRP主库（SDE）连接串
        /// </summary>
        public string MSRPSdeDBConnString
        {
            get
            {
                return ConfigurationManager.AppSettings["SdeDBConnString"];
            }
        }
    }
}
