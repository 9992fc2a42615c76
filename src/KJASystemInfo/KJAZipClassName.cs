/*
 * The central lookup for KJA table names, KJ field-name mappings and value parsing, plus the query
 * helper that the parameter and plan classes use. A table name is built by mapping an enum member
 * to an abstract name. That name is prefixed with the group and mine codes, and with the sensor
 * code for tables per sensor, then qualified with the dbo owner. The field-mapping table is read
 * when first needed into a static cache shared by every caller. FunFillTable runs parameterized
 * queries on the KJA connection and turns every failure into a logged null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// KJA数据库的表名：同一张表可有几个名字
    /// </summary>
    public enum EnumTableName
    {
        //公共表
        WKWaterVaporFactor,
        CANNONINFO,
        CANNONINFOTEMP,
        KJADATAOVERINFO,
        Tables,
        TableDefine,
        KJAndKJAField,
        SystemParameter,
        CannonFlagParameter,
        UserCannonPlanning,
        //组表：前缀为组编号+矿编号
        SensorIndex,
        /// <summary>
        /// These aliases share the value of SensorIndex, so each resolves to the same abstract
        /// name, "SensorIndex".
        /// </summary>
        Sys_SensorIndex = SensorIndex,
        CSensorIndex = SensorIndex,
        Info = SensorIndex,
        Sys_ReadNormalDataLog,
        CSensorSaveLog = Sys_ReadNormalDataLog,
        RecordTable = Sys_ReadNormalDataLog,
        Recent,
        SensorRealDataTable = Recent,
        //传感器表：前缀为组编号+矿编号+传感器编号
        KJC_SensorDataTableRecent,
        KJSENSORVALUEINFO = KJC_SensorDataTableRecent,
        tSensorValueHis = KJC_SensorDataTableRecent,
        KJC_SensorDataTableHist
    }

    /// <summary>
    /// 表的等级
    /// </summary>
    public enum GradType
    {
        /// <summary>
        /// 传感器级的表（每个传感器一组）
        /// </summary>
        GradL = 3
    }

    /// <summary>
    /// KJA表名、KJ字段对应和数值转换
    /// </summary>
    public class KJAZipClassName
    {
        /// <summary>
        /// 表的所有者
        /// </summary>
        private const string m_ConstTableOwner = "dbo";
        /// <summary>
        /// KJ系统传感器定义表的名称（前缀为组编号+矿编号）
        /// </summary>
        public const string m_ConstKJSenorDefineTableName = "SensorDefine";

        /// <summary>
        /// KJA与KJ字段对应表，第一次使用时读取
        /// </summary>
        private static DataTable m_KJAndKJAFieldTab;

        /// <summary>
        /// 表的抽象名称
        /// </summary>
        private static string FunGetAbstractName(EnumTableName TableName)
        {
            // Every member with aliases has its own case here, because ToString on a shared value
            // may return any of its names. If an alias is added to a member that reaches the
            // default branch, that member needs a case too.
            switch (TableName)
            {
                case EnumTableName.CANNONINFO:
                    return "CannonInfo";
                case EnumTableName.CANNONINFOTEMP:
                    return "CannonInfoTemp";
                case EnumTableName.KJADATAOVERINFO:
                    return "KJADataOverInfo";
                case EnumTableName.SensorIndex:
                    return "SensorIndex";
                case EnumTableName.Sys_ReadNormalDataLog:
                    return "ReadNormalDataLog";
                case EnumTableName.Recent:
                    return "RealData";
                case EnumTableName.KJC_SensorDataTableRecent:
                    return "RecentData";
                case EnumTableName.KJC_SensorDataTableHist:
                    return "HistoryData";
                default:
                    // Reached only by named members with no alias; for example, SystemParameter
                    // becomes "SystemParameter".
                    return TableName.ToString();
            }
        }

        public static string GetFullTableName(EnumTableName TableName)
        {
            return GetFullTableNameByShortName(FunGetAbstractName(TableName));
        }

        public static string GetFullTableName(EnumTableName TableName, string strMineCode, string strGroupCode)
        {
            // Group "01" and mine "02" with Recent give "dbo.0102RealData". The group code comes
            // first, although the mine code is the earlier parameter.
            return GetFullTableNameByShortName(GetShortTableName(TableName, strMineCode, strGroupCode));
        }

        public static string GetFullTableName(EnumTableName TableName, string strMineCode, string strGroupCode, string strSensorCode)
        {
            // Sensor "T01" in group "01" and mine "02" with KJC_SensorDataTableHist gives
            // "dbo.0102T01HistoryData".
            return GetFullTableNameByShortName(strGroupCode + strMineCode + strSensorCode + FunGetAbstractName(TableName));
        }

        public static string GetShortTableName(EnumTableName TableName, string strMineCode, string strGroupCode)
        {
            return strGroupCode + strMineCode + FunGetAbstractName(TableName);
        }

        public static string GetFullTableNameByShortName(string strShortName)
        {
            return m_ConstTableOwner + "." + strShortName;
        }

        /// <summary>
        /// KJ系统中本矿的编码
        /// </summary>
        public static string FunGetKJMineCode(string strMineCode, string strGroupCode)
        {
            return strGroupCode + strMineCode;
        }

        public static int GetGradNum(GradType Grad)
        {
            // Returns the enum's number, 3 for GradL.
            return (int)Grad;
        }

        /// <summary>
        /// 传感器表的结构定义（TableDefine）
        /// </summary>
        public static DataTable GetKJATableDefine
        {
            get
            {
                // Runs the query each time the property is read, with no caching, and returns null
                // when the query fails.
                return FunFillTable("SELECT * FROM " + GetFullTableName(EnumTableName.TableDefine));
            }
        }

        /// <summary>
        /// KJA表字段在KJ系统中对应的表和字段，没有对应时各名称为空
        /// </summary>
        public static KJAndKJAFieldOBJ GetKJSysFixFieldOBJByFieldName(string strFieldName, string strShortTableName)
        {
            KJAndKJAFieldOBJ FieldOBJ = new KJAndKJAFieldOBJ();
            // Loaded successfully at most once. A failed load leaves the cache null, so the next
            // call tries again, and a loaded table is never refreshed.
            if (m_KJAndKJAFieldTab == null)
            {
                m_KJAndKJAFieldTab = FunFillTable("SELECT * FROM " + GetFullTableName(EnumTableName.KJAndKJAField));
            }
            if (m_KJAndKJAFieldTab == null)
            {
                // With no mapping table, the caller gets empty table and field names, not null.
                return FieldOBJ;
            }
            // Quotes are doubled for the DataTable filter syntax. The key is the short table name
            // without owner, such as "0102RealData", plus the KJA field name.
            DataRow[] Rows = m_KJAndKJAFieldTab.Select("KJATableName='" + strShortTableName.Replace("'", "''")
                + "' AND KJAFieldName='" + strFieldName.Replace("'", "''") + "'");
            // When several rows match, the first row returned by Select is used; when none match,
            // both names stay empty.
            if (Rows.Length > 0)
            {
                FieldOBJ.KJSysTableNameValue = Rows[0]["KJSysTableName"].ToString();
                FieldOBJ.KJSysFieldNameValue = Rows[0]["KJSysFieldName"].ToString();
            }
            return FieldOBJ;
        }

        public static string GetKJSysFixFieldNameByFieldName(string strFieldName, string strShortTableName)
        {
            return GetKJSysFixFieldOBJByFieldName(strFieldName, strShortTableName).KJSysFieldNameValue;
        }

        /// <summary>
        /// 传感器编号:单位，从传感器索引表读取；失败时为空表
        /// </summary>
        public static SortedList<string, string> FunGetSensorUnitList(string strMineCode, string strGroupCode)
        {
            // Keys are kept in the order of the default string comparer.
            SortedList<string, string> SensorUnitList = new SortedList<string, string>();
            DataTable IndexTab = FunFillTable("SELECT SensorCode,SensorUnit FROM " + GetFullTableName(EnumTableName.SensorIndex, strMineCode, strGroupCode));
            if (IndexTab == null)
            {
                return SensorUnitList;
            }
            foreach (DataRow Row in IndexTab.Rows)
            {
                // Uses indexer assignment rather than Add, so a repeated sensor code takes the
                // unit from its last row instead of throwing.
                SensorUnitList[Row["SensorCode"].ToString()] = Row["SensorUnit"].ToString();
            }
            return SensorUnitList;
        }

        /// <summary>
        /// 是否为有限的数值（NaN和无穷大不是）；是时由Value返回
        /// </summary>
        public static bool IsNumeric(string strValue, ref float Value)
        {
            float fValue;
            // Parsing uses the current culture. Text that overflows, such as "1e40", is rejected
            // whether it fails to parse or parses to infinity, and NaN is rejected too. On false,
            // Value keeps whatever the caller passed in.
            if (float.TryParse(strValue, out fValue) && !float.IsNaN(fValue) && !float.IsInfinity(fValue))
            {
                Value = fValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 去掉单位后的数值，不是数值时为0
        /// </summary>
        public static float FunChangeStrToSingle(string strValue, string strSensorUnit)
        {
            float fValue = 0;
            string strNumber = strValue.Trim();
            // Removes a trailing unit with a case-sensitive match, so "0.85%" with unit "%"
            // becomes "0.85". A space before the unit is allowed because parsing accepts trailing
            // white space.
            if (!string.IsNullOrEmpty(strSensorUnit) && strNumber.EndsWith(strSensorUnit))
            {
                strNumber = strNumber.Substring(0, strNumber.Length - strSensorUnit.Length);
            }
            if (!IsNumeric(strNumber, ref fValue))
            {
                // Text that is not a number returns 0, which cannot be told apart from a real
                // reading of 0.
                return 0;
            }
            return fValue;
        }

        /// <summary>
        /// 读取一个查询的结果表（参数按名称、值依次给出），失败时记录并返回null
        /// </summary>
        public static DataTable FunFillTable(string strSql, params object[] NameValues)
        {
            try
            {
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlDataAdapter MyDataAdapter = new SqlDataAdapter(strSql, ConnectDB);
                // Arguments come in name and value pairs, such as ("@MineCode", "02",
                // "@GroupCode", "01"). An odd count reads past the end of the array, and the catch
                // turns that into null.
                for (int i = 0; i < NameValues.Length; i += 2)
                {
                    // A null value is sent as an empty string, not as a database null.
                    MyDataAdapter.SelectCommand.Parameters.AddWithValue((string)NameValues[i], NameValues[i + 1] ?? "");
                }
                DataSet MyDataSet = new DataSet();
                using (ConnectDB)
                {
                    ConnectDB.Open();
                    MyDataAdapter.Fill(MyDataSet, "Table");
                }
                // The result table is always named "Table" and may have no rows.
                return MyDataSet.Tables["Table"];
            }
            catch (Exception ex)
            {
                // Every failure is logged and returned as null instead of being thrown.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }
    }

    /// <summary>
    /// KJA字段在KJ系统中对应的表和字段
    /// </summary>
    public class KJAndKJAFieldOBJ
    {
        /// <summary>
        /// Both names default to empty, so a field with no mapping gives empty strings, never null.
        /// </summary>
        private string m_strKJSysTableName = "";
        private string m_strKJSysFieldName = "";

        public string KJSysTableNameValue
        {
            get
            {
                return m_strKJSysTableName;
            }
            set
            {
                m_strKJSysTableName = value;
            }
        }
        public string KJSysFieldNameValue
        {
            get
            {
                return m_strKJSysFieldName;
            }
            set
            {
                m_strKJSysFieldName = value;
            }
        }
    }
}
