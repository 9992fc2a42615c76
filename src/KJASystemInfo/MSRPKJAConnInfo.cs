/*
 * Exposes the KJA database connection string, the KJ monitoring system's Access and SQL Server
 * connection strings, and the database names and owners as static properties. Each property reads
 * its own appSettings key through ConfigurationManager on every access and keeps nothing itself. A
 * key that is missing from appSettings gives null, and callers receive that null unchanged.
 */
using System;
using System.Configuration;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// 数据库连接信息，读取App.config的appSettings
    /// </summary>
    public class MSRPKJAConnInfo
    {
        /// <summary>
        /// KJA数据库连接串
        /// </summary>
        public static string KJAConnString
        {
            get
            {
                return ConfigurationManager.AppSettings["KJAConnString"];
            }
        }
        /// <summary>
        /// KJ监测系统（Access）连接串
        /// </summary>
        public static string AcessConnInfo
        {
            get
            {
                return ConfigurationManager.AppSettings["AcessConnInfo"];
            }
        }
        /// <summary>
        /// KJ监测系统（SQL Server）连接串
        /// </summary>
        public static string GetKJSQLServerConnString
        {
            get
            {
                // The key has no "Get" prefix, unlike the property name, so the config entry must
                // be named KJSQLServerConnString.
                return ConfigurationManager.AppSettings["KJSQLServerConnString"];
            }
        }
        /// <summary>
        /// Reads the KJ SQL Server database name from the KJSQLServerDBName key.
        /// </summary>
        public static string GetKJSQLServerDBName
        {
            get
            {
                return ConfigurationManager.AppSettings["KJSQLServerDBName"];
            }
        }
        /// <summary>
        /// Reads the KJ SQL Server database owner from the KJSQLServerDBOwner key.
        /// </summary>
        public static string GetKJSQLServerDBOwner
        {
            get
            {
                return ConfigurationManager.AppSettings["KJSQLServerDBOwner"];
            }
        }
        /// <summary>
        /// MSRP主库名称
        /// </summary>
        public static string ProMainDBName
        {
            get
            {
                return ConfigurationManager.AppSettings["MainDBName"];
            }
        }
        /// <summary>
        /// Reads the owner of the MSRP main database from the MainDBOwner key.
        /// </summary>
        public static string ProMainDBOwner
        {
            get
            {
                return ConfigurationManager.AppSettings["MainDBOwner"];
            }
        }
    }
}
