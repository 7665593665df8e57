/*
 * Tests SerialPort against an NcpGateway on a loopback port that answers slaves 1 and 2, where
 * register r of slave s holds s * 1000 + r. TestDevice and TestWatch record what the port hands
 * them under their own locks, since the port calls them from other threads. Answer builds the
 * reply a slave should give, and Counts checks every recorded response against it. Most tests
 * start traffic, sleep to let answers return, then assert on the records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FieldLib;
using FieldLib.Comm;
using Stubs;
using Xunit;

namespace FieldLib.Tests
{
	//a device that records what it gets
	public class TestDevice : IDevice
	{
		SerialPort port;
		byte modbusAddress;
		List<ModBusPacket> requests = new List<ModBusPacket>();
		public int SentCount;
		/// <summary>
		/// Answered[i] is the request whose response is Responses[i]; both are added together under
		/// the device's lock.
		/// </summary>
		public List<ModBusPacket> Answered = new List<ModBusPacket>();
		public List<byte[]> Responses = new List<byte[]>();

		public TestDevice(byte modbusaddress, params ushort[] registers)
		{
			this.modbusAddress = modbusaddress;
			foreach (ushort register in registers)
				requests.Add(new ModBusPacket(modbusaddress, 3, register, 2));
		}
		public SerialPort SerialPort { get { return port; } set { port = value; } }
		public uint NCPAddress { get { return port.SubnetNCPAddress + modbusAddress; } }
		public byte ModbusAddress { get { return modbusAddress; } }
		public bool Enable { get { return true; } }
		public bool EnableTrace { get { return false; } }
		public IList<ModBusPacket> Requests { get { return requests; } }
		public void OnModbusPacketSent(ModBusPacket packet)
		{
			lock (this)
				SentCount++;
		}
		public void OnModbusPacketResponse(ModBusPacket request, byte[] response)
		{
			lock (this)
			{
				Answered.Add(request);
				Responses.Add(response);
			}
		}
	}

	public class TestWatch : ICommWatch
	{
		public List<byte[]> In = new List<byte[]>();
		public List<byte[]> Out = new List<byte[]>();
		public void Watch(CommDirection direction, byte[] bytes)
		{
			Watch(direction, bytes, 0, bytes.Length);
		}
		public void Watch(CommDirection direction, byte[] bytes, int offset, int count)
		{
			// Copies the given range, so a caller reusing its buffer cannot change what was
			// recorded.
			lock (this)
				(direction == CommDirection.In ? In : Out).Add(new ArraySegment<byte>(bytes, offset, count).ToArray());
		}
	}

	public class SerialPortTests
	{
		/// <summary>
		/// A device's NCPAddress is this plus its slave address; slave 2 gives 0x020102.
		/// </summary>
		const uint Subnet = 0x020100;

		//a port on a channel connected to a stand-in gateway that serves slaves 1 and 2
		static SerialPort Connect()
		{
			// Port 0 makes Start take a free port and store it in Port, which is read on the next
			// line.
			NcpGateway gateway = new NcpGateway(0, new byte[] { 1, 2 });
			gateway.Start();
			CommChannel channel = new CommChannel("127.0.0.1", gateway.Port);
			channel.Connect();
			return new SerialPort(Subnet, "COM1", channel);
		}

		static TestDevice Enroll(SerialPort port, byte modbusaddress, params ushort[] registers)
		{
			TestDevice device = new TestDevice(modbusaddress, registers);
			port.EnrollDevice(device);
			return device;
		}

		static byte[] WithCRC(byte[] bytes)
		{
			byte crch, crcl;
			// Appends the CRC in wire order, crch first.
			CRC.CRC16(bytes, bytes.Length, out crch, out crcl);
			List<byte> all = new List<byte>(bytes);
			all.Add(crch);
			all.Add(crcl);
			return all.ToArray();
		}

		static byte[] Request(ModBusPacket packet)
		{
			// Drops the zero CRC bytes that ToBytes gives a new packet and adds the real CRC of
			// the first six.
			return WithCRC(packet.ToBytes()[0..6]);
		}

		//the slave's answer: register r of slave s holds s * 1000 + r
		static byte[] Answer(ModBusPacket request)
		{
			// Two bytes per register: Count 2 gives byte count 4, so the answer is 3 + 4 + 2 = 9
			// bytes.
			List<byte> bytes = new List<byte>(new byte[] { request.SlaveAddress, request.Function, (byte)(2 * request.Count) });
			for (int r = request.Address; r < request.Address + request.Count; r++)
			{
				// For slave 2, register 10: 2010 is 0x07DA, written 07 DA.
				bytes.Add((byte)((request.SlaveAddress * 1000 + r) >> 8));
				bytes.Add((byte)(request.SlaveAddress * 1000 + r));
			}
			return WithCRC(bytes.ToArray());
		}

		//checks each answer against its request; counts the answers of each request
		static int[] Counts(TestDevice device)
		{
			// Requests are matched by Address, so two requests at one address would each count
			// every answer.
			int[] counts = new int[device.Requests.Count];
			lock (device)
				for (int i = 0; i < device.Responses.Count; i++)
				{
					// Fails the test if any response differs from the expected answer to its
					// recorded request.
					Assert.Equal(Answer(device.Answered[i]), device.Responses[i]);
					for (int r = 0; r < counts.Length; r++)
						if (device.Requests[r].Address == device.Answered[i].Address)
							counts[r]++;
				}
			return counts;
		}

		static Task<byte[]> StartRead(SerialPort port, ModBusPacket packet)
		{
			// Runs on a pool thread so the caller can time it out or feed it bytes meanwhile. The
			// destination is the slave's NCP address.
			return Task.Run(delegate() { return port.ReadRegister(packet, 0x010101, port.SubnetNCPAddress + packet.SlaveAddress); });
		}

		static byte[] Result(Task<byte[]> read)
		{
			// Wait returns false after 5 s, which fails with this message instead of hanging the
			// test.
			Assert.True(read.Wait(5000), "ReadRegister does not return");
			return read.Result;
		}

		[Fact]
		public void StartPollsRoundRobinPastAnUnservedDeviceUntilStop()
		{
			SerialPort port = Connect();
			TestDevice one = Enroll(port, 1, 0);
			TestDevice two = Enroll(port, 2, 10, 20);
			TestDevice unserved = Enroll(port, 3, 0);
			port.Start();
			Thread.Sleep(3500);
			port.Stop();
			// The total is taken after a pause and must not change over a further 0.5 s, which
			// shows that Stop ended polling.
			Thread.Sleep(300);
			int sent = one.SentCount + two.SentCount + unserved.SentCount;
			Thread.Sleep(500);
			Assert.Equal(sent, one.SentCount + two.SentCount + unserved.SentCount);
			Assert.True(Array.TrueForAll(Counts(one), delegate(int count) { return count > 1; }));
			Assert.True(Array.TrueForAll(Counts(two), delegate(int count) { return count > 1; }));
			// Slave 3 keeps getting requests but never a response, while the served devices are
			// still answered several times.
			Assert.True(unserved.SentCount > 1);
			Assert.Empty(unserved.Responses);
		}

		[Fact]
		public void StartWithNoDeviceReportsAndSendsNothing()
		{
			SerialPort port = Connect();
			TestWatch watch = new TestWatch();
			port.AddWatch(watch);
			StringWriter log = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(log);
			Trace.Listeners.Add(listener);
			port.Start();
			Thread.Sleep(2500);
			Trace.Listeners.Remove(listener);
			// Expects this exact text in the trace output.
			Assert.Contains("No device assigned for '" + port + "'", log.ToString());
			Assert.Empty(watch.Out);
		}

		[Fact]
		public void UpdateDeviceSendsEachRequestOnce()
		{
			SerialPort port = Connect();
			TestDevice device = Enroll(port, 2, 10, 20);
			// This device has no requests.
			TestDevice empty = Enroll(port, 1);
			port.UpdateDevice(device);
			Thread.Sleep(2500);
			// Each request is answered exactly once within 2.5 s, so UpdateDevice does not repeat.
			Assert.Equal(new int[] { 1, 1 }, Counts(device));
			Assert.Equal(2, device.SentCount);
			// Assert.Throws needs exactly Exception here, not a subclass.
			Assert.Throws<Exception>(delegate() { port.UpdateDevice(empty); });
		}

		[Fact]
		public void ReadRegisterReturnsEachCallsOwnAnswer()
		{
			SerialPort port = Connect();
			TestDevice device = Enroll(port, 2, 10, 20);
			// Calls are made one after another, and each must return the answer to its own
			// request.
			Assert.Equal(Answer(device.Requests[0]), Result(StartRead(port, device.Requests[0])));
			Assert.Equal(Answer(device.Requests[1]), Result(StartRead(port, device.Requests[1])));
			port.UpdateDevice(device);
			Thread.Sleep(300);
			// A direct read after an UpdateDevice must still get its own answer.
			Assert.Equal(Answer(device.Requests[1]), Result(StartRead(port, device.Requests[1])));
		}

		[Fact]
		public void ReceiveReturnsTheFrameThatAnswersSend()
		{
			SerialPort port = Connect();
			TestDevice device = Enroll(port, 1, 5);
			byte[] request = Request(device.Requests[0]);
			port.Send(request, 0x010101, device.NCPAddress);
			List<byte> expected = new List<byte>(request);
			expected.AddRange(Answer(device.Requests[0]));
			// The request followed by its answer is expected: 8 + 9 = 17 bytes.
			Assert.Equal(expected.ToArray(), port.Receive(device));
		}

		[Fact]
		public void WatchSeesEachRequestAndAnswerUntilRemoved()
		{
			SerialPort port = Connect();
			TestDevice device = Enroll(port, 1, 5, 7);
			TestWatch watch = new TestWatch();
			port.AddWatch(watch);
			port.UpdateDevice(device);
			Thread.Sleep(300);
			// Removed after the first update, so the second update's answers reach the device but
			// not the watch.
			port.RemoveWatch(watch);
			port.UpdateDevice(device);
			Thread.Sleep(300);
			// Two updates of two requests each.
			Assert.Equal(4, device.Responses.Count);
			// Out holds just the Modbus request bytes and In just the answers, without link
			// framing.
			Assert.Equal(new byte[][] { Request(device.Requests[0]), Request(device.Requests[1]) }, watch.Out);
			Assert.Equal(new byte[][] { Answer(device.Requests[0]), Answer(device.Requests[1]) }, watch.In);
		}

		[Fact]
		public void IsPacketFinishedReassemblesTheAnswerForDeviceAndReadRegister()
		{
			SerialPort port = Connect();
			// Slave 3 is not served, so the only answer is the one fed in by hand below.
			TestDevice device = Enroll(port, 3, 5);
			Task<byte[]> read = StartRead(port, device.Requests[0]);
			// Gives ReadRegister time to send before the bytes are fed.
			Thread.Sleep(200);
			byte[] answer = Answer(device.Requests[0]);
			byte[] packet;
			// A stray 0x09 and a three-byte head are not yet a packet, and the stray byte must not
			// appear in the result.
			Assert.False(port.IsPacketFinished(new byte[] { 0x09, answer[0], answer[1], answer[2] }, out packet));
			// The rest completes the answer, which then reaches both the device and the pending
			// read.
			Assert.True(port.IsPacketFinished(answer[3..], out packet));
			Assert.Equal(answer, packet);
			Assert.Equal(new byte[][] { answer }, device.Responses);
			Assert.Equal(answer, Result(read));
		}

		[Fact]
		public void OnIncomingFrameReassemblesAnAnswerForItsDevice()
		{
			// The channel is never connected; frames are handed to the port directly.
			SerialPort port = new SerialPort(Subnet, "COM1", new CommChannel("127.0.0.1", 1));
			TestDevice one = Enroll(port, 1, 5);
			TestDevice two = Enroll(port, 2, 5);
			byte[] answer = Answer(two.Requests[0]);
			Frame first = new Frame();
			// The nine-byte answer is split after its fourth byte across two frames.
			first.content = answer[0..4];
			Frame second = new Frame();
			second.content = answer[4..];
			port.OnIncomingFrame(first);
			port.OnIncomingFrame(second);
			// Only the device whose slave address matches the answer gets it.
			Assert.Equal(new byte[][] { answer }, two.Responses);
			Assert.Empty(one.Responses);
		}
	}
}
