using System;
using System.Collections;

namespace IXVOTEC.MSRP.KJACommon
{
    /// <summary>
    /// 数据发布接口：采样端每个周期把传感器实时值集合交给发布者
    /// </summary>
    public interface IKJADataPublisher
    {
        /// <summary>
        /// 发布传感器实时值集合（传感器编号:KJSensorValueInfo）
        /// </summary>
        void FunReleaseKJARealData(Hashtable RemotingTable);
    }

    /// <summary>
    /// 传感器实时值对象接口
    /// </summary>
    public interface IKJSensorValueInfo
    {
        /// <summary>
        /// 传感器编号
        /// </summary>
        string GetSensorCode
        {
            get;
        }
    }

    /// <summary>
    /// 数据点接口：时间与值
    /// </summary>
    public interface IKJAPoint
    {
        DateTime ProDataTimeValue
        {
            get;
            set;
        }
        float ProSensorValue
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 向客户端发布实时数据的委托
    /// </summary>
    public delegate void BroadCastEventHandler(Hashtable RemotingTable);

    /// <summary>
    /// 向客户端通知放炮开始的委托（传感器、开始时间、当前值、用户放炮计划）
    /// </summary>
    public delegate void EVENT_ServerToClientSensorCannonStarted(IKJSensorValueInfo pKJSensorValueInfo, DateTime pCannonTime, double CannonValue, KJAUserCannonPlanning pCannonPlan);

    /// <summary>
    /// 向客户端通知放炮结束的委托（传感器编号、结束时的数据时间）
    /// </summary>
    public delegate void EVENT_ServerToClientSensorCannonEnded(string strSensorCode, DateTime pEndTime);

    /// <summary>
    /// 传感器状态
    /// </summary>
    [Serializable]
    public enum SensorState
    {
        /// <summary>
        /// 实时数据（测量值）
        /// </summary>
        RealData,
        /// <summary>
        /// Measure and RealData are one state: Kv and blasts are computed for it, and it is stored.
        /// </summary>
        Measure = RealData,
        /// <summary>
        /// 操作记录（开关量：开/停）
        /// </summary>
        OperRecord,
        /// <summary>
        /// 标校
        /// </summary>
        Calibration,
        /// <summary>
        /// 测试
        /// </summary>
        Testing,
        /// <summary>
        /// 传感器被确认
        /// </summary>
        SenSorConfirmed,
        /// <summary>
        /// 传感器故障
        /// </summary>
        SenSorFailure
    }

    /// <summary>
    /// KJ监测系统的数据库类型
    /// </summary>
    [Serializable]
    public enum KJSystemDBType
    {
        KJSQLSERVER,
        KJACcess,
        ACESS = KJACcess
    }

    /// <summary>
    /// 传感器在工作面中的绑定方式
    /// </summary>
    public enum EnuSensorType
    {
        /// <summary>
        /// 绑定在工作面任一瓦斯通道上
        /// </summary>
        GAS,
        /// <summary>
        /// 工作面的检测通道（CH4Sensor1Code）
        /// </summary>
        WKFace
    }
}
