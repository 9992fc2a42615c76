/*
 * A serializable pair of time and value. KJASensorTargetInfo keeps one of these and overwrites it
 * with each new reading, so a point holds only the latest sample.
 */
using System;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 数据点：采样时间与传感器值
    /// </summary>
    [Serializable]
    public class KJAPoint : IKJAPoint
    {
        private DateTime m_DataTime;
        private float m_SensorValue = 0;

        public DateTime ProDataTimeValue
        {
            get
            {
                return m_DataTime;
            }
            set
            {
                m_DataTime = value;
            }
        }

        public float ProSensorValue
        {
            get
            {
                return m_SensorValue;
            }
            set
            {
                m_SensorValue = value;
            }
        }
    }
}
