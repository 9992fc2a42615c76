/*
 * Loads, when constructed, the spray-factor limits for one mine and group, the face-to-sensor
 * binding table and the active faces of that mine, and then answers which active face a given
 * sensor is bound to. The constructor runs the database reads one after another and then builds
 * the flag-parameter object. Each read catches and logs its own errors, leaving a zero, null or
 * partly filled value in place. FunIsSensorInActiveWorkSpace uses only these cached results, so
 * database changes are not seen until a new instance is built.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using IXVOTEC.MSRP.SystemConfig;
using IXVOTEC.MSRP.KJASystemInfo;
using IXVOTEC.MSRP.KJACommon;

namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 喷雾因子参数类【外部可见类！！！】
    /// </summary>
    public class KJACannonCaculateParameter
    {
        private string m_strMineCode = "";         //矿井编号
        private string m_strGroupCode = "";     //机组编号   存放：每个参数类中，不需要赋值

        //喷雾因子相关参数
        private float m_WavPeakRatioMax = 0;     //比值上限
        private float m_WavPeakRatioMin = 0;     //比值下限
        private float m_WavWidthRatioMax = 0;    //比宽上限
        private float m_WavWidthRatioMin = 0;    //比宽下限
        //属性访问
        public float ProWavPeakRatioMaxValue
        {
            // Each limit stays 0 until a matching row is read, so 0 also means that no row was
            // found for this mine and group.
            get { return m_WavPeakRatioMax; }
        }
        public float ProWavPeakRatioMinValue
        {
            get { return m_WavPeakRatioMin; }
        }
        public float ProWavWithRatioMaxValue
        {
            get { return m_WavWidthRatioMax; }
        }
        /// <summary>
        /// Despite the "With" spelling, this and the property above return the width-ratio limits.
        /// </summary>
        public float ProWavWithRatioMinValue
        {
            get { return m_WavWidthRatioMin; }
        }


        //工作面及绑定的传感器关系表
        private DataTable m_RelationTable;

        //活动的工作面集合
        private SortedList m_ActiveWKFaceCol = new SortedList();
        /// <summary>
        /// The live list is returned, not a copy, so a caller that changes it also changes what
        /// FunIsSensorInActiveWorkSpace can find.
        /// </summary>
        public SortedList ProGetActiveWKFaceCol
        {
            get { return m_ActiveWKFaceCol; }
        }

        //抽放泵状态参数
        private KJACannonFlagParameterInfo m_CannonFlagInfo;
        public KJACannonFlagParameterInfo ProGetCannonFlagInfo
        {
            get { return m_CannonFlagInfo; }
        }

        //构造函数
        public KJACannonCaculateParameter(string strMineCode, string strGroupCode)
        {
            // None of the loads below reads another load's result, so their order does not matter;
            // a failed load leaves its field at 0, null or a list holding only the faces read so
            // far.
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;

            //获取喷雾因子可变系数
            FunGetWavPeakRatioPrameter(strMineCode, strGroupCode);
            //获取工作面和绑定传感器的关系表
            m_RelationTable = FunGetWKSpaceSensorRelationTable();
            //获取活动的工作面集合
            m_ActiveWKFaceCol = FunGetActiveWKFaceCol(strMineCode);
            //获取抽放状态参数
            m_CannonFlagInfo = new KJACannonFlagParameterInfo(strMineCode, strGroupCode);
        }

        //获取喷雾因子可变系数函数
        private void FunGetWavPeakRatioPrameter(string strMineCode, string strGroupCode)
        {
            //设置数据库连接对象
            SqlConnection myConn = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
            SqlCommand myComm = myConn.CreateCommand();
            SqlDataReader reader;
            string strSelCustom = "SELECT * FROM " + KJAZipClassName.GetFullTableName(EnumTableName.WKWaterVaporFactor) +
                " WHERE " + "MineCode=@MineCode AND GroupCode=@GroupCode";

            // An error is logged; the limits then keep what was read before it (0 when nothing).
            try
            {
                using (myConn)
                {
                    myComm.CommandText = strSelCustom;
                    // A null code is sent as an empty string, so it matches only rows whose code
                    // is empty.
                    myComm.Parameters.AddWithValue("@MineCode", strMineCode ?? "");
                    myComm.Parameters.AddWithValue("@GroupCode", strGroupCode ?? "");
                    myConn.Open();

                    //读取喷雾因子参数
                    reader = myComm.ExecuteReader();
                    // If several rows match, each one overwrites the limits, so the values from
                    // the last row read are kept.
                    while (reader.Read())
                    {
                        // The double-then-float cast requires the columns to be SQL float; a real
                        // or decimal column throws here, and the error is logged.
                        m_WavPeakRatioMax = (float)(double)reader["PeakRatioMax"];
                        m_WavPeakRatioMin = (float)(double)reader["PeakRatioMin"];
                        m_WavWidthRatioMax = (float)(double)reader["WavWidthRatioMax"];
                        m_WavWidthRatioMin = (float)(double)reader["WavWidthRatioMin"];

                    }
                    myConn.Close();
                }

            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "获取喷雾因子参数出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        //获取工作面和传感器绑定关系表 
        private DataTable FunGetWKSpaceSensorRelationTable()
        {
            //设置数据库连接对象
            SqlConnection myConn = new SqlConnection(MSRPBaseConfig.Instance.MSRPSdeDBConnString);

            try
            {
                string strSelCustom;
                DataSet myData = new DataSet();
                DataTable myTable;
                SqlDataAdapter myAdapter;
                using (myConn)
                {
                    // The query has no WHERE clause, so every binding for every mine is loaded and
                    // filtered later in memory.
                    strSelCustom = "SELECT * FROM " + MSRPKJAConnInfo.ProMainDBName + "." +
                        MSRPKJAConnInfo.ProMainDBOwner + ".WFP_WFSensorRelatingInfo ";
                    myAdapter = new SqlDataAdapter(strSelCustom, myConn);

                    //打开数据库，读取数据
                    myConn.Open();
                    // Fill names the table "RelationTable", and the next line looks it up by that
                    // same name.
                    myAdapter.Fill(myData, "RelationTable");
                    myTable = myData.Tables["RelationTable"];
                    myConn.Close();
                }

                return myTable;

            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "获取工作面传感器绑定关系出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                // A null table makes FunIsSensorInActiveWorkSpace return null for every sensor.
                return null;
            }
        }

        //获取活动的工作面集合
        private SortedList FunGetActiveWKFaceCol(string strMineCode)
        {
            //设置数据库连接对象
            SqlConnection myConn = new SqlConnection(MSRPBaseConfig.Instance.MSRPSdeDBConnString);
            SqlCommand myComm = myConn.CreateCommand();
            SqlDataReader reader;

            WKFaceInfo myWKFaceInfo;
            SortedList myWKFaceCol = new SortedList();
            try
            {
                // Only rows for the given mine with State 0 and FaceType 0 are read.
                string strSelCustom;
                //定义执行语句
                strSelCustom = "SELECT * FROM " + MSRPKJAConnInfo.ProMainDBName + "." +
                    MSRPKJAConnInfo.ProMainDBOwner + ".WFP_WorkFaceInfo WHERE MineCode=@MineCode" +
                    " AND State=0 AND FaceType=0";

                myWKFaceCol.Clear();

                using (myConn)
                {
                    myComm.CommandText = strSelCustom;
                    myComm.Parameters.AddWithValue("@MineCode", strMineCode ?? "");
                    myConn.Open();

                    //读取活动的工作面
                    reader = myComm.ExecuteReader();
                    while (reader.Read())
                    {
                        myWKFaceInfo = new WKFaceInfo();
                        myWKFaceInfo.ProWKFaceID = reader["FaceID"].ToString();
                        myWKFaceInfo.ProWKFaceName = reader["FaceName"].ToString();

                        //执行表内容添加到数组
                        myWKFaceCol.Add(myWKFaceInfo.ProWKFaceID, myWKFaceInfo);
                    }
                    myConn.Close();
                }

                //返回工作面集合
                return myWKFaceCol;

            }
            catch (Exception ex)
            {
                // On failure the error is logged and the partly filled list is returned instead
                // of null, so ProGetActiveWKFaceCol is never null.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "获取活动工作面出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return myWKFaceCol;
            }
        }

        //查看当前传感器是否绑定在活动工作面存在活动工作面
        public WKFaceInfo FunIsSensorInActiveWorkSpace(string strSensorCode)
        {
            //绑定活动的工作面
            DataRow[] myRow;
            DataRow myInRow;
            string strFaceIDString = "";
            WKFaceInfo myWKFaceInfo = null;

            if (m_RelationTable == null)
            {
                return null;
            }

            //筛选出在当前抽放工作面绑定的传感器数据列
            myRow = m_RelationTable.Select("CH4Sensor1Code='" + (strSensorCode ?? "").Replace("'", "''") + "'");

            if (myRow.Length > 0)
            {
                // When a sensor is bound to several faces, only the first matching row is used.
                myInRow = myRow[0];
                strFaceIDString = myInRow["FaceID"].ToString();

                // The SortedList indexer gives null for a missing key. A sensor bound to an
                // inactive face therefore returns null, the same as an unbound one; a DBNull
                // FaceID becomes "" and also gives null.
                myWKFaceInfo = (WKFaceInfo)m_ActiveWKFaceCol[strFaceIDString];

                return myWKFaceInfo;
            }
            else
            {
                return null;
            }
        }

    }
}
