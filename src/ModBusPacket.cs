/*
 * Holds one Modbus request and turns it to and from its eight wire bytes: address and count
 * big-endian, then CRCH and CRCL as stored.
 */
using System;

namespace FieldLib
{
	/// <summary>
	/// Modbus RTU request: slave, function, register address, register count, CRC.
	/// </summary>
	public struct ModBusPacket
	{
		public byte SlaveAddress;
		public byte Function;
		public ushort Address;
		public ushort Count;
		public byte CRCH;
		public byte CRCL;
		public bool IsEmpty;

		public ModBusPacket(byte slaveaddress, byte function, ushort address, ushort count)
		{
			SlaveAddress = slaveaddress;
			Function = function;
			Address = address;
			Count = count;
			CRCH = 0;
			CRCL = 0;
			IsEmpty = false;
		}

		public byte[] ToBytes()
		{
			// The CRC fields are written as they stand, and a packet from the constructor carries
			// zeros there.
			return new byte[] { SlaveAddress, Function, (byte)(Address >> 8), (byte)Address, (byte)(Count >> 8), (byte)Count, CRCH, CRCL };
		}

		public static ModBusPacket FromBytes(byte[] bytes)
		{
			// Needs at least eight bytes. For example, 00 0A at bytes 2-3 gives address 10.
			ModBusPacket packet = new ModBusPacket(bytes[0], bytes[1], Utility.BytesToUShort(bytes[2], bytes[3]), Utility.BytesToUShort(bytes[4], bytes[5]));
			packet.CRCH = bytes[6];
			packet.CRCL = bytes[7];
			return packet;
		}
	}
}
