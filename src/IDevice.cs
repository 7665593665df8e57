using System;
using System.Collections.Generic;

namespace FieldLib
{
	/// <summary>
	/// A Modbus slave polled through a SerialPort; the caller implements it.
	/// </summary>
	public interface IDevice
	{
		FieldLib.Comm.SerialPort SerialPort { get; set; }
		uint NCPAddress { get; }
		byte ModbusAddress { get; }
		bool Enable { get; }
		bool EnableTrace { get; }
		IList<ModBusPacket> Requests { get; }
		void OnModbusPacketSent(ModBusPacket packet);
		void OnModbusPacketResponse(ModBusPacket request, byte[] response);
	}
}
