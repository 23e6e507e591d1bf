/*
 * Defines the two event signatures eggs use to report to the host, each carrying a pair of
 * strings: data with its type, or a message with its type. Both argument classes take their values
 * in the constructor and expose them read-only.
 */
using System;

namespace Taldanex.InterfaceFramework.Common
{
	public delegate void EggDataEventHandler(object sender, EggDataEventArgs e);
	public delegate void EggMessageEventHandler(object sender, EggMessageEventArgs e);

	public class EggDataEventArgs : EventArgs
	{
		string _Data;
		string _DataType;

		public EggDataEventArgs(string data, string dataType)
		{
			_Data = data;
			_DataType = dataType;
		}
		public string Data
		{
			get
			{
				return _Data;
			}
		}
		public string DataType
		{
			get
			{
				return _DataType;
			}
		}
	}

	public class EggMessageEventArgs : EventArgs
	{
		string _Message;
		string _MessageType;

		public EggMessageEventArgs(string message, string messageType)
		{
			_Message = message;
			_MessageType = messageType;
		}
		public string Message
		{
			get
			{
				return _Message;
			}
		}
		public string MessageType
		{
			get
			{
				return _MessageType;
			}
		}
	}
}
