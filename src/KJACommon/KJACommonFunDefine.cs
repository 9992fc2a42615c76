/*
 * Two static helpers: one reads the clock of the KJA SQL Server and falls back to the local clock,
 * the other turns two times into a count of seconds.
 */
using System;
using System.Data.SqlClient;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 公共函数定义
    /// </summary>
    public class KJACommonFunDefine
    {
        /// <summary>
        /// 获取数据库服务器的当前时间，读取失败时取本机时间
        /// </summary>
        public static DateTime FunGetServerCurrentDate()
        {
            try
            {
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand MySQLCmd = ConnectDB.CreateCommand();
                using (ConnectDB)
                {
                    MySQLCmd.CommandText = "SELECT GetDate()";
                    ConnectDB.Open();
                    return Convert.ToDateTime(MySQLCmd.ExecuteScalar());
                }
            }
            catch
            {
                // Any failure lands here, from a bad connection string to a result that is not a
                // date, so callers get the local time with no sign that the server was not
                // reached.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// 两个时间之间的间隔（秒）
        /// </summary>
        public static float FunCaculateTimeInterveInSpacing(DateTime pStartTime, DateTime pEndTime)
        {
            // Negative when the end is before the start; 10:00:00 to 10:01:30 gives 90.
            return (float)(pEndTime - pStartTime).TotalSeconds;
        }
    }
}
