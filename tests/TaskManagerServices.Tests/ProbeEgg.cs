/*
 * A test egg whose name and mode come from its Params. The mode decides what _Start does, and each
 * step is reported through EggDataEvent as a line the tests look for. _Start can finish, throw,
 * sleep, or wait on a reset event until _Stop sets it. _ProcessMessage answers through
 * EggMessageEvent. SchedEgg and QueuedEgg add nothing but a distinct type name.
 */
using System;
using System.Threading;
using System.Xml;
using Taldanex.InterfaceFramework;
using Taldanex.InterfaceFramework.Common;

namespace TaskManagerServices.Tests
{
	/// <summary>
	/// The egg that the tests pack: its Params name it and say what it does once started.
	/// </summary>
	public class ProbeEgg : IEgg
	{
		public event EggDataEventHandler EggDataEvent;
		public event EggMessageEventHandler EggMessageEvent;

		IBasket _basket;
		EggStatus _status = EggStatus.running;
		string _name;
		string _mode;
		ManualResetEvent _stopped = new ManualResetEvent(false);

		public ProbeEgg(XmlNode config)
		{
			_name = config.SelectSingleNode("name").InnerText;
			_mode = config.SelectSingleNode("mode").InnerText;
		}

		public IBasket Basket
		{
			get
			{
				return _basket;
			}
			set
			{
				_basket = value;
			}
		}

		public EggStatus Status
		{
			get
			{
				return _status;
			}
		}

		public void _Start(XmlNode parameter)
		{
			// This is reported before the mode is read, so even the throwing egg says begin. The
			// trailing second is what ScheduleRunsInTheFirstSecondsOfTheMinute checks.
			Say("begin " + _basket.Barcode + " " + DateTime.Now.Second);
			switch (_mode)
			{
				case "throw":
					throw new InvalidOperationException("egg fault");
				case "normal":
					_status = EggStatus.normalEnd;
					break;
				case "emergency":
					_status = EggStatus.emergencyend;
					break;
				case "hold":
					Thread.Sleep(6000);
					Say("end");
					_status = EggStatus.normalEnd;
					break;
				case "tasks":
					((EggSupport)_basket).runningTasks();
					// Only the sched package uses SchedEgg, so the tests expect find 1.
					Say("find " + new EggDefine().findEggDefines(" " + typeof(SchedEgg).FullName.ToLower() + " ").Count);
					_status = EggStatus.normalEnd;
					break;
				default:
					// Any other mode, such as wait, blocks until _Stop sets the event, and the
					// status stays running.
					_stopped.WaitOne();
					break;
			}
		}

		public void _Stop()
		{
			Say("stopped");
			_stopped.Set();
		}

		public void _ProcessMessage(string message)
		{
			// This is reported before any delay, so a slow message shows as got at once and only
			// its reply is held back.
			Say("got " + message);
			if (message == "slow")
			{
				Thread.Sleep(10000);
			}
			EggMessageEvent(this, new EggMessageEventArgs(message + " from " + _name, "reply"));
		}

		void Say(string text)
		{
			EggDataEvent(this, new EggDataEventArgs(_name + " " + text, "egg"));
		}
	}

	public class SchedEgg : ProbeEgg
	{
		public SchedEgg(XmlNode config) : base(config)
		{
		}
	}

	public class QueuedEgg : ProbeEgg
	{
		public QueuedEgg(XmlNode config) : base(config)
		{
		}
	}
}
