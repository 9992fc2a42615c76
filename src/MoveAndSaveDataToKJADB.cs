/*
 * Copies the current per-sensor values into the central SQL Server database and moves aged rows
 * into history tables. The constructor reloads the sensor index for a mine and group into a static
 * table that all instances share. Both public methods walk that index, look each sensor code up in
 * the Hashtable they are given and use the table names stored in the index row.
 * MoveAndSaveSenosrValue inserts one row per sensor into its recent-data or operation-log table
 * depending on the sensor state. SaveSensorInfoToHistoryTable copies and deletes recent rows older
 * than a cutoff, and per-sensor database errors are logged while the loop goes on.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections;
using System.Timers;
using IXVOTEC.MSRP.ZipName;
using IXVOTEC.MSRP.KJASystemInfo;
using IXVOTEC.MSRP.KJACommon;

namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 一个处理传感器数据提取和存储的过程
    /// </summary>
    public class MoveAndSaveDataToKJADB
    {
        //表示传感器索引信息
        private static DataTable m_SensorIndexTable;
        private string m_MineCode;
        private string m_GroupCode;
        /// <summary>
        /// Supplies GetRealDataInterv, the number of days subtracted from a sensor's record time to
        /// get the history cutoff.
        /// </summary>
        private KJASystemParameterSetting m_SysSetting;

        public MoveAndSaveDataToKJADB(string strMineCode, string strGroupCode, KJASystemParameterSetting CurrentKJAInfoSetting)
        {
            m_MineCode = strMineCode;
            m_GroupCode = strGroupCode;
            m_SysSetting = CurrentKJAInfoSetting;

            // The result is ignored. On failure the static index keeps whatever an earlier call
            // loaded, or stays null if none did, and then both save methods throw inside their
            // outer try and return false.
            ReNewSensorIndexTable(strMineCode,strGroupCode);

        }

        /// <summary>
        /// 把当前存储的传出感器信息保存到传感器信息表中,保存的当前时间，KJA的更新时间，传感器编码，传感器的值，
        /// </summary>
        /// <param name="SensorValueCol"></param>
        /// <returns></returns>
        public bool MoveAndSaveSenosrValue(Hashtable SensorValueCol)
        {
            // Holds the last SQL text sent, so the outer error log can show it.
            string strExecuteInfo="";
            string strExecuteSQL = "";
			SqlParameter[] SQLParams;
			float fResultValue;
			float fResultKV;
			
            try
            {

                for (int i = 0; i < m_SensorIndexTable.Rows.Count; i++)
                {
                    DataRow ConRow = m_SensorIndexTable.Rows[i];
                    string strSensorCode = ConRow["SensorCode"].ToString();
                    string strSensorRecentTable = ConRow["RecentDataTable"].ToString();
                    string strSensorLogTable = ConRow["OperLogTable"].ToString();

                    // The Hashtable indexer yields null for a code with no stored value, and those
                    // sensors are skipped. Every other sensor has ProSensorIsNew cleared, even
                    // when its state leads to no insert.
                    KJSensorValueInfo CurrentInfo = (KJSensorValueInfo)SensorValueCol[strSensorCode];

                    if (CurrentInfo == null)
                        continue;
                    //判断是否为新的传感器
                   CurrentInfo.ProSensorIsNew = false;


                    //判断传感器状态
                    if (CurrentInfo.ProSensorStateValue == SensorState.RealData)
                    {
                        // The value is turned into text and parsed back. A failed parse stores 0
                        // instead of skipping the sensor.
                        string strValueData = CurrentInfo.RealDataValue.ToString();
						fResultValue =0;
                        try
                        {
                             fResultValue = Convert.ToSingle(strValueData);
                        }
                        catch
                        {
                            fResultValue = 0;
                        }
 
						fResultKV=0;
                    	// A KV value that IsNumeric rejects is written as 0.
                    	bool IsNum = KJAZipClassName.IsNumeric(CurrentInfo.ProKV.ToString(), ref fResultKV);
                        if (!IsNum)
                            fResultKV = 0.00f;
						
					
                        // Recent-data insert into the table named in the index row. Values go in
                        // as parameters, with booleans as 1 or 0 and a null record time as an
                        // empty string.
                        strExecuteSQL = "INSERT INTO "
                            + KJAZipClassName.GetFullTableNameByShortName(strSensorRecentTable)
                            + "(SensorCode,DataValue,Color,RecTime,Perp,Flag,KvValue) "
                            + "VALUES(@SensorCode,@DataValue,@Color,@RecTime,@Perp,@Flag,@KvValue)";
                        SQLParams = new SqlParameter[] {
                            new SqlParameter("@SensorCode", strSensorCode),
                            new SqlParameter("@DataValue", fResultValue),
                            new SqlParameter("@Color", CurrentInfo.ColorValue ? 1 : 0),
                            new SqlParameter("@RecTime", CurrentInfo.RecTimeValue ?? ""),
                            new SqlParameter("@Perp", CurrentInfo.PrepValue),
                            new SqlParameter("@Flag", CurrentInfo.FlagValue ? 1 : 0),
                            new SqlParameter("@KvValue", fResultKV) };

                    }
                    //判断传感器状态
                    else if (CurrentInfo.ProSensorStateValue == SensorState.OperRecord)
                    {
                        // Operation records go to the sensor's log table with three columns only.
                        // Any state other than these two writes nothing.
                        strExecuteSQL = "INSERT INTO "
                            + KJAZipClassName.GetFullTableNameByShortName(strSensorLogTable)
                            + "(SensorCode,DataValue,RecTime) "
                            + "VALUES(@SensorCode,@DataValue,@RecTime)";
                        SQLParams = new SqlParameter[] {
                            new SqlParameter("@SensorCode", CurrentInfo.GetSensorCode ?? ""),
                            new SqlParameter("@DataValue", CurrentInfo.ProOperValue ?? ""),
                            new SqlParameter("@RecTime", CurrentInfo.RecTimeValue ?? "") };

                    }

                    else
                        continue;

                    // Each insert opens its own connection. A failure is logged with the SQL text
                    // and the next sensor is processed.
                    try
                    {
                        //执行插入操作
                        SqlConnection conn = new SqlConnection(MSRPKJAConnInfo.KJAConnString + ";Connection Timeout=1000;Connection LifeTime=0");
                        SqlCommand cmd = conn.CreateCommand();
                        using (conn)
                        {
                            cmd.CommandText = strExecuteSQL;
                            cmd.Parameters.AddRange(SQLParams);
                            strExecuteInfo = strExecuteSQL;
                            conn.Open();
                            cmd.ExecuteNonQuery();
                            conn.Close();
                        }

                    }
                    catch (Exception ex)
                    {

                        MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this,"写入传感器值时出错:" + 
                            ex.ToString() + "SQL语句为" + strExecuteSQL,System.Diagnostics.EventLogEntryType.Error);
                    }
                    
                }
                // True even when some inserts failed. It is false only when the loop itself
                // throws, for example when no index has been loaded.
                return true;
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, ex.ToString() +
                    "SQL语句为" + strExecuteInfo,System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// 一分钟或者同等级时间间隔一次；将实时数据表中的信息移动个历史信息表中，同时删除实时数据表信息，
        /// </summary>
        /// <returns></returns>
        public bool SaveSensorInfoToHistoryTable(Hashtable SensorValueCol)
        {

            try
            {
                string strSensorRecentTable;
                string strSensorHistoryTable;
                string strSensorCode = "";

                string strTempSQLSentence;
                string strTempDeleteSentence;
                string strLastSaveTime = "";
                DateTime SaveHistoryTime,CutoffTime,SaveRecentTime;

                for (int i = 0; i < m_SensorIndexTable.Rows.Count; i++)
                {

                    DataRow ConRow = m_SensorIndexTable.Rows[i];
                    //存储传感器数据的实时数据表
                    strSensorRecentTable = ConRow["RecentDataTable"].ToString();
                    //存储历史数据的表
                    strSensorHistoryTable = ConRow["HistDataTable"].ToString();

                    strSensorCode = ConRow["SensorCode"].ToString();

                    KJSensorValueInfo CurrentInfo = (KJSensorValueInfo)SensorValueCol[strSensorCode];

                    // 没有实时值的传感器跳过
                    if (CurrentInfo == null)
                        continue;

                    //此情况下传感器是运行状态的时候，才有存历史数据的情况
                    if (CurrentInfo.ProSensorStateValue == SensorState.Calibration || 
                        CurrentInfo.ProSensorStateValue == SensorState.Testing)
                        continue;

                    // An empty last-save time falls back to the latest SaveTime in the record
                    // table, or to one hour before now if that lookup fails.
                    strLastSaveTime = CurrentInfo.ProLastSaveToHistoryTime;

                    if (strLastSaveTime == "")
                    {
                        strLastSaveTime = FunRecentSaveTime().ToString();
                    }

                    // Convert.ToDateTime throws on text it cannot parse. That exception reaches
                    // the outer catch and ends the whole pass with false, not just this sensor.
                    SaveHistoryTime = Convert.ToDateTime(strLastSaveTime);

                    //把最近的实时数据保存到历史数据表中,仅保存24小时的数据
                    SaveRecentTime = Convert.ToDateTime(CurrentInfo.RecTimeValue);
                    // The cutoff is RecTime minus GetRealDataInterv days. For example, RecTime
                    // 10:00 with an interval of 1 gives 10:00 the day before. A last save later
                    // than the cutoff skips the sensor. The cutoff goes into the SQL with its full
                    // date and time.
                    CutoffTime = SaveRecentTime.AddDays(-1 * 
                        m_SysSetting.GetRealDataInterv);
                    // Example: a last save at 08:00 yesterday is earlier than a cutoff of 10:00
                    // yesterday, so every recent row with RecTime before 10:00 yesterday is moved.
                    if (SaveHistoryTime > CutoffTime)
                        continue;

                    // Copies eight columns, including EvFlag, which MoveAndSaveSenosrValue does
                    // not write, so history receives whatever the recent table holds for it.
                    strTempSQLSentence = " INSERT INTO " + KJAZipClassName.GetFullTableNameByShortName(strSensorHistoryTable) +
                        "(SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag,KvValue) "
                        + "SELECT SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag,KvValue FROM " +
                        KJAZipClassName.GetFullTableNameByShortName(strSensorRecentTable) +
                        " WHERE RecTime<'" + CutoffTime.ToString("yyyy-MM-dd HH:mm:ss") + "'";


                    // Uses the same cutoff text as the insert, so the delete targets the rows just
                    // copied.
                    strTempDeleteSentence = "DELETE FROM " + KJAZipClassName.GetFullTableNameByShortName(strSensorRecentTable) +
                        " WHERE RecTime<'" + CutoffTime.ToString("yyyy-MM-dd HH:mm:ss") + "'";

                    try
                    {
                        //执行插入操作
                        SqlConnection conn = new SqlConnection(MSRPKJAConnInfo.KJAConnString 
                            + ";Connection Timeout=1000;Connection LifeTime=0");
                        SqlCommand cmd = conn.CreateCommand();
                        using (conn)
                        {

                            // Insert runs before delete in one transaction so rows are copied
                            // before removal, or neither happens. An error is logged and the next
                            // sensor proceeds.
                            cmd.CommandText = strTempSQLSentence;
                            conn.Open();
                            cmd.Transaction = conn.BeginTransaction();
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = strTempDeleteSentence;
                            cmd.ExecuteNonQuery();
                            cmd.Transaction.Commit();
                            conn.Close();
                        }

                    }
                    catch (Exception ex)
                    {
                        MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "移动传感器历史数据出错:" + ex.ToString(),
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                }

                // True even when single sensors failed and were only logged.
                return true;

            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), 
                    System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the latest SaveTime in the record table named from ZipClassName.MineCode and
        /// ZipClassName.GroupCode. An empty table gives DBNull, whose empty text fails the
        /// conversion, so that case and any other failure yield the current time minus one hour.
        /// </summary>
        private DateTime FunRecentSaveTime()
        {
            try
            {
                SqlConnection SQLServerconn = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand SQLCmd = SQLServerconn.CreateCommand();
                DateTime ReturnTime;

                string strCurrentTable = KJAZipClassName.GetFullTableName(EnumTableName.RecordTable, 
                    ZipClassName.MineCode, ZipClassName.GroupCode);
                string strSQLsentence;

                strSQLsentence = "SELECT MAX(SaveTime) AS A FROM " + strCurrentTable;

                using (SQLServerconn)
                {
                    SQLCmd.CommandText = strSQLsentence;
                    SQLServerconn.Open();
                    ReturnTime = Convert.ToDateTime(SQLCmd.ExecuteScalar().ToString());
                    SQLServerconn.Close();
                    return ReturnTime;
                }

            }
            catch
            {
                return System.DateTime.Now.AddHours(-1);
            }

        }
        
        /// <summary>
        /// 初始化当前系统的传感器的信息
        /// </summary>
        /// <returns></returns>
        public static bool ReNewSensorIndexTable(string strMineCode, string strGroupCode)
        {
            try
            {
                SqlConnection SQLServerconn = new SqlConnection(MSRPKJAConnInfo.KJAConnString);

                SqlDataAdapter KJDataAdapter;
                DataSet myDataSet = new DataSet();
                DataTable CurrentTable;

                string strSQLSentence = "SELECT * FROM " + KJAZipClassName.
                    GetFullTableName(EnumTableName.SensorIndex, strMineCode, strGroupCode);

                using (SQLServerconn)
                {
                    SQLServerconn.Open();
                    KJDataAdapter = new SqlDataAdapter(strSQLSentence, SQLServerconn);
                    KJDataAdapter.Fill(myDataSet, "SensorIndex");
                    CurrentTable = myDataSet.Tables["SensorIndex"];
                    SQLServerconn.Close();
                }

                // Static assignment, so every MoveAndSaveDataToKJADB instance then uses this
                // index, whichever mine and group loaded it.
                m_SensorIndexTable = CurrentTable;
                // An empty index is logged with its query and still counts as success. Both save
                // methods then loop zero times and return true.
                if (m_SensorIndexTable.Rows.Count < 1)
                    MonitorCommon.MSRPDiagnostics.Instance.LogEvent("当前传感器索引表没有数据:(" + strSQLSentence + ")");

                return true;
            }
            catch (Exception ex)
            {
                // On failure the previous static table stays in place and false is returned.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }

        }


    }
}
