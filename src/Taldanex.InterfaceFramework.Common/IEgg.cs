/*
 * Declares the contract between the framework and an egg plugin: the egg reports through its data
 * and message events, reads host details such as barcode, server endpoints and start time from its
 * Basket, and is driven through _Start with an XmlNode parameter, _Stop and _ProcessMessage.
 */
using System;
using System.Xml;

namespace Taldanex.InterfaceFramework.Common
{
	/// <summary>
	/// 任务插件(egg)的接口; 实现类另有一个以配置XmlNode为参数的构造函数
	/// </summary>
	public interface IEgg
	{
		event EggDataEventHandler EggDataEvent;
		event EggMessageEventHandler EggMessageEvent;

		IBasket Basket
		{
			get;
			set;
		}

		EggStatus Status
		{
			get;
		}

		void _Start(XmlNode parameter);
		void _Stop();
		void _ProcessMessage(string message);
	}

	/// <summary>
	/// 框架提供给egg的运行环境
	/// </summary>
	public interface IBasket
	{
		string Barcode
		{
			get;
		}
		System.Net.IPEndPoint NetbarServerUdp
		{
			get;
		}
		System.Net.IPEndPoint NetbarServerTcp
		{
			get;
		}
		string ApplicationDirectory
		{
			get;
		}
		string ClientVersion
		{
			get;
		}
		string ClientMainFormName
		{
			get;
		}
		DateTime StartTime
		{
			get;
		}
	}

	public enum EggStatus
	{
		running = 0,
		normalEnd = 1,
		emergencyend = 2,
	}
}
