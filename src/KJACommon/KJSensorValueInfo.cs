/*
 * Holds the latest reading of one sensor, plus display and blast-analysis attributes that other
 * code sets through properties. The class is serializable so it can be sent to clients. Each
 * sampling cycle, AddKJValueToOBJByDataRow gets the KJ column names for this mine and group
 * through KJAZipClassName, then decides from the text whether the reading is a measurement or a
 * switch state. The static m_KJConnType is shared by every instance in the process.
 * KJASensorTargetInfo keeps one point that is overwritten with the sensor's latest value and time.
 */
using System;
using System.Data;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 传感器实时值对象，每个采样周期由KJ实时数据行更新，并发布给客户端
    /// </summary>
    [Serializable]
    public class KJSensorValueInfo : IKJSensorValueInfo
    {
        /// <summary>
        /// KJ监测系统的数据库类型（由采样对象设置）
        /// </summary>
        public static KJSystemDBType m_KJConnType = KJSystemDBType.KJSQLSERVER;

        #region 字段声明
        /// <summary>
        /// The sensor, mine and group codes are fixed at construction. The mine and group codes
        /// choose the KJ real-data table whose field mapping is used when rows are read.
        /// </summary>
        private string m_strSensorCode;
        private string m_strMineCode;
        private string m_strGroupCode;
        private SensorState m_SensorState = SensorState.RealData;
        /// <summary>
        /// Empty until the first successful read.
        /// </summary>
        private string m_strRecTime = "";
        private float m_RealDataValue = 0;
        private string m_strOperValue = "";
        private bool m_Color = false;
        private int m_Prep = 0;
        private bool m_Flag = false;
        private string m_strSensorUnit = "";
        private bool m_IsNew = false;
        private double m_KV = 0;
        private string m_strWKFaceName = "";
        private string m_strWKFaceID = "";
        private bool m_IsOver = false;
        private bool m_IsActive = true;
        /// <summary>
        /// Both ratios start at -1 rather than 0 and change only through their setters.
        /// </summary>
        private float m_WidthRatio = -1;
        private float m_PeakRatio = -1;
        private string m_strLastSaveToHistoryTime = "";
        /// <summary>
        /// Created for each instance, so each sensor has its own last point.
        /// </summary>
        private KJASensorTargetInfo m_SensorTargetInfo = new KJASensorTargetInfo();
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strSensorCode">传感器编号</param>
        /// <param name="strMineCode">矿井编号</param>
        /// <param name="strGroupCode">组编号</param>
        /// <param name="pSysParaInfo">系统设置信息</param>
        public KJSensorValueInfo(string strSensorCode, string strMineCode, string strGroupCode, KJASystemParameterSetting pSysParaInfo)
        {
            m_strSensorCode = strSensorCode;
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
        }

        /// <summary>
        /// 从KJ实时数据行读取值和时间，字段名由KJAndKJAField给出。
        /// 数值为实时数据，其它文字（开/停）为操作记录；行不能读取时返回false
        /// </summary>
        public bool AddKJValueToOBJByDataRow(DataRow DR)
        {
            try
            {
                // The short name is group code + mine code + "RealData". Group "01" and mine "02"
                // give "0102RealData", which is the KJATableName key in the field-mapping table.
                string strShortName = KJAZipClassName.GetShortTableName(EnumTableName.Recent, m_strMineCode, m_strGroupCode);
                // If no mapping exists, the field name is empty and the DataRow indexer throws;
                // the catch turns that into false.
                string strValue = DR[KJAZipClassName.GetKJSysFixFieldNameByFieldName("DataValue", strShortName)].ToString().Trim();
                // All reads happen before any field is assigned. A row that throws, through a
                // missing column or a DBNull time, therefore leaves the earlier state untouched.
                DateTime RecTime = Convert.ToDateTime(DR[KJAZipClassName.GetKJSysFixFieldNameByFieldName("RecTime", strShortName)]);
                float fValue = 0;

                // Text that is not a finite number, including NaN or infinity, is treated as a
                // switch operation. For example, "0.52" becomes real data 0.52.
                if (KJAZipClassName.IsNumeric(strValue, ref fValue))
                {
                    // Only the field for the current state is updated. A measurement keeps the
                    // last operation text, and an operation keeps the last numeric value.
                    m_RealDataValue = fValue;
                    m_SensorState = SensorState.RealData;
                }
                else
                {
                    m_strOperValue = strValue;
                    m_SensorState = SensorState.OperRecord;
                }
                // The time is kept as text in the fixed yyyy-MM-dd HH:mm:ss form and is set for
                // both kinds of reading.
                m_strRecTime = RecTime.ToString("yyyy-MM-dd HH:mm:ss");
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region 属性声明
        public string GetSensorCode
        {
            get
            {
                return m_strSensorCode;
            }
        }
        /// <summary>
        /// Starts as RealData and is changed only by AddKJValueToOBJByDataRow.
        /// </summary>
        public SensorState ProSensorStateValue
        {
            get
            {
                return m_SensorState;
            }
        }
        /// <summary>
        /// 数据时间（文字，yyyy-MM-dd HH:mm:ss）
        /// </summary>
        public string RecTimeValue
        {
            get
            {
                return m_strRecTime;
            }
            set
            {
                m_strRecTime = value;
            }
        }
        public float RealDataValue
        {
            get
            {
                return m_RealDataValue;
            }
            set
            {
                m_RealDataValue = value;
            }
        }
        /// <summary>
        /// 开关量的操作值（开/停）
        /// </summary>
        public string ProOperValue
        {
            get
            {
                return m_strOperValue;
            }
        }
        public bool ColorValue
        {
            get
            {
                return m_Color;
            }
            set
            {
                m_Color = value;
            }
        }
        public int PrepValue
        {
            get
            {
                return m_Prep;
            }
            set
            {
                m_Prep = value;
            }
        }
        public bool FlagValue
        {
            get
            {
                return m_Flag;
            }
            set
            {
                m_Flag = value;
            }
        }
        public string ProSensorUnit
        {
            get
            {
                return m_strSensorUnit;
            }
            set
            {
                m_strSensorUnit = value;
            }
        }
        public bool ProSensorIsNew
        {
            get
            {
                return m_IsNew;
            }
            set
            {
                m_IsNew = value;
            }
        }
        public double ProKV
        {
            get
            {
                return m_KV;
            }
            set
            {
                m_KV = value;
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
        public string ProWKFacID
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
        /// <summary>
        /// 放炮比值是否超限
        /// </summary>
        public bool ProIsOver
        {
            get
            {
                return m_IsOver;
            }
            set
            {
                m_IsOver = value;
            }
        }
        /// <summary>
        /// 所属工作面是否活动
        /// </summary>
        public bool ProIsActive
        {
            get
            {
                return m_IsActive;
            }
            set
            {
                m_IsActive = value;
            }
        }
        public float ProWidthRatio
        {
            get
            {
                return m_WidthRatio;
            }
            set
            {
                m_WidthRatio = value;
            }
        }
        public float ProPeakRatio
        {
            get
            {
                return m_PeakRatio;
            }
            set
            {
                m_PeakRatio = value;
            }
        }
        /// <summary>
        /// 上次保存到历史表的时间，空表示没有记录
        /// </summary>
        public string ProLastSaveToHistoryTime
        {
            get
            {
                return m_strLastSaveToHistoryTime;
            }
        }
        public KJASensorTargetInfo ProSensorTargetInfo
        {
            get
            {
                return m_SensorTargetInfo;
            }
        }
        #endregion
    }

    /// <summary>
    /// 传感器指标信息：活动工作面上传感器最近一次的值和时间
    /// </summary>
    [Serializable]
    public class KJASensorTargetInfo
    {
        /// <summary>
        /// Created empty, so before the first FunAddData the point holds value 0 and the default
        /// DateTime.
        /// </summary>
        private IKJAPoint m_LastPoint = new KJAPoint();

        /// <summary>
        /// Overwrites the one stored point rather than adding to a list, so only the most recent
        /// value and time remain.
        /// </summary>
        public void FunAddData(float DataValue, DateTime DataTime)
        {
            m_LastPoint.ProSensorValue = DataValue;
            m_LastPoint.ProDataTimeValue = DataTime;
        }
    }
}
