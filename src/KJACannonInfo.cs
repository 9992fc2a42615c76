/*
 * Holds one detected blast for a single sensor: its start, end and peak points, a length value
 * that divides the peak when blasts are compared, and an optional plan ID and confirming user.
 * When the end point is set and a start point already exists, the code queries the database for
 * the highest stored reading between the two times and stores it as the peak. The start point
 * therefore has to be set first for the peak to be filled. FunSaveCannonInfoToDB writes the blast
 * to the CANNONINFO table and replaces this sensor's row in the temporary table. The static
 * FunGetCannonInfoByDB reads the newest saved row back into a new instance.
 */
using System;
using System.Data.SqlClient;

using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJADataSampling
{
    [Serializable]
    public class KJACannonInfo
    {
        #region 
        /// <summary>
        /// The three codes are set only by the constructor. They choose the reading table the peak
        /// query runs against and are also saved with the blast.
        /// </summary>
        private string m_strSensorCode;
        private string m_strMineCode;
        private string m_strGroupCode;
        private IKJAPoint m_CannonStartPnt;
        private IKJAPoint m_CannonEndPnt;
        /// <summary>
        /// Filled by the end-point setter from the database, or directly through ProPeakValuePnt
        /// when a saved row is read back. It stays null until then, and is set to null again when
        /// the peak query fails.
        /// </summary>
        private IKJAPoint m_PeakPnt;
        /// <summary>
        /// Saved in the StartTime column in place of the start point's own time; the detector sets
        /// it to the first buffered point's time.
        /// </summary>
        private DateTime m_PlanStartTime;
        private bool m_IsStartCannon = false;
        /// <summary>
        /// Defaults to 2 until set. ProCannonLenth and the read-only ProLenth both expose this same
        /// field.
        /// </summary>
        private float m_Lenth = 2.0f;

        /// <summary>
        /// Stays -1 when no plan was attached, and is saved as -1 in that case.
        /// </summary>
        private int m_CannonPlanID = -1;
        private string m_strConfirmUserID = "";
        #endregion

        #region 构造与属性
        /// <summary>
        /// Only stores the codes; the points, plan, length and user are filled in afterwards
        /// through the properties.
        /// </summary>
        public KJACannonInfo(string strSensorCode, string strMineCode, string strGroupCode)
        {
            m_strSensorCode = strSensorCode;
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
        }


    public bool ProIsStartCannon 
    {
        get
        {
            return m_IsStartCannon;
        }
        set
        {
            m_IsStartCannon = value;
        }
    }

    public IKJAPoint ProCannonStartPnt 
    {
        get
        {
            return m_CannonStartPnt;
        }
        set
        {
            this.m_CannonStartPnt = value;
        }
    }
    /// <summary>
    /// Each time the setter runs with a start point present, it opens a database connection, runs
    /// the peak query and replaces any peak that was set before.
    /// </summary>
    public IKJAPoint ProCannonEndPnt
    {
        get
        {
            return this.m_CannonEndPnt;
        }
        set
        {
            this.m_CannonEndPnt = value;
            if (this.m_CannonStartPnt != null)
            {
                this.m_PeakPnt = this.FunGetMaxValueInCannon();
            }
        }
    }

    
    public float ProCannonLenth
    {
        get
        {
            return this.m_Lenth;
        }
        set
        {
            this.m_Lenth = value;
        }
    }
    /// <summary>
    /// Setting the peak here skips the query. A later end-point assignment with a start point
    /// present overwrites it.
    /// </summary>
    public IKJAPoint ProPeakValuePnt
    {
        get
        {
            return this.m_PeakPnt;
        }
        set
        {
            this.m_PeakPnt = value;
        }
    }

    public float ProLenth
    {
        get
        {
            return this.m_Lenth;
        }
    }
    public int ProCannonPlanID
    {
        get
        {
            return this.m_CannonPlanID;
        }
        set
        {
            this.m_CannonPlanID = value;
        }
    }
    public string ProConfirmUserID
    {
        get
        {
            return this.m_strConfirmUserID;
        }
        set
        {
            this.m_strConfirmUserID = value;
        }
    }
    public DateTime ProCannonPlanStartTime
    {
        get
        {
            return this.m_PlanStartTime;
        }
        set
        {
            this.m_PlanStartTime = value;
        }
    }


    #endregion

        #region 方法

        
    /// <summary>
    /// Reads the stored readings strictly between start and end that equal the maximum. If several
    /// rows tie, the last row read wins. If there are none, an empty KJAPoint is returned, and null
    /// is returned on error, which is logged.
    /// </summary>
    public IKJAPoint FunGetMaxValueInCannon()
    {
        SqlConnection Connection = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
        SqlCommand Command = Connection.CreateCommand();
        SqlDataReader Reader;
        IKJAPoint pExistMaxPnt = new KJAPoint();
        try
        {
            // The inner query finds the highest value strictly between the two times, and the
            // outer query returns every row with that value. Readings exactly at the start or end
            // time are therefore never candidates. When several rows share the maximum, which one
            // the loop keeps depends on the order the server returns, because the query has no
            // ORDER BY.
            string strGetpassage = "SELECT DataValue,RecTime FROM " + KJAZipClassName.GetFullTableName(EnumTableName.KJSENSORVALUEINFO, this.m_strMineCode, this.m_strGroupCode, this.m_strSensorCode)
                + " WHERE RecTime >@StartTime AND RecTime" + "<@EndTime"
                + " AND DataValue IN (SELECT  MAX(DataValue) FROM " + KJAZipClassName.GetFullTableName(EnumTableName.KJSENSORVALUEINFO, this.m_strMineCode, this.m_strGroupCode, this.m_strSensorCode)
                + " WHERE RecTime >@StartTime AND RecTime" + "<@EndTime)";
            // The times are sent as strings with whole-second precision, so any fraction of a
            // second in the point times is dropped before the comparison.
            Command.Parameters.AddWithValue("@StartTime", this.m_CannonStartPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
            Command.Parameters.AddWithValue("@EndTime", this.m_CannonEndPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
            using (Connection)
            {
                Command.CommandText = strGetpassage;
                Connection.Open();
                Reader = Command.ExecuteReader();
                while (Reader.Read())
                {
                    pExistMaxPnt.ProDataTimeValue = (DateTime)Reader["RecTime"];
                    // The double cast works only when the column arrives as a double. Any other
                    // type throws, which ends in the catch and returns null.
                    pExistMaxPnt.ProSensorValue = (float)(double)Reader["DataValue"];
                }
                Connection.Close();
            }
            return pExistMaxPnt;
        }
        catch (Exception ex)
        {
            MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "获取放炮峰值出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            return null;
        }
    }

    /// <summary>
    /// 获取放炮的宽度。宽度为放炮从开始到结束持续的时间（分钟）
    /// </summary>
    public float FunGetWavWidth()
    {
        float outValue;
        // The helper's interval between start and end is divided by 60, so an interval of 900
        // gives 15. Both points must be set, or this line throws.
        float TimeInterve = KJACommonFunDefine.FunCaculateTimeInterveInSpacing(this.m_CannonStartPnt.ProDataTimeValue, this.m_CannonEndPnt.ProDataTimeValue);
        outValue = TimeInterve /60.0f;
        return outValue;
    }

    /// <summary>
    /// 保存放炮信息到数据库中，保存失败返回false
    /// </summary>
    public bool FunSaveCannonInfoToDB()
    {
        // Without both end points nothing is written. A database error (or a missing peak) is
        // logged and false is returned.
        if (m_CannonStartPnt == null || m_CannonEndPnt == null)
        {
            return false;
        }
        try
        {
            SqlConnection Connection = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
            SqlCommand com = Connection.CreateCommand();
            string strSql = "INSERT INTO " + KJAZipClassName.GetFullTableName(EnumTableName.CANNONINFO) + " (SensorCode,StartTime,EndTime,MaxValue,MaxTime,Distence,MineCode,GroupCode,CannonPlanID,UserID) VALUES("
                            + "@SensorCode,@StartTime,@EndTime,@MaxValue,@MaxTime,@Distence,@MineCode,@GroupCode,@CannonPlanID,@UserID)";

            // Run after the main insert, the delete and the temporary insert replace this mine,
            // group and sensor's rows with the blast just saved. All three statements share one
            // parameter set.
            string strDeleteTemp = "DELETE FROM " + KJAZipClassName.GetFullTableName(EnumTableName.CANNONINFOTEMP) + " WHERE MineCode=@MineCode AND GroupCode=@GroupCode AND SensorCode=@SensorCode";
            string strInsertTempSql = "INSERT INTO " + KJAZipClassName.GetFullTableName(EnumTableName.CANNONINFOTEMP) + " (SensorCode,StartTime,EndTime,MaxValue,MaxValueTime,Distence,MineCode,GroupCode) VALUES("
                            + "@SensorCode,@StartTime,@EndTime,@MaxValue,@MaxTime,@Distence,@MineCode,@GroupCode)";
            com.Parameters.AddWithValue("@SensorCode", this.m_strSensorCode ?? "");
            // StartTime holds the planned start time, not the start point's time. MaxTime fills
            // both the MaxTime column and, in the temporary table, MaxValueTime.
            com.Parameters.AddWithValue("@StartTime", this.m_PlanStartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            com.Parameters.AddWithValue("@EndTime", this.m_CannonEndPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
            com.Parameters.AddWithValue("@MaxValue", m_PeakPnt.ProSensorValue.ToString());
            com.Parameters.AddWithValue("@MaxTime", this.m_PeakPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
            com.Parameters.AddWithValue("@Distence", this.m_Lenth.ToString());
            com.Parameters.AddWithValue("@MineCode", m_strMineCode ?? "");
            com.Parameters.AddWithValue("@GroupCode", m_strGroupCode ?? "");
            com.Parameters.AddWithValue("@CannonPlanID", this.m_CannonPlanID);
            com.Parameters.AddWithValue("@UserID", this.m_strConfirmUserID ?? "");
            // The three statements run in order with no transaction. If the delete or the
            // temporary insert fails, the main row is already written and false is still returned.
            using (Connection)
            {
                com.CommandText = strSql;
                Connection.Open();
                com.ExecuteNonQuery();
                com.CommandText = strDeleteTemp;
                com.ExecuteNonQuery();
                com.CommandText = strInsertTempSql;
                com.ExecuteNonQuery();
                Connection.Close();
            }
            return true;
        }
        catch (Exception ex)
        {
            MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "保存放炮信息出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            return false;
        }
    }

    #region 从数据库中获取放炮信息


    /// <summary>
    /// Reads the latest saved blast (by end time) back from CannonInfo. The start and end points
    /// carry only their times, since the table keeps no values for them. Null when there is no
    /// row or on error.
    /// </summary>
    public static KJACannonInfo FunGetCannonInfoByDB()
    {
        try
        {
            KJACannonInfo pCannonInfo = null;
            SqlConnection Connection = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
            SqlCommand Command = Connection.CreateCommand();
            Command.CommandText = "SELECT TOP 1 * FROM " + KJAZipClassName.GetFullTableName(EnumTableName.CANNONINFO) + " ORDER BY EndTime DESC";
            using (Connection)
            {
                Connection.Open();
                SqlDataReader Reader = Command.ExecuteReader();
                if (Reader.Read())
                {
                    pCannonInfo = new KJACannonInfo(Reader["SensorCode"].ToString(), Reader["MineCode"].ToString(), Reader["GroupCode"].ToString());
                    // The end point is set before the start point, so its setter runs no peak query.
                    pCannonInfo.ProCannonEndPnt = new KJAPoint();
                    pCannonInfo.ProCannonEndPnt.ProDataTimeValue = Convert.ToDateTime(Reader["EndTime"]);
                    pCannonInfo.ProCannonStartPnt = new KJAPoint();
                    pCannonInfo.ProCannonStartPnt.ProDataTimeValue = Convert.ToDateTime(Reader["StartTime"]);
                    // The plan start time is read from StartTime, which the save filled from the
                    // plan start time, so this value survives a save and reload; the start point
                    // gets the same time.
                    pCannonInfo.ProCannonPlanStartTime = pCannonInfo.ProCannonStartPnt.ProDataTimeValue;
                    pCannonInfo.ProPeakValuePnt = new KJAPoint();
                    pCannonInfo.ProPeakValuePnt.ProSensorValue = Convert.ToSingle(Reader["MaxValue"]);
                    pCannonInfo.ProPeakValuePnt.ProDataTimeValue = Convert.ToDateTime(Reader["MaxTime"]);
                    pCannonInfo.ProCannonLenth = Convert.ToSingle(Reader["Distence"]);
                    pCannonInfo.ProCannonPlanID = Convert.ToInt32(Reader["CannonPlanID"]);
                    pCannonInfo.ProConfirmUserID = Reader["UserID"].ToString();
                }
                Connection.Close();
            }
            return pCannonInfo;
        }
        catch (Exception)
        {
            // Nothing is logged here, so callers cannot tell an empty table from a failure.
            return null;
        }
    }
        #endregion

        #endregion
    }
}
