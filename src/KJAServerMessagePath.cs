/*
 * Declares the message channel that KJASensorDataCaculateAndConvertInfo hands to each
 * KJAWavePeakRatioCaculate it creates. Events for cannon start and end, data broadcast, client
 * stop and user confirmation each use a delegate whose parameters match the corresponding Fun
 * method, e.g. FunSetCannonStart and EVENT_ServerCaculateCannonStart.
 */
namespace IXVOTEC.MSRP.KJADataSampling
{
	using System;
	using IXVOTEC.MSRP.KJACommon;
	/// <summary>
	/// 信息传输通道定义
	/// 处理工作面或钻场指令对象的接口
	/// </summary>
	internal interface IKJAServerMessagePath
	{
		event EVENT_ServerCaculateCannonStart HANDLER_CannonStarted;
		event EVENT_ServerCaculateCannonEnd HANDLER_CannonEnded;
		event EVENT_ServerBroadCastData HANDLER_ServerBoardCastData;
		event EVENT_ClientStopCannon HANDLER_ClientStopCannon;
		/// <summary>
		/// The delegate takes the face ID first and the user name second, whereas FunConfrimCannon
		/// takes the user ID first and the face ID second.
		/// </summary>
		event EVENT_ClientConfireCannon HANDLER_UserConfirmCannon;
		/// <summary>
		/// 广播数据
		/// </summary>
		void FunBroadCastSensorData(IKJSensorValueInfo pKJSensorValueInfo,DateTime RecTime,double SensorValue);
		void FunSetCannonStart(IKJSensorValueInfo pKJSensorValueInfo,DateTime pCannonTime,double CannonValue,KJAUserCannonPlanning pCannonPlan);
		void FunSetCannonEnd(IKJSensorValueInfo pKJSensorValueInfo,KJACannonInfo pCurrentCannonInfo);
		/// <summary>
		/// 井下确认通知
		/// </summary>
		void FunConfrimCannon(string strUserID,string strWKFaceID);
		void FunSetCannonStop(string strWKFaceCode);
	}
	/// <summary>
	/// 开始计算主冲委托
	/// </summary>
	internal delegate void EVENT_ServerCaculateCannonStart(IKJSensorValueInfo pKJSensorValueInfo,DateTime pCannonTime,double CannonValue,KJAUserCannonPlanning pCannonPlan);
	/// <summary>
	/// 停止计算主冲委托
	/// </summary>
	internal delegate void EVENT_ServerCaculateCannonEnd(IKJSensorValueInfo pKJSensorValueInfo,KJACannonInfo pCurrentCannonInfo);
	/// <summary>
	/// 计算所有实时值委托
	/// </summary>
	internal delegate void EVENT_ServerBroadCastData(IKJSensorValueInfo pKJSensorValueInfo,DateTime pRecTime,double pRecValue);
	/// <summary>
	/// 客户端停止主冲委托
	/// </summary>
	internal delegate void EVENT_ClientStopCannon(string WKFaceCode);
	/// <summary>
	/// 客户端确认主冲委托
	/// </summary>
	internal delegate void EVENT_ClientConfireCannon(string strWKFaceID,string strUserName);
	/// <summary>
	/// 工作面停掉回采风机委托
	/// </summary>
	internal delegate void EVENT_WKFacePartFanStop(WKFaceInfo pWKFaceInfo);

}
