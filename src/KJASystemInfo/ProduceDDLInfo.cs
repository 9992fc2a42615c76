/*
 * Builds T-SQL text for one table. Callers first describe the columns with AddField, then take the
 * CREATE TABLE statement from GetCreatDDL and the primary key statement from ProduceAddKeystring.
 * Both statements name the table through KJAZipClassName.GetFullTableNameByShortName, while the
 * constraint is named PK_ plus the short name. Columns build up in the order they are added and
 * are never removed, so each statement reflects every AddField call made so far.
 */
using System;
using System.Collections;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// 产生建表语句（T-SQL）：CREATE TABLE 与主键的 ALTER TABLE
    /// </summary>
    public class ProduceDDLInfo
    {
        private string m_strTableName;
        /// <summary>
        /// Holds finished column definitions such as "Name varchar(50) NULL", in the order they
        /// were added.
        /// </summary>
        private ArrayList m_FieldCol = new ArrayList(0);
        /// <summary>
        /// Holds only the bare names of key columns, which become the PRIMARY KEY column list.
        /// </summary>
        private ArrayList m_KeyFieldCol = new ArrayList(0);

        /// <param name="strTableName">表的短名称</param>
        public ProduceDDLInfo(string strTableName)
        {
            m_strTableName = strTableName;
        }

        /// <summary>
        /// 添加字段；长度大于0时写入类型的长度
        /// </summary>
        public void AddField(string strFieldName, string strFieldType, int FieldLenth, bool IsKey, bool IsNull, bool IsID)
        {
            // For example, AddField("ID","int",0,true,false,true) gives "ID int IDENTITY(1,1) NOT
            // NULL". AddField("Name","varchar",50,false,true,false) gives "Name varchar(50) NULL".
            string strField = strFieldName + " " + strFieldType;
            if (FieldLenth > 0)
            {
                strField = strField + "(" + FieldLenth + ")";
            }
            if (IsID)
            {
                strField = strField + " IDENTITY(1,1)";
            }
            strField = strField + (IsNull ? " NULL" : " NOT NULL");
            m_FieldCol.Add(strField);
            if (IsKey)
            {
                m_KeyFieldCol.Add(strFieldName);
            }
        }

        /// <summary>
        /// 建表语句，没有字段时为空
        /// </summary>
        public string GetCreatDDL()
        {
            // With no columns added the result is "", so a caller must check for it before
            // executing the text.
            if (m_FieldCol.Count < 1)
            {
                return "";
            }
            // With the two example fields the result is "CREATE TABLE <full name> (ID int
            // IDENTITY(1,1) NOT NULL,Name varchar(50) NULL)". Columns are joined by commas with no
            // spaces.
            return "CREATE TABLE " + KJAZipClassName.GetFullTableNameByShortName(m_strTableName)
                + " (" + string.Join(",", (string[])m_FieldCol.ToArray(typeof(string))) + ")";
        }

        /// <summary>
        /// 添加主键的语句，没有主键字段时为空
        /// </summary>
        public string ProduceAddKeystring()
        {
            if (m_KeyFieldCol.Count < 1)
            {
                return "";
            }
            // Several key fields form one composite key in the order they were added, e.g.
            // "PRIMARY KEY (A,B)".
            return "ALTER TABLE " + KJAZipClassName.GetFullTableNameByShortName(m_strTableName)
                + " ADD CONSTRAINT PK_" + m_strTableName + " PRIMARY KEY (" + string.Join(",", (string[])m_KeyFieldCol.ToArray(typeof(string))) + ")";
        }
    }
}
