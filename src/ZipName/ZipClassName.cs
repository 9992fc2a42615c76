/*
 * Returns this service's mine code and group code from appSettings on each access. A missing key
 * gives null.
 */
using System;
using System.Configuration;

namespace IXVOTEC.MSRP.ZipName
{
    /// <summary>
    /// 本服务的矿编号和组编号，读取App.config的appSettings
    /// </summary>
    public class ZipClassName
    {
        public static string MineCode
        {
            get
            {
                return ConfigurationManager.AppSettings["MineCode"];
            }
        }
        public static string GroupCode
        {
            get
            {
                return ConfigurationManager.AppSettings["GroupCode"];
            }
        }
    }
}
