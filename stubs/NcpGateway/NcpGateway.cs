// Stand-in for an NCP gateway and the Modbus RTU slaves on its serial line, a device these machines
// don't have. Written from the NCP link frame layout and Modbus RTU, not from the library's code.
// Listens on 127.0.0.1; answers function 3 and 4 requests with a right CRC to the slaves it serves:
// register r of slave s holds (s * 1000 + r) modulo 65536. Any other request gets no answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
	public class NcpGateway
	{
		public int Port;
		List<byte> Slaves;
		TcpListener Listener;

		public NcpGateway(int port, IEnumerable<byte> slaves)
		{
			this.Port = port;
			this.Slaves = new List<byte>(slaves);
		}

		// dotnet run --project stubs/NcpGateway -- PORT [SLAVE...]
		public static void Main(string[] args)
		{
			List<byte> slaves = new List<byte>();
			for (int i = 1; i < args.Length; i++)
				slaves.Add(byte.Parse(args[i]));
			if (slaves.Count == 0)
				slaves.AddRange(new byte[] { 1, 2 });
			NcpGateway gateway = new NcpGateway(int.Parse(args[0]), slaves);
			gateway.Start();
			Console.WriteLine("NCP gateway stand-in on 127.0.0.1:" + gateway.Port + ", slaves " + string.Join(" ", slaves));
			Thread.Sleep(Timeout.Infinite);
		}

		//port 0 takes a free port
		public void Start()
		{
			Listener = new TcpListener(IPAddress.Loopback, Port);
			Listener.Start();
			Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
			Thread thread = new Thread(new ThreadStart(AcceptLoop));
			thread.IsBackground = true;
			thread.Start();
		}

		void AcceptLoop()
		{
			while (true)
			{
				TcpClient client = Listener.AcceptTcpClient();
				Thread thread = new Thread(delegate() { Serve(client); });
				thread.IsBackground = true;
				thread.Start();
			}
		}

		void Serve(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			List<byte> buffer = new List<byte>();
			byte[] chunk = new byte[1024];
			int count;
			try
			{
				while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
				{
					for (int i = 0; i < count; i++)
						buffer.Add(chunk[i]);
					while (buffer.Count >= 4)
					{
						int length = (buffer[2] << 8 | buffer[3]) + 2;
						if (buffer[0] != 0x7E || length < 17 || length > 256)
						{
							buffer.RemoveAt(0);
							continue;
						}
						if (buffer.Count < length)
							break;
						if (buffer[length - 1] != 0x7E)
						{
							buffer.RemoveAt(0);
							continue;
						}
						Answer(stream, buffer.GetRange(0, length).ToArray());
						buffer.RemoveRange(0, length);
					}
				}
			}
			catch (IOException)
			{
			}
			client.Close();
		}

		void Answer(NetworkStream stream, byte[] frame)
		{
			byte[] request = new byte[frame.Length - 13];
			Array.Copy(frame, 12, request, 0, request.Length);
			if (request.Length != 8 || (request[1] != 3 && request[1] != 4) || !Slaves.Contains(request[0])
				|| Crc(request, 0, 6) != (request[6] | request[7] << 8))
				return;
			int first = request[2] << 8 | request[3];
			int count = request[4] << 8 | request[5];
			if (count < 1 || count > 115)
				return;

			//content: the request, then slave, function, byte count, registers, CRC
			byte[] reply = new byte[13 + 8 + 5 + 2 * count];
			reply[0] = 0x7E;
			reply[2] = (byte)((reply.Length - 2) >> 8);
			reply[3] = (byte)(reply.Length - 2);
			Array.Copy(frame, 8, reply, 4, 4);
			Array.Copy(frame, 4, reply, 8, 4);
			Array.Copy(request, 0, reply, 12, 8);
			reply[20] = request[0];
			reply[21] = request[1];
			reply[22] = (byte)(2 * count);
			for (int r = 0; r < count; r++)
			{
				int value = (request[0] * 1000 + first + r) % 65536;
				reply[23 + 2 * r] = (byte)(value >> 8);
				reply[24 + 2 * r] = (byte)value;
			}
			int crc = Crc(reply, 20, 3 + 2 * count);
			reply[23 + 2 * count] = (byte)crc;
			reply[24 + 2 * count] = (byte)(crc >> 8);
			reply[reply.Length - 1] = 0x7E;

			//a serial line takes its time
			Thread.Sleep(20);
			stream.Write(reply, 0, reply.Length);
		}

		static int Crc(byte[] bytes, int offset, int count)
		{
			int crc = 0xFFFF;
			for (int i = offset; i < offset + count; i++)
			{
				crc ^= bytes[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1;
			}
			return crc;
		}
	}
}
