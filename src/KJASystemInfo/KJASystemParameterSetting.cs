/*
 * Reads the sampling and data-transfer settings for one mine and group once, at construction, and
 * exposes them read-only. Nothing is read again later, so changes to the table need a new
 * instance.
 */
using System;
using System.Data;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// 系统参数（SystemParameter表中本矿本组的一行），没有时各值为0
    /// </summary>
    public class KJASystemParameterSetting
    {
        private int m_CheckInterv = 0;
        private string m_strCheckTime = "";
        private int m_RealDataInterv = 0;
        private int m_SampleInterv = 0;
        private int m_KJType = 0;

        public KJASystemParameterSetting(string strMineCode, string strGroupCode)
        {
            // Only the first returned row is used. With no row, or a failed query, every number
            // stays 0 and CheckTime stays empty.
            DataTable ParaTab = KJAZipClassName.FunFillTable("SELECT CheckInterv,CheckTime,RealDataInterv,SampleInterv,KJType FROM "
                + KJAZipClassName.GetFullTableName(EnumTableName.SystemParameter) + " WHERE MineCode=@MineCode AND GroupCode=@GroupCode",
                "@MineCode", strMineCode, "@GroupCode", strGroupCode);
            if (ParaTab != null && ParaTab.Rows.Count > 0)
            {
                DataRow Row = ParaTab.Rows[0];
                // Convert throws on a null column, and nothing here catches it.
                m_CheckInterv = Convert.ToInt32(Row["CheckInterv"]);
                // Trimmed, so a stored " 3 " reads as "3".
                m_strCheckTime = Row["CheckTime"].ToString().Trim();
                m_RealDataInterv = Convert.ToInt32(Row["RealDataInterv"]);
                m_SampleInterv = Convert.ToInt32(Row["SampleInterv"]);
                // Any value other than 1 means KJ2005, including the default 0.
                m_KJType = Convert.ToInt32(Row["KJType"]);
            }
        }

        /// <summary>
        /// 数据转移检测间隔（小时）
        /// </summary>
        public int GetCheckInterv
        {
            get
            {
                return m_CheckInterv;
            }
        }
        /// <summary>
        /// 全部转移的时刻（小时，不补零）
        /// </summary>
        public string GetCheckTime
        {
            get
            {
                return m_strCheckTime;
            }
        }
        /// <summary>
        /// 近期表保留的天数
        /// </summary>
        public int GetRealDataInterv
        {
            get
            {
                return m_RealDataInterv;
            }
        }
        /// <summary>
        /// 采样间隔（毫秒）
        /// </summary>
        public int GetSampleInterv
        {
            get
            {
                return m_SampleInterv;
            }
        }
        /// <summary>
        /// KJ系统类型：1为KJ2003，其它为KJ2005
        /// </summary>
        public int KJType
        {
            get
            {
                return m_KJType;
            }
        }
    }
}
