using System;
using System.Data.SqlClient;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 用户放炮计划：工作面最新的一条未使用计划，没有时ProPlanningID为-1
    /// </summary>
    [Serializable]
    public class KJAUserCannonPlanning
    {
        private int m_PlanningID = -1;
        private string m_strUserID = "";
        private DateTime m_CreateTime;
        private int m_EffectTimeInterv = 0;

        /// <summary>
        /// 读取工作面最新的未使用计划
        /// </summary>
        public KJAUserCannonPlanning(string strWKFaceID)
        {
            try
            {
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand MySQLCmd = ConnectDB.CreateCommand();
                MySQLCmd.CommandText = "SELECT TOP 1 PlanningID,UserID,CreateTime,EffectTimeInterv FROM "
                    + KJAZipClassName.GetFullTableName(EnumTableName.UserCannonPlanning)
                    + " WHERE WKFaceID=@WKFaceID AND IsUsed='0' ORDER BY CreateTime DESC";
                MySQLCmd.Parameters.AddWithValue("@WKFaceID", (object)strWKFaceID ?? "");
                using (ConnectDB)
                {
                    ConnectDB.Open();
                    SqlDataReader Reader = MySQLCmd.ExecuteReader();
                    if (Reader.Read())
                    {
                        m_PlanningID = Convert.ToInt32(Reader["PlanningID"]);
                        m_strUserID = Reader["UserID"].ToString();
                        m_CreateTime = Convert.ToDateTime(Reader["CreateTime"]);
                        m_EffectTimeInterv = Convert.ToInt32(Reader["EffectTimeInterv"]);
                    }
                }
            }
            catch (Exception ex)
            {
                m_PlanningID = -1;
                MonitorCommon.MSRPDiagnostics.Instance.LoginEvent(this, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// 把本计划标为已使用
        /// </summary>
        public bool FunSetThisPlanUsed()
        {
            try
            {
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand MySQLCmd = ConnectDB.CreateCommand();
                MySQLCmd.CommandText = "UPDATE " + KJAZipClassName.GetFullTableName(EnumTableName.UserCannonPlanning)
                    + " SET IsUsed=1 WHERE PlanningID=@PlanningID";
                MySQLCmd.Parameters.AddWithValue("@PlanningID", m_PlanningID);
                using (ConnectDB)
                {
                    ConnectDB.Open();
                    MySQLCmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LoginEvent(this, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        #region 属性声明
        public int ProPlanningID
        {
            get
            {
                return m_PlanningID;
            }
        }
        public string ProUserID
        {
            get
            {
                return m_strUserID;
            }
        }
        public DateTime ProPlanningCreateTime
        {
            get
            {
                return m_CreateTime;
            }
        }
        /// <summary>
        /// 计划的有效时长（小时）
        /// </summary>
        public int ProPlanningEffectTimeInterv
        {
            get
            {
                return m_EffectTimeInterv;
            }
        }
        #endregion
    }
}
