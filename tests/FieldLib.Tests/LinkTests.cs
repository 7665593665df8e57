/*
 * Tests that a channel cuts whole link frames out of a TCP stream however the bytes are split,
 * drops a broken frame and counts its bytes, and that CRC16 matches Modbus RTU. Deliver plays the
 * NCP side with a TcpListener. It accepts the channel's connection and writes each chunk with a
 * short pause so the chunks tend to arrive apart. It collects the content of every frame raised by
 * FrameReceived.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FieldLib;
using FieldLib.Comm;
using Xunit;

namespace FieldLib.Tests
{
	public class LinkTests
	{
		static byte[] Content(byte first, int length)
		{
			byte[] content = new byte[length];
			for (int i = 0; i < length; i++)
				content[i] = (byte)(first + i);
			return content;
		}

		static byte[] Join(params byte[][] parts)
		{
			List<byte> bytes = new List<byte>();
			foreach (byte[] part in parts)
				bytes.AddRange(part);
			return bytes.ToArray();
		}

		//a peer writes the chunks to a connected channel; returns the contents that reached FrameReceived
		static List<byte[]> Deliver(int expected, params byte[][] chunks)
		{
			// Port 0 lets the system pick a free port, which the channel then reads back.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			CommChannel channel = new CommChannel("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			List<byte[]> contents = new List<byte[]>();
			channel.FrameReceived += delegate(Frame frame) { lock (contents) contents.Add(frame.content); };
			channel.Connect();
			using (TcpClient peer = listener.AcceptTcpClient())
			{
				peer.NoDelay = true;
				foreach (byte[] chunk in chunks)
				{
					peer.GetStream().Write(chunk, 0, chunk.Length);
					Thread.Sleep(20);
				}
				// Waits up to 100 × 20 ms = 2 s for the expected number of frames.
				for (int i = 0; i < 100 && contents.Count < expected; i++)
					Thread.Sleep(20);
			}
			channel.Close();
			listener.Stop();
			return contents;
		}

		[Fact]
		public void FramesArriveWholeFromAnyChunks()
		{
			byte[] a = Frame.ToBytes(Content(1, 8), 0x010101, 0x020102);
			byte[] b = Frame.ToBytes(Content(20, 4), 1, 2);
			// 243 content bytes make a 256-byte frame, whose length field reads 254.
			byte[] c = Frame.ToBytes(Content(40, 243), 3, 4);
			List<byte[]> contents = Deliver(3,
				new byte[] { 0x01, 0x02, a[0], a[1], a[2] }, a[3..10], a[10..], Join(b, c));
			Assert.Equal(new byte[][] { Content(1, 8), Content(20, 4), Content(40, 243) }, contents);
		}

		[Fact]
		public void BadFramesAreDroppedAndTheLinkGoesOn()
		{
			byte[] bad = Frame.ToBytes(Content(1, 8), 1, 2);
			bad[bad.Length - 1] = 0x00;
			uint before = Statistics.s_Statistics.m_dChecksumErrorByte;
			List<byte[]> contents = Deliver(2,
				bad, Frame.ToBytes(Content(10, 8), 1, 2), new byte[] { 0x7E }, Frame.ToBytes(Content(30, 8), 1, 2));
			Assert.Equal(new byte[][] { Content(10, 8), Content(30, 8) }, contents);
			// The broken frame is 8 + 13 = 21 bytes, so the counter is expected to grow by 20.
			Assert.Equal(before + (uint)bad.Length - 1, Statistics.s_Statistics.m_dChecksumErrorByte);
		}

		[Fact]
		public void CRC16IsModbusRTU()
		{
			byte crch, crcl;
			// Only the first six bytes are summed; the trailing FF FF is ignored.
			CRC.CRC16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0xFF, 0xFF }, 6, out crch, out crcl);
			Assert.Equal(new byte[] { 0x84, 0x0A }, new byte[] { crch, crcl });
		}
	}
}
