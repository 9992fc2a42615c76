/*
 * Stores one sensor's index-table row as a map of field names that ignores case, so settings can
 * be read by column name without keeping the DataRow.
 */
using System;
using System.Collections;
using System.Data;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// 传感器设置信息：传感器索引表中一行的值
    /// </summary>
    public class KJASensorSettingInfo
    {
        private string m_strSensorCode;
        private string m_strGroupCode;
        private string m_strMineCode;
        /// <summary>
        /// 字段名:值（字段名不分大小写）
        /// </summary>
        private Hashtable m_SettingCol = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public KJASensorSettingInfo(string strSensorCode, string strGroupCode, string strMineCode)
        {
            m_strSensorCode = strSensorCode;
            m_strGroupCode = strGroupCode;
            m_strMineCode = strMineCode;
        }

        /// <summary>
        /// 保存索引行的各字段值
        /// </summary>
        public void FunSetSensorProByTableRow(DataRow IndexRow)
        {
            // Cleared first so that columns from an earlier row do not remain when the new row's
            // table has fewer columns.
            m_SettingCol.Clear();
            foreach (DataColumn Column in IndexRow.Table.Columns)
            {
                m_SettingCol[Column.ColumnName] = IndexRow[Column];
            }
        }

        /// <summary>
        /// 索引行中一个字段的值，没有该字段时为null
        /// </summary>
        public object FunGetSettingValue(string strFieldName)
        {
            // A missing field returns null, but a field that holds a database null returns
            // DBNull.Value.
            return m_SettingCol[strFieldName];
        }
    }
}
