/*
 * Holds, for each sensor, the newest save time found in the save log, so CheckDataPlan can decide
 * whether the sensor is due for a move. FunGetSaveLogTable reads the newest SaveTime per sensor
 * and save mode in one query. FunGetSensorSaveInfoCol builds one object per index row from that
 * table, keyed by SensorCode, and each constructor calls FunGetSaveInfo to pick that sensor's
 * newest row. FunReNewAllSensorSaveInfo rereads the log and refreshes existing objects in place
 * without adding or removing sensors.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Diagnostics;
using System.Timers;
using MonitorCommon;
using IXVOTEC.MSRP.KJASystemInfo;
using IXVOTEC.MSRP.KJACommon;


namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 传感器数据移动信息，用来保存传感器的数据移动信息，根据情况确定数据允许移动到历史统信息
    /// </summary>
    public class SensorMoveSaveInfo
    {

        /// <summary>
        /// 保存实体的构造函数
        /// </summary>
        /// <param name="strSensorCode">传感器编号</param>
        /// <param name="strMineCode">矿编号</param>
        /// <param name="strGroupCode">组编号</param>
        /// <param name="SaveLogTab">保存日志表</param>
        public SensorMoveSaveInfo(string strSensorCode, string strMineCode, string strGroupCode,DataTable SaveLogTab)
        {
            // The save state is read at once, so a new object is ready for ProIsSaveInfoNull and
            // ProLastSaveTime as soon as it is built.
            m_SensorCode = strSensorCode;
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
            m_SaveLogTab = SaveLogTab;

           
            FunGetSaveInfo(SaveLogTab, strSensorCode);
        }

        /// <summary>
        /// 获取语句表
        /// </summary>
        /// <param name="SaveLogTab"></param>
        /// <param name="strSensorCode"></param>
        /// <returns></returns>
        private bool FunGetSaveInfo(DataTable SaveLogTab, string strSensorCode)
        {
            try
            {
                // The log table is grouped by SensorCode and SaveMode, so a sensor can have
                // several rows. The latest across modes comes first.
                DataRow[] rows = SaveLogTab.Select("SensorCode='" + strSensorCode.Replace("'", "''") + "'", "SaveTime DESC");

                // No row means the sensor has never been logged; CheckDataPlan then writes just a
                // log row for it.
                if (rows.Length > 0)
                {
                    DataRow dataRow = rows[0];

                    // 获取上次保存时间
                    m_LastSaveTime = Convert.ToDateTime(dataRow["SaveTime"].ToString());
                    m_IsNull = false;
                }
                // 第一次保存
                else
                {
                    m_IsNull = true;
                }

                return true;
            }
            catch(Exception ex)
            {
                // If SaveTime cannot be converted, the fields keep their previous values; for a
                // new object that is m_IsNull false and DateTime.MinValue, which CheckDataPlan's
                // 24-hour test treats as overdue.
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
                return false;
            }

        }


        /// <summary>
        /// 重新获取实体信息
        /// </summary>
        /// <param name="SaveLogTab">保存日志表</param>
        /// <returns>获取实体是否成功</returns>
        public bool FunReNewInfo(DataTable SaveLogTab)
        {
            try
            {
                // 更新保存表，重新获取实体信息
                m_SaveLogTab = SaveLogTab;
                // A failed reload keeps the previous values and returns false.
                return FunGetSaveInfo(m_SaveLogTab, m_SensorCode);
            }
            catch (Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
                return false;
            }

        }

        /// <summary>
        /// 获取保存数据表
        /// </summary>
        /// <param name="strMineCode">矿编号</param>
        /// <param name="strGroupCode">组编号</param>
        /// <returns>语句表</returns>
        public static DataTable FunGetSaveLogTable(string strMineCode, string strGroupCode)
        {
            try
            {
                SqlConnection		ConnectDB=new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlDataAdapter		MyDataAdapter;
                DataSet				MyDataSet=new DataSet();
                DataTable			MyDataTable;

                // Latest save time per sensor and save mode. On failure null is returned, and
                // FunGetSensorSaveInfoCol then gives no sensor's save state.
                string ReadSql = "SELECT MAX(SaveTime) AS SaveTime, SensorCode,SaveMode FROM " + KJAZipClassName.GetFullTableName(EnumTableName.Sys_ReadNormalDataLog, strMineCode, strGroupCode) + " GROUP BY SensorCode,SaveMode";

                using (ConnectDB)
                {
                    ConnectDB.Open();
                    MyDataAdapter = new SqlDataAdapter(ReadSql, ConnectDB);
                    MyDataAdapter.Fill(MyDataSet, "SaveLogTab");
                    MyDataTable = MyDataSet.Tables["SaveLogTab"];
                    ConnectDB.Close();
                }

                // Columns are SaveTime, SensorCode and SaveMode; FunGetSaveInfo filters them by
                // SensorCode and sorts on SaveTime.
                return MyDataTable;
            }
            catch(Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// 获取传感器的设置情况
        /// </summary>
        /// <param name="strMineCode">矿编号</param>
        /// <param name="strGroupCode">组编号</param>
        /// <param name="SensorIndexTable">传感器索引表</param>
        /// <returns>获取传感器的保存信息</returns>
        public static Hashtable FunGetSensorSaveInfoCol(string strMineCode, string strGroupCode,DataTable SensorIndexTable)
        {
            // The log is read once and shared by every object built below.
            DataTable SaveLogTable = FunGetSaveLogTable(strMineCode, strGroupCode);
            Hashtable tempTable = new Hashtable();
            DataRow dataRow;
            string strSensorCode;
            SensorMoveSaveInfo moveSaveInfo;

            // 保存日志读取失败时不给出保存情况，本次不移动任何传感器
            if (SaveLogTable == null)
                return tempTable;

            // One entry per index row, in row order.
            for (int i = 0; i < SensorIndexTable.Rows.Count;i++ )
            {
                try
                {
                    // 传感器的编号
                    dataRow = SensorIndexTable.Rows[i];
                    strSensorCode = dataRow["SensorCode"].ToString();

                    moveSaveInfo = new SensorMoveSaveInfo(strSensorCode, strMineCode, strGroupCode, SaveLogTable);
                    // Hashtable.Add throws on a repeated SensorCode; the catch logs it and the
                    // first entry stays.
                    tempTable.Add(strSensorCode, moveSaveInfo);
                }
                catch(Exception ex)
                {
                    MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), EventLogEntryType.Error);
                }
            }


            return tempTable;
        }

        /// <summary>
        /// 重新初始化语句状态信息
        /// </summary>
        /// <param name="SensorSaveInfoCol"></param>
        /// <returns></returns>
        public static bool FunReNewAllSensorSaveInfo(ref Hashtable SensorSaveInfoCol,string strMineCode, string strGroupCode)
        {
            try
            {
                // If this read fails, null is passed to each object; the Select in FunGetSaveInfo
                // then throws inside its own try, so each object logs and keeps its old state.
                DataTable SaveLogTable = FunGetSaveLogTable(strMineCode, strGroupCode);

                // 重新获取传感器的状态信息
                foreach (SensorMoveSaveInfo SensorSaveInfo in SensorSaveInfoCol.Values)
                {
                    // Only existing entries are refreshed; sensors new to the index are not added
                    // here.
                    SensorSaveInfo.FunReNewInfo(SaveLogTable);
                }

                return true;
            }
            catch (Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), EventLogEntryType.Error);
                return false;
            }
        }


        #region 属性声明

        /// <summary>
        /// 上次保存时间
        /// </summary>
        public DateTime ProLastSaveTime
        {
            get
            {
                return m_LastSaveTime;
            }
        }
        /// <summary>
        /// 矿编号
        /// </summary>
        public string ProGetMineCode
        {
            get
            {
                return m_strMineCode;
            }
        }

        /// <summary>
        /// 组编号
        /// </summary>
        public string ProGetGroupCode
        {
            get
            {
                return m_strGroupCode;
            }
        }

        /// <summary>
        /// 传感器编号
        /// </summary>
        public string ProGetSensorCode
        {
            get
            {
                return m_SensorCode;
            }
        }

        /// <summary>
        /// 保存记录是否为空
        /// </summary>
        public bool ProIsSaveInfoNull
        {
            get
            {
                // True when the last FunGetSaveInfo found no log row; ProLastSaveTime holds a read
                // value only when this is false.
                return m_IsNull;
            }
        }

        #endregion

        #region 字段声明

        /// <summary>
        /// DateTime.MinValue until a log row is read.
        /// </summary>
        private DateTime m_LastSaveTime;

        private bool m_IsNull = false;
        private string m_strMineCode;
        private string m_strGroupCode;
        private DataTable m_SaveLogTab;
        private string m_SensorCode;

        #endregion
    }
}
