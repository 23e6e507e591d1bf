/*
 * EggSupport is a plain holder for host details such as the barcode, server endpoints, application
 * directory, client version, main form name and start time. Each is filled by its Set method and
 * read through a get-only property. It also forwards log lines to TaskManager.writelog and can
 * list running tasks from TaskManager.eggMgt. The two structs bundle data passed through queues.
 */
using System;
using System.Xml;
using Taldanex.InterfaceFramework;


namespace Taldanex.InterfaceFramework
{
	public class EggSupport : Taldanex.InterfaceFramework.Common.IBasket
	{
		string _Barcode;
		System.Net.IPEndPoint _NetbarServerUdp;
		System.Net.IPEndPoint _NetbarServerTcp;
		string _ApplicationDirectory;
		string _ClientVersion;
		string _ClientMainFormName;
		DateTime _StartTime;

		public EggSupport(){}

		//for log
		public void writelog(string s)
		{
			TaskManager.writelog(s);
		}
		public void runningTasks()
		{
			// Every entry of TaskManager.eggMgt is cast to EggRunWrapper, so an entry of another
			// type throws; one log line is written per entry with its task name.
			for(int i=0;i<TaskManager.eggMgt.Count;i++)
			{
				EggRunWrapper egg = (EggRunWrapper)TaskManager.eggMgt[i];
				writelog(egg._eggDefine.taskname + "正在运行!!");
			}
		}

		public string Barcode
		{
			get
			{
				return _Barcode;
			}
		}
		/// <summary>
		/// The Set methods are the only writers; the properties read null or default until they are
		/// called.
		/// </summary>
		public void SetBarcode(string barcode)
		{
			_Barcode = barcode;
		}

		public System.Net.IPEndPoint NetbarServerUdp
		{
			get
			{
				return _NetbarServerUdp;
			}
		}
		public System.Net.IPEndPoint NetbarServerTcp
		{
			get
			{
				return _NetbarServerTcp;
			}
		}
		public void SetBarServerUdp(System.Net.IPEndPoint netbarserver)
		{
			_NetbarServerUdp = netbarserver;
		}
		public void SetBarServerTcp(System.Net.IPEndPoint netbarserver)
		{
			_NetbarServerTcp = netbarserver;
		}

		public string ApplicationDirectory
		{
			get
			{
				return _ApplicationDirectory;
			}
		}
		public void SetApplicationDirectory(string appDirectory)
		{
			_ApplicationDirectory = appDirectory;
		}

		public string ClientVersion
		{
			get
			{
				return _ClientVersion;
			}
		}
		public void SetClientVersion(string version)
		{
			_ClientVersion = version;
		}

		public string ClientMainFormName
		{
			get
			{
				return _ClientMainFormName;
			}
		}
		public void SetClientMainFormName(string name)
		{
			_ClientMainFormName = name;
		}

		public DateTime StartTime
		{
			get
			{
				return _StartTime;
			}
		}
		public void SetStartTime(DateTime dt)
		{
			_StartTime = dt;
		}

	}

	/// <summary>
	/// 处理队列需要的结构
	/// </summary>
	public struct QueueElement
	{
		//内核抽取的EggDefine
		public EggDefine define;

		//模块自身定义的
		public XmlNode node;
	}

	/// 消息队列需要元素
	public struct QueueMessage
	{ 
		/// <summary>
		/// Tag for the kind of message, paired with the egg it concerns.
		/// </summary>
		public string messageType;
		public Taldanex.InterfaceFramework.Common.IEgg egg;
	}
}
