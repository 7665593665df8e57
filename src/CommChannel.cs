/*
 * Keeps a TCP connection to one NCP and carries link frames both ways. Connect opens the socket,
 * starts a background thread that hands each received chunk to NCPLink under a lock shared by all
 * channels, and starts a 100 ms timer that asks each enrolled SerialPort to schedule a device.
 * Each frame the link cuts out reaches OnFrameReceived, the only place FrameReceived is raised. It
 * keeps the first frame after each Send for ReceiveFrame, so Send followed by ReceiveFrame pairs a
 * request with its answer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FieldLib.Comm
{
	/// <summary>
	/// TCP connection to one NCP: sends link frames, reads and cuts the frames that come back.
	/// </summary>
	public class CommChannel : FieldLib.FieldObject, IChannel
	{
		/// <summary>
		/// Thrown by Send when the channel is not connected, and by ReceiveFrame after 5 s without
		/// a frame.
		/// </summary>
		public class CommChannelException : Exception
		{
			public CommChannelException(string message) : base(message)
			{
			}
		}

		public string IPAddress;
		public int Port;
		/// <summary>
		/// Set by Connect and cleared first thing in Close; ReadLoop checks it to tell a deliberate
		/// Close from a dropped connection.
		/// </summary>
		public bool Connected;
		public event FrameReceivedHandler FrameReceived;

		//NCPLink's receive buffer is static: the channels take turns
		static object LinkLock = new object();
		NCPLink Link;
		System.Net.Sockets.TcpClient Client;
		System.Net.Sockets.NetworkStream Stream;
		System.Threading.Timer Timer;
		List<SerialPort> SerialPorts = new List<SerialPort>();
		/// <summary>
		/// Holds the clearing of ReceivedFrame and the write together, so two senders cannot
		/// interleave their frames.
		/// </summary>
		object SendLock = new object();
		object FrameLock = new object();
		/// <summary>
		/// The first frame since the last Send, or null until one arrives; FrameLock guards it.
		/// </summary>
		Frame ReceivedFrame;

		public CommChannel(string ipaddress, int port)
		{
			this.IPAddress = ipaddress;
			this.Port = port;
			this.Link = new NCPLink(this);
		}

		public override string ToString()
		{
			return "NCP " + IPAddress + ":" + Port;
		}

		public void EnrollSerialPort(SerialPort port)
		{
			lock (SerialPorts)
				SerialPorts.Add(port);
		}

		public void Connect()
		{
			Client = new System.Net.Sockets.TcpClient();
			// IPAddress.Parse takes only a literal address, not a host name.
			Client.Connect(System.Net.IPAddress.Parse(IPAddress), Port);
			Stream = Client.GetStream();
			Connected = true;
			Thread thread = new Thread(new ThreadStart(ReadLoop));
			thread.IsBackground = true;
			thread.Start();
			// The first tick comes after 100 ms, then one every 100 ms, each on a pool thread.
			Timer = new System.Threading.Timer(new TimerCallback(OnTimer), null, 100, 100);
		}

		public void Close()
		{
			// Cleared before the socket closes, so the read loop that this wakes does not log the
			// loss as an error.
			Connected = false;
			if (Timer != null)
				Timer.Dispose();
			if (Client != null)
				Client.Close();
		}

		void ReadLoop()
		{
			byte[] bytes = new byte[1024];
			try
			{
				int count;
				// Read returns 0 when the peer closes. One chunk may hold part of a frame or
				// several frames.
				while ((count = Stream.Read(bytes, 0, bytes.Length)) > 0)
				{
					lock (LinkLock)
					{
						// An error in one chunk is logged and reading goes on with the next chunk.
						try
						{
							Link.LinkWatch(bytes, count);
						}
						catch (Exception exc)
						{
							Error(this, exc.ToString());
						}
					}
				}
			}
			catch (System.IO.IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			// Closing the socket ends Read with IOException or ObjectDisposedException. That is
			// reported as lost only while Connected is still true.
			if (Connected)
				Error(this, "Connection lost!");
			Close();
		}

		void OnTimer(object state)
		{
			// The copy lets ScheduleDevice run without holding SerialPorts. A port that throws is
			// logged and the rest still run.
			SerialPort[] ports;
			lock (SerialPorts)
				ports = SerialPorts.ToArray();
			foreach (SerialPort port in ports)
			{
				try
				{
					port.ScheduleDevice(SerialPort.ScheduleEvent.Timer);
				}
				catch (Exception exc)
				{
					Error(this, exc.ToString());
				}
			}
		}

		public void Send(byte[] bytes, uint uSrcAddr, uint uDestAddr)
		{
			if (!Connected)
				throw new CommChannelException(this + " is not connected!");
			byte[] frame = Frame.ToBytes(bytes, uSrcAddr, uDestAddr);
			lock (SendLock)
			{
				// Cleared before the write, so ReceiveFrame waits for a frame that comes after
				// this request rather than returning an older one.
				lock (FrameLock)
					ReceivedFrame = null;
				Stream.Write(frame, 0, frame.Length);
			}
		}

		internal void OnFrameReceived(Frame frame)
		{
			lock (FrameLock)
			{
				// Only the first frame after a Send is kept; later ones reach callers only through
				// the event.
				if (ReceivedFrame == null)
				{
					ReceivedFrame = frame;
					Monitor.PulseAll(FrameLock);
				}
			}
			// The event runs on the read thread, outside FrameLock.
			if (FrameReceived != null)
				FrameReceived(frame);
		}

		//the first frame that arrived after the last Send
		public Frame ReceiveFrame()
		{
			lock (FrameLock)
			{
				// One wait of at most 5 s. The kept frame is returned on every call until the next
				// Send clears it.
				if (ReceivedFrame == null)
					Monitor.Wait(FrameLock, 5000);
				if (ReceivedFrame == null)
					throw new CommChannelException("No frame from " + this + "!");
				return ReceivedFrame;
			}
		}
	}
}
