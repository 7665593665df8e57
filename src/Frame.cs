using System;

namespace FieldLib.Comm
{
	public delegate void FrameReceivedHandler(Frame frame);

	/// <summary>
	/// NCP link frame: 0x7E, control, length, source, destination, content, 0x7E.
	/// </summary>
	public class Frame
	{
		public byte[] content;

		//copies the content out of a whole link frame
		public static Frame FromBytes(byte[] bytes, int offset, int length)
		{
			Frame frame = new Frame();
			frame.content = new byte[length - 13];
			Array.Copy(bytes, offset + 12, frame.content, 0, frame.content.Length);
			return frame;
		}

		//lays content out as a whole link frame
		public static byte[] ToBytes(byte[] content, uint uSrcAddr, uint uDestAddr)
		{
			byte[] bytes = new byte[content.Length + 13];
			bytes[0] = 0x7E;
			bytes[2] = (byte)((bytes.Length - 2) >> 8);
			bytes[3] = (byte)(bytes.Length - 2);
			for (int i = 0; i < 4; i++)
			{
				bytes[4 + i] = (byte)(uSrcAddr >> (24 - 8 * i));
				bytes[8 + i] = (byte)(uDestAddr >> (24 - 8 * i));
			}
			Array.Copy(content, 0, bytes, 12, content.Length);
			bytes[bytes.Length - 1] = 0x7E;
			return bytes;
		}
	}
}
