/*
 * Reads the blast-detection thresholds for one mine and group once, at construction, and exposes
 * them read-only. If the query fails or finds no row, the defaults stay: 240 seconds and 1.3 for
 * the start test, and 0 for the peak floor and both end values.
 */
using System;
using System.Data;

namespace IXVOTEC.MSRP.KJASystemInfo
{
    /// <summary>
    /// 放炮判别参数（CannonFlagParameter表中本矿本组的一行）
    /// </summary>
    public class KJACannonFlagParameterInfo
    {
        private float m_TopPntFlag = 0;
        /// <summary>
        /// 开始判别的时间窗（秒），缺省240
        /// </summary>
        private double m_StartFlagTimeInterv = 240;
        /// <summary>
        /// 开始判别的上升倍数，缺省1.3（上升30%）
        /// </summary>
        private float m_StartFlagStrength = 1.3f;
        /// <summary>
        /// Both end values default to 0, while the start values have non-zero defaults.
        /// </summary>
        private float m_EndFlagStrength = 0;
        private double m_EndFlagTimeInterv = 0;

        public KJACannonFlagParameterInfo(string strMineCode, string strGroupCode)
        {
            // There is no ORDER BY, so when more than one row matches, the database decides which
            // row comes first.
            DataTable ParaTab = KJAZipClassName.FunFillTable("SELECT TopPntFlag,StartFlagTimeInterv,StartFlagStrength,EndFlagStrength,EndFlagTimeInterv FROM "
                + KJAZipClassName.GetFullTableName(EnumTableName.CannonFlagParameter) + " WHERE MineCode=@MineCode AND GroupCode=@GroupCode",
                "@MineCode", strMineCode, "@GroupCode", strGroupCode);
            if (ParaTab != null && ParaTab.Rows.Count > 0)
            {
                DataRow Row = ParaTab.Rows[0];
                // A null column makes Convert throw here, and the exception leaves the constructor
                // unhandled.
                m_TopPntFlag = Convert.ToSingle(Row["TopPntFlag"]);
                m_StartFlagTimeInterv = Convert.ToDouble(Row["StartFlagTimeInterv"]);
                m_StartFlagStrength = Convert.ToSingle(Row["StartFlagStrength"]);
                m_EndFlagStrength = Convert.ToSingle(Row["EndFlagStrength"]);
                m_EndFlagTimeInterv = Convert.ToDouble(Row["EndFlagTimeInterv"]);
            }
        }

        /// <summary>
        /// 放炮峰值的下限，低于它的上升是干扰峰
        /// </summary>
        public float ProTopPntFlag
        {
            get
            {
                return m_TopPntFlag;
            }
        }
        public double ProGetCannonStartFlagTimeInterv
        {
            get
            {
                return m_StartFlagTimeInterv;
            }
        }
        public float ProCannonStartFlagStrength
        {
            get
            {
                return m_StartFlagStrength;
            }
        }
        /// <summary>
        /// 结束判别：值回落到起始值的这个倍数以下
        /// </summary>
        public float ProCannonEndFlagStrength
        {
            get
            {
                return m_EndFlagStrength;
            }
        }
        /// <summary>
        /// 结束判别：回落后不再上升的时长（秒）
        /// </summary>
        public double ProGetCannonEndFlagTimeInterv
        {
            get
            {
                return m_EndFlagTimeInterv;
            }
        }
    }
}
