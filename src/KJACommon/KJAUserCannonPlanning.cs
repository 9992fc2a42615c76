/*
 * Loads the newest blast plan for one working face that is not yet marked used, and can later mark
 * that plan used. The constructor runs the query once through KJAZipClassName.FunFillTable and
 * copies the row into read-only fields. FunSetThisPlanUsed then updates the row with the same
 * PlanningID in the KJA database. Because the class is serializable, an instance can travel by
 * value to remote clients with the cannon-started notification.
 */
using System;
using System.Data;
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
        /// <summary>
        /// Stays -1 when no unused plan exists or the query fails, since FunFillTable returns null
        /// on error. The user then stays empty, the time stays at the default DateTime and the
        /// interval stays 0.
        /// </summary>
        private int m_PlanningID = -1;
        private string m_strUserID = "";
        private DateTime m_CreateTime;
        private int m_EffectTimeInterv = 0;

        /// <summary>
        /// 读取工作面最新的未使用计划
        /// </summary>
        public KJAUserCannonPlanning(string strWKFaceID)
        {
            DataTable PlanTab = KJAZipClassName.FunFillTable("SELECT TOP 1 PlanningID,UserID,CreateTime,EffectTimeInterv FROM "
                + KJAZipClassName.GetFullTableName(EnumTableName.UserCannonPlanning) + " WHERE WKFaceID=@WKFaceID AND IsUsed='0' ORDER BY CreateTime DESC",
                "@WKFaceID", strWKFaceID);
            if (PlanTab != null && PlanTab.Rows.Count > 0)
            {
                DataRow Row = PlanTab.Rows[0];
                // Convert throws on a null column and the constructor does not catch it, so a row
                // with a null PlanningID, CreateTime or EffectTimeInterv makes construction fail.
                m_PlanningID = Convert.ToInt32(Row["PlanningID"]);
                m_strUserID = Row["UserID"].ToString();
                m_CreateTime = Convert.ToDateTime(Row["CreateTime"]);
                m_EffectTimeInterv = Convert.ToInt32(Row["EffectTimeInterv"]);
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
                // Reported as success even when the update changed no row, for example when the ID
                // is still -1 and no row has that ID.
                return true;
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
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
