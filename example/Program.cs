// Example caller: dotnet run --project example -- 127.0.0.1 PORT, against the stand-in gateway in stubs/.
using System;
using System.Collections.Generic;
using System.Threading;
using FieldLib;
using FieldLib.Comm;

namespace FieldLib.Example
{
	//a device that prints the registers it gets
	class ConsoleDevice : IDevice
	{
		/// <summary>
		/// NCPAddress reads the subnet address through this field, so it has to be set before
		/// NCPAddress is read.
		/// </summary>
		SerialPort port;
		byte modbusAddress;
		/// <summary>
		/// One request per register given, each for function 3 and two registers starting there.
		/// </summary>
		List<ModBusPacket> requests = new List<ModBusPacket>();
		/// <summary>
		/// Counts answers for the summary at the end of Main. It is incremented on whatever thread
		/// calls OnModbusPacketResponse.
		/// </summary>
		public int Answers;

		public ConsoleDevice(byte modbusaddress, params ushort[] registers)
		{
			this.modbusAddress = modbusaddress;
			foreach (ushort register in registers)
				requests.Add(new ModBusPacket(modbusaddress, 3, register, 2));
		}
		public SerialPort SerialPort { get { return port; } set { port = value; } }
		/// <summary>
		/// For subnet 0x020100 and slave 2 this is 0x020102.
		/// </summary>
		public uint NCPAddress { get { return port.SubnetNCPAddress + modbusAddress; } }
		public byte ModbusAddress { get { return modbusAddress; } }
		public bool Enable { get { return true; } }
		public bool EnableTrace { get { return false; } }
		public IList<ModBusPacket> Requests { get { return requests; } }
		public override string ToString()
		{
			return "Device " + modbusAddress;
		}
		public void OnModbusPacketSent(ModBusPacket packet)
		{
		}
		public void OnModbusPacketResponse(ModBusPacket request, byte[] response)
		{
			Answers++;
			// request.Address is the first register asked for; Registers prints only the data
			// registers of the answer.
			Console.WriteLine(this + ": registers " + request.Address + ".. = " + Program.Registers(response));
		}
	}

	//a watch that prints the bytes each way
	class ConsoleWatch : ICommWatch
	{
		public void Watch(CommDirection direction, byte[] bytes)
		{
			Watch(direction, bytes, 0, bytes.Length);
		}
		public void Watch(CommDirection direction, byte[] bytes, int offset, int count)
		{
			// Prints hex bytes joined by dashes, such as 01-03-04.
			Console.WriteLine("  " + direction + ": " + BitConverter.ToString(bytes, offset, count));
		}
	}

	class Program
	{
		//the registers of a Modbus answer: slave, function, byte count, registers, CRC
		public static string Registers(byte[] response)
		{
			string registers = "";
			// Data runs from index 3 to 3 + byte count, read in big-endian pairs. For byte count 4
			// it reads 3-4 and 5-6, then stops before the CRC at 7.
			for (int i = 3; i + 1 < 3 + response[2]; i += 2)
				registers += Utility.BytesToUShort(response[i], response[i + 1]) + " ";
			return registers;
		}

		static void Main(string[] args)
		{
			// Sends Trace output, including FieldObject's error lines, to the console.
			System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
			// args[0] must be a literal IP address and args[1] the port.
			CommChannel channel = new CommChannel(args[0], int.Parse(args[1]));
			channel.Connect();
			SerialPort port = new SerialPort(0x020100, "COM1", channel);
			// Slaves 1 to 3, with registers 0, then 10 and 20, then 0.
			ConsoleDevice[] devices = new ConsoleDevice[] { new ConsoleDevice(1, 0), new ConsoleDevice(2, 10, 20), new ConsoleDevice(3, 0) };
			foreach (ConsoleDevice device in devices)
				port.EnrollDevice(device);

			Console.WriteLine("UpdateDevice(" + devices[1] + "):");
			port.UpdateDevice(devices[1]);
			// Gives the answers time to print before the next step.
			Thread.Sleep(500);
			Console.WriteLine("ReadRegister(slave 1, registers 5..):");
			// Reads two registers from 5 on slave 1 and waits for the answer.
			byte[] answer = port.ReadRegister(new ModBusPacket(1, 3, 5, 2), 0x010101, devices[0].NCPAddress);
			Console.WriteLine("  " + Registers(answer));

			Console.WriteLine("Polling, device 3 is not served and times out:");
			ConsoleWatch watch = new ConsoleWatch();
			// Added before Start so every byte exchanged while polling is printed.
			port.AddWatch(watch);
			port.Start();
			// Sets how long polling runs.
			Thread.Sleep(3000);
			port.Stop();
			// Lets a request still in flight finish before the watch is removed and the counts are
			// printed.
			Thread.Sleep(300);
			port.RemoveWatch(watch);
			foreach (ConsoleDevice device in devices)
				Console.WriteLine(device + " got " + device.Answers + " answers");
			// Stops the channel's timer and socket, which ends its read loop.
			channel.Close();
		}
	}
}
