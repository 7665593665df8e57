using System;

namespace FieldLib
{
	public class CRC
	{
		/// <summary>
		/// Modbus RTU CRC-16 of the first length bytes; crch goes first on the wire.
		/// </summary>
		public static void CRC16(byte[] bytes, int length, out byte crch, out byte crcl)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= bytes[i];
				for (int bit = 0; bit < 8; bit++)
				{
					if ((crc & 1) != 0)
						crc = (ushort)((crc >> 1) ^ 0xA001);
					else
						crc = (ushort)(crc >> 1);
				}
			}
			crch = (byte)crc;
			crcl = (byte)(crc >> 8);
		}
	}
}
