/*
 * Finds the working face a sensor is bound to. It uses two tables read from the MSRP main database
 * and cached in static fields shared by all instances. The constructor refreshes the cache when
 * told not to use it or when the cache is empty. It then filters the binding table by sensor code
 * and looks up the face row for the name and activity. Callers should test ProIsCreateCorrect,
 * because a sensor with no binding leaves every value at its empty default.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using IXVOTEC.MSRP.KJASystemInfo;
using IXVOTEC.MSRP.SystemConfig;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 工作面信息：传感器绑定的工作面、名称、是否活动、检测通道和局扇开关传感器。
    /// 工作面表和绑定表缓存在静态表中，由FunRefreshInitDataTableCol在每个采样周期开始时刷新
    /// </summary>
    public class WKFaceInfo
    {
        /// <summary>
        /// Both caches stay null until the first successful refresh, and after that they are
        /// replaced only as a pair.
        /// </summary>
        private static DataTable m_WorkFaceTab;
        private static DataTable m_RelatingTab;

        private string m_strWKFaceID = "";
        private string m_strWKFaceName = "";
        private string m_strCH4SensorCode1 = "";
        private string m_strPartWindEquSensorCode = "";
        private bool m_IsCreateCorrect = false;
        private bool m_IsActive = false;

        public WKFaceInfo()
        {
        }

        /// <summary>
        /// 由传感器编号查找其绑定的工作面
        /// </summary>
        /// <param name="strSensorCode">传感器编号</param>
        /// <param name="SensorType">GAS：绑定在任一瓦斯通道；WKFace：工作面的检测通道</param>
        /// <param name="IsUseInitDataTable">使用缓存的工作面表（没有缓存时读取）</param>
        public WKFaceInfo(string strSensorCode, EnuSensorType SensorType, bool IsUseInitDataTable)
        {
            // Passing false forces a reload for this lookup. Passing true reuses the cache unless
            // no load has succeeded yet.
            if (!IsUseInitDataTable || m_RelatingTab == null || m_WorkFaceTab == null)
            {
                FunRefreshInitDataTableCol();
            }
            // Still null here means no load has ever succeeded; the object stays unbound and
            // ProIsCreateCorrect stays false.
            if (m_RelatingTab == null || m_WorkFaceTab == null)
            {
                return;
            }

            // Quotes are doubled for the DataTable filter syntax, and a null code is searched as
            // an empty string.
            string strCode = (strSensorCode ?? "").Replace("'", "''");
            string strFilter = "CH4Sensor1Code='" + strCode + "'";
            if (SensorType == EnuSensorType.GAS)
            {
                // For GAS, sensor "T01" gives CH4Sensor1Code='T01' OR CH4Sensor2Code='T01'. WKFace
                // matches only the first channel.
                strFilter = strFilter + " OR CH4Sensor2Code='" + strCode + "'";
            }
            DataRow[] RelatingRows = m_RelatingTab.Select(strFilter);
            if (RelatingRows.Length < 1)
            {
                return;
            }

            // When several bindings match, the first row returned by Select is used.
            m_strWKFaceID = RelatingRows[0]["FaceID"].ToString();
            m_strCH4SensorCode1 = RelatingRows[0]["CH4Sensor1Code"].ToString();
            m_strPartWindEquSensorCode = RelatingRows[0]["PartWindEquSensorCode"].ToString();

            DataRow[] FaceRows = m_WorkFaceTab.Select("FaceID='" + m_strWKFaceID.Replace("'", "''") + "'");
            if (FaceRows.Length > 0)
            {
                m_strWKFaceName = FaceRows[0]["FaceName"].ToString();
                // Active needs both State 0 and FaceType 0. A null in either column throws out of
                // the constructor, since Convert.ToInt32 does not accept DBNull.
                m_IsActive = Convert.ToInt32(FaceRows[0]["State"]) == 0 && Convert.ToInt32(FaceRows[0]["FaceType"]) == 0;
            }
            // Set once a binding is found, even when the face row is missing and the name and
            // activity stay at their defaults.
            m_IsCreateCorrect = true;
        }

        /// <summary>
        /// 从MSRP主库刷新工作面表和传感器绑定表；读取失败时保留上次的表
        /// </summary>
        public static void FunRefreshInitDataTableCol()
        {
            try
            {
                // Reads through the SDE connection string, not the KJA one, and qualifies table
                // names as database.owner.
                SqlConnection ConnectDB = new SqlConnection(MSRPBaseConfig.Instance.MSRPSdeDBConnString);
                string strOwner = MSRPKJAConnInfo.ProMainDBName + "." + MSRPKJAConnInfo.ProMainDBOwner + ".";
                DataSet MyDataSet = new DataSet();
                using (ConnectDB)
                {
                    ConnectDB.Open();
                    new SqlDataAdapter("SELECT * FROM " + strOwner + "WFP_WorkFaceInfo", ConnectDB).Fill(MyDataSet, "WorkFace");
                    new SqlDataAdapter("SELECT * FROM " + strOwner + "WFP_WFSensorRelatingInfo", ConnectDB).Fill(MyDataSet, "Relating");
                }
                // The new tables are assigned only after both fills succeed, so a failure in
                // either fill keeps the earlier pair.
                m_WorkFaceTab = MyDataSet.Tables["WorkFace"];
                m_RelatingTab = MyDataSet.Tables["Relating"];
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        #region 属性声明
        public string ProWKFaceID
        {
            get
            {
                return m_strWKFaceID;
            }
            set
            {
                m_strWKFaceID = value;
            }
        }
        public string ProWKFaceName
        {
            get
            {
                return m_strWKFaceName;
            }
            set
            {
                m_strWKFaceName = value;
            }
        }
        /// <summary>
        /// 工作面的检测通道
        /// </summary>
        public string CH4SensorCode1
        {
            get
            {
                return m_strCH4SensorCode1;
            }
        }
        /// <summary>
        /// 局扇开关传感器，空表示没有
        /// </summary>
        public string ProPartWindEquSensorCode
        {
            get
            {
                return m_strPartWindEquSensorCode;
            }
        }
        /// <summary>
        /// 找到了传感器的绑定
        /// </summary>
        public bool ProIsCreateCorrect
        {
            get
            {
                return m_IsCreateCorrect;
            }
        }
        /// <summary>
        /// 工作面活动（State=0 且 FaceType=0）
        /// </summary>
        public bool ProIsActive
        {
            get
            {
                return m_IsActive;
            }
        }
        #endregion
    }
}
