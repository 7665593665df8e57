/*
 * Polls a set of Modbus devices over a shared CommChannel and routes each reply to the device it
 * belongs to. Start leads through ScheduleDevice and BeingSchedule to DoCurrent, which sends the
 * current device's current request. Replies come back through channel_FrameReceived. In active
 * back-thread mode, or during a one-off UpdateDevice poll, each reply raises a Response event, and
 * PeekNext and Next pick the following request in round-robin order. Timer events move on after
 * repeated ticks with no reply. ReadRegister instead blocks on a semaphore that the receive path
 * releases in passive mode.
 */
#define TRACE
using System;

namespace FieldLib.Comm
{
	/// <summary>
	/// SerialPort 的摘要说明。
	/// </summary>
	
	public class SerialPort : FieldLib.FieldObject, IChannel
	{
		#region 实现框架属性
		
		/// <summary>
		/// Added to a reply's Modbus source address in OnIncomingFrame to form the NCPAddress key
		/// looked up in devices.
		/// </summary>
		public uint SubnetNCPAddress;
		public string PortName;
		public string IPAddress;
		public CommChannel CommChannel;
		#endregion
		/// <summary>
		/// Wraps any exception in ScheduleDevice other than socket and channel failures; ToString
		/// puts the inner exception's text first.
		/// </summary>
		public class ScheduleException:Exception
		{
			public Exception source ;
			public ScheduleException(Exception innerexp)
			{
				source = innerexp;
			}
			public override string ToString()
			{
				return source.ToString() + base.ToString();
			}
		}

		public enum ScheduleEvent
		{
			Start,
			Stop,
			Timer,
			Response,
			PeekOne,
		}

		/// <summary>
		/// Keyed by NCPAddress; because SortedList keeps keys ascending, Values index order is the
		/// round-robin order used by Next.
		/// </summary>
		System.Collections.Generic.SortedList<uint,FieldLib.IDevice> devices = new System.Collections.Generic.SortedList<uint,FieldLib.IDevice>();
		/// <summary>
		/// Keyed by Modbus slave address; the receive paths use it to find the device that should
		/// get a reply.
		/// </summary>
		System.Collections.Generic.SortedList< byte,FieldLib.IDevice> modbusdevices = new System.Collections.Generic.SortedList<byte, IDevice>();
		bool Stopped;
		int CurrentDeviceIndex;
		int CurrentRequestIndex;
		IDevice CurrentDevice;
		IDevice  PeekOnceDevice;
		/// <summary>
		/// Counts Timer events since the last request was sent by PeekNext; reaching 21 forces a
		/// move to the next request.
		/// </summary>
		int TimerCounter;
		/// <summary>
		/// Records which branch Next returned through (0 to 3).
		/// </summary>
		int outpath=-1;

		ICommWatch Watch;
		/// <summary>
		/// Reply bytes handed from the receive path to a thread blocked in ReadRegister.
		/// </summary>
		byte[] receivedModbusPacket;
		/// <summary>
		/// The request currently awaiting a reply; incoming slave address and function bytes are
		/// checked against it.
		/// </summary>
		ModBusPacket aspectedPacket;
		byte[] modbusbuffer= new byte[512];
		int modbusbuffercount=0;
		/// <summary>
		/// Starts with one free slot out of a maximum of one, and the constructor takes it, so a
		/// ReadRegister call blocks until a reply releases it.
		/// </summary>
		System.Threading.Semaphore Semaphore = new System.Threading.Semaphore(1, 1);

		enum EnumWorkMode
		{
			Passive,
			Active,
			Once,
		}
		/// <summary>
		/// Passive until Start switches to Active; in Passive mode Timer events are ignored unless
		/// a one-off poll is running.
		/// </summary>
		EnumWorkMode WorkMode = EnumWorkMode.Passive;

		/// <summary>
		/// Enrolls with the channel and subscribes to its frames, then takes the only semaphore
		/// slot so ReadRegister must wait for a real reply.
		/// </summary>
		public SerialPort(uint subnetaddress,string CommPort,CommChannel channel)
		{
			this.SubnetNCPAddress = subnetaddress;
			this.IPAddress = channel.IPAddress;
			this.PortName = CommPort;
			this.CommChannel=channel;			
			this.CommChannel.EnrollSerialPort(this);
			channel.FrameReceived+=new FrameReceivedHandler(channel_FrameReceived);
			Semaphore.WaitOne();
		}
		public override string ToString()
		{
			return "串口" + IPAddress + " " + PortName + " NCP:" + this.SubnetNCPAddress.ToString("X");
		}
		public string SerialPortKey
		{
			get{ return IPAddress+PortName;}
		}
		/// <summary>
		/// Both Add calls throw on a duplicate key, and device.SerialPort has already been set by
		/// then.
		/// </summary>
		public void EnrollDevice(FieldLib.IDevice device)
		{
			device.SerialPort = this;
			devices.Add(device.NCPAddress , device );
			this.modbusdevices.Add(device.ModbusAddress,device);		
		}

		public void Start()
		{
			// Cleared before scheduling because ScheduleDevice returns at once while Stopped is
			// true.
			Stopped = false;
			this.WorkMode = EnumWorkMode.Active;
			ScheduleDevice(ScheduleEvent.Start);
		}
		public void Stop()
		{
			// Only sets the flag; a request already sent can still be answered, but ScheduleDevice
			// ignores every later event.
			Stopped = true;
		}
		byte[] buffer= new byte[512];
		int buffercount=0;
		bool mismatch =false; 
		/// <summary>
		/// Does nothing while stopped or disconnected. Socket and channel failures are logged and
		/// swallowed, so scheduling simply stalls until the next event.
		/// </summary>
		internal void ScheduleDevice(ScheduleEvent eve)
		{
			if( Stopped || !CommChannel.Connected )
				return;
			try
			{
				switch( eve )
				{
					case ScheduleEvent.Start:
						BeingSchedule();
						break;
					case ScheduleEvent.PeekOne:
						this.DoCurrent();
						break;
					case ScheduleEvent.Response:
						if( this.Stopped ) 
						{
							if( CurrentDevice != null 
								&& CurrentRequestIndex == CurrentDevice.Requests.Count-1 )
								return;
						}
						PeekNext();
						break;

					case ScheduleEvent.Timer:
						if( this.WorkMode==EnumWorkMode.Passive && this.PeekOnceDevice==null )
							break;
						TimerCounter++;
						// Example: ticks raise the counter 1, 2, … 21; at 21 it passes 20, is
						// reset to 0, and the next request is sent.
						if( TimerCounter>20)
						{
                            System.Diagnostics.Trace.Write(System.DateTime.Now+"Timeout!Device:"+CurrentDevice+"\r\n");
							TimerCounter =0;
							PeekNext();
						}
						break;
					default:
						break;
				}
			}
			catch(System.Net.Sockets.SocketException exc)
			{
				this.Log(FieldLib.FieldObject.LogLevel.Warning,"Comm failed!"+exc);
			}
			catch(CommChannel.CommChannelException exc)
			{
				this.Log(FieldLib.FieldObject.LogLevel.Warning,"Comm failed!"+exc);
			}
			catch(Exception exc)
			{
				throw new ScheduleException(exc);
			}
		}


		
		/// <summary>
		/// Sends something only when Next found a request, restarting the timeout count for it.
		/// </summary>
		void PeekNext()
		{			
			if( Next() )
			{
				TimerCounter=0;
				DoCurrent();
			}
		}
		void NextPeek()
		{
			TimerCounter =0;
			if( CurrentDevice != null
				&&CurrentRequestIndex < CurrentDevice.Requests.Count  )
				DoCurrent();
			else if( CurrentDeviceIndex != -1 ) 
			{
				
			}
			else 
				return;

			CurrentRequestIndex ++ ;// control schedule
			if(CurrentRequestIndex < CurrentDevice.Requests.Count)
			{
			}
			else
			{
				Next();
			}
		}

		/// <summary>
		/// One-off poll of a single device from its first request; PeekOnceDevice keeps the reply
		/// path advancing until the device's last request is answered.
		/// </summary>
		public void UpdateDevice(IDevice device)
		{
			if( device.Requests.Count==0 )
				throw new System.Exception("Node register read request is registered!");

			CurrentDevice = device;
			this.CurrentRequestIndex = 0;
			this.PeekOnceDevice = device;
			this.ScheduleDevice(ScheduleEvent.PeekOne);

		}

		
		/// <summary>
		/// Begins at the lowest-addressed device; if it is disabled or has no requests, Next
		/// searches the others.
		/// </summary>
		void BeingSchedule()
		{
			CurrentDeviceIndex = 0 ;
			if( devices.Count == 0 )
			{
				this.Error(this,"No device assigned for '"+this+"'!");
			}
			else	
			{
				CurrentDevice = devices.Values[CurrentDeviceIndex];
				if(CurrentDevice.Enable
					&& CurrentDevice.Requests.Count > 0 )
				{
					CurrentRequestIndex = 0 ;
					DoCurrent();
				}
				else if( Next() )
				{					
					DoCurrent();
				}
				else
				{
                    this.Error(this, "No device available for schedule on start!");
				}
			}

		}

		void DoCurrent()
		{
			// Guards the request index before indexing Requests.
			if( this.CurrentRequestIndex < 0 || CurrentRequestIndex >= CurrentDevice.Requests.Count  )
				throw new System.Exception("Wrong!");

			// Stored before sending so the reply arriving on the channel can be matched against
			// it.
			this.aspectedPacket = CurrentDevice.Requests[CurrentRequestIndex];
			SendModBusPacket(aspectedPacket,0x010101u,CurrentDevice.NCPAddress);
			CurrentDevice.OnModbusPacketSent(aspectedPacket);
		}

		/// <summary>
		/// First tries the current device's next request, then scans the other devices circularly
		/// for an enabled one with requests, and last falls back to the starting device at request
		/// 0. Example with three devices, finishing on index 1: it checks index 2, then 0, and
		/// stops on reaching 1 again.
		/// </summary>
		bool Next()// schedule the whole like round
		{
			if( this.devices.Count == 0 )
				return false;
			int orgdevice = this.CurrentDeviceIndex;

			if( CurrentDeviceIndex<0 || CurrentDeviceIndex >= devices.Count )
				throw new System.Exception("Wrong!");

			if( this.CurrentDevice==null )
				CurrentDevice = devices.Values[CurrentDeviceIndex];
			
			//IF CURRENT IS NOT FINISHED
			if(CurrentRequestIndex < CurrentDevice.Requests.Count - 1 )
			{
				// A disabled device may still finish its remaining requests in Passive mode or
				// when it is the one-off poll target.
				if( this.CurrentDevice.Enable || this.WorkMode==EnumWorkMode.Passive || CurrentDevice==this.PeekOnceDevice)
				{
					CurrentRequestIndex++ ;
					this.outpath=0;
					return true;
				}
			}
			// GET TO NEXT DEVICE INDEX
			CurrentDeviceIndex = (CurrentDeviceIndex +1) % devices.Count;

			while (CurrentDeviceIndex != orgdevice)
			{
				CurrentDevice = devices.Values[CurrentDeviceIndex];
				if( CurrentDevice == null )
					throw new System.Exception("Wrong!");

				if( CurrentDevice!=null && CurrentDevice.Enable && CurrentDevice.Requests.Count > 0 )
				{
					outpath=1;
					this.CurrentRequestIndex = 0;
					return true;
				}
				
				CurrentDeviceIndex = ( CurrentDeviceIndex +1 ) % devices.Count;
			}
			
			// IF ORIGINAL DEVICE HAS SOME MORE REQUEST AND IS ENABLED 
			
			if(CurrentDeviceIndex == orgdevice)
			{
				if( this.devices.Values[CurrentDeviceIndex].Enable )
				{
					IDevice defDevice = devices.Values[CurrentDeviceIndex];
					if(defDevice.Requests.Count > 0 )
					{
						this.CurrentDevice = defDevice;
						this.CurrentRequestIndex = 0 ;
						outpath=2;
						return true;
					}
				}
			}
			System.Diagnostics.Trace.WriteLine(this.PortName+":No device available for peek!");

			// Nothing can be scheduled, so the current device is cleared.
			this.CurrentDevice = null;
			outpath=3;
			return false;
		}

		/// <summary>
		/// Accumulates bytes across calls until byte 2 (the data byte count) plus 5 bytes have
		/// arrived. Example: a count of 4 means a 9-byte packet. Exceeding the 512-byte buffer or
		/// receiving more than the expected length resets the buffer and throws.
		/// </summary>
		public bool ReceiveModbusPacket(byte[] bytes, out byte[] modbuspacket)
		{
			modbuspacket = null;
			for( int i=0; i<bytes.Length ; i++ )
			{
				if( modbusbuffercount >= modbusbuffer.Length )
				{
					modbusbuffercount=0;
					throw new System.Exception("Unexpected");
				}
				modbusbuffer[modbusbuffercount]=bytes[i];
				modbusbuffercount++;
			}
			int modbuspacketlength = modbusbuffer[2]+5;
			if( modbusbuffercount < modbuspacketlength )
			{
				//full modbus packet is not received;
				return false;
			}
			else if( modbusbuffercount == modbuspacketlength )
			{
				modbuspacket = new byte[modbusbuffercount];
				for(int i=0 ; i< this.modbusbuffercount;i++)
					modbuspacket[i] = modbusbuffer[i];
				
				modbusbuffercount=0;
				return true;
			}
			else
			{
				modbusbuffercount=0;
				throw new System.Exception("Unexpected");
			}
		}


        /// <summary>
        /// Looks the device up by subnet base plus slave address; the indexer throws
        /// KeyNotFoundException when no device has that key.
        /// </summary>
        public void OnIncomingFrame(FieldLib.Comm.Frame frame)
		{
			if( Stopped)
				return;
			byte[] pkt;
			if(this.ReceiveModbusPacket(frame.content,out pkt))
			{
				byte srcaddr = pkt[0];
				uint nca = SubnetNCPAddress+srcaddr;
				IDevice device = devices[nca];
				device.OnModbusPacketResponse(this.aspectedPacket,pkt);
			}
		}



		public void Send(byte[] bytes,uint uSrcAddr,uint uDestAddr)
		{
			this.CommChannel.Send(bytes,uSrcAddr,uDestAddr);
		}

		public  FieldLib.Comm.Frame ReceiveFrame()
		{
			throw new NotSupportedException();
		}


		public byte[] Receive(FieldLib.IDevice device)
		{
			return CommChannel.ReceiveFrame().content;
		}

		/// <summary>
		/// Synchronous read with no timeout; returns only after a passive-mode reply with no
		/// one-off poll running releases the semaphore.
		/// </summary>
		public byte[] ReadRegister(ModBusPacket packet,uint uSrcAddr,uint uDestAddr)
		{
			aspectedPacket = packet;
			this.SendModBusPacket(packet,uSrcAddr,uDestAddr);

			Semaphore.WaitOne();
			return receivedModbusPacket;
		}

		internal void Restart()
		{
		}

		/// <summary>
		/// Treats the first eight bytes of the frame as the request, parsed by FromBytes, and the
		/// rest as the response. A mismatch with aspectedPacket is reported through Error but
		/// processing goes on.
		/// </summary>
		public void channel_FrameReceived(Frame frame)
		{
			
			if( Watch!=null )
				Watch.Watch(CommDirection.In,frame.content,8,frame.content.Length-8);
			FieldLib.IDevice device ;
			byte modaddr = frame.content[0];
			if( aspectedPacket.SlaveAddress != modaddr || aspectedPacket.Function!= frame.content[1])
			{
				Error(this,"Unexpected modbus packet!");
			}
			// Computed before aspectedPacket is cleared below, because the same test afterwards
			// would see an empty request.
			bool awaited = this.WorkMode==EnumWorkMode.Passive && this.PeekOnceDevice==null && !aspectedPacket.IsEmpty
				&& aspectedPacket.SlaveAddress == modaddr && aspectedPacket.Function == frame.content[1];

			if( !modbusdevices.TryGetValue(modaddr,out device))
				throw new System.Exception("Found no device for ModAddress "+modaddr.ToString()+" in "+this+"!");

			ModBusPacket req ;
			byte[] resp = null;

			try
			{
				if( device.EnableTrace )
				{
                    
				}
				req = FieldLib.ModBusPacket.FromBytes(frame.content );
				resp = new byte[frame.content.Length-8];
				for( int i=8 ; i<frame.content.Length;i++)
					resp[i-8] = frame.content[i];
				if( resp[0]  == req.SlaveAddress )
					device.OnModbusPacketResponse(req,resp);
				else
					Error(this,this+"Modbus Request与Response的ModAddress不一致！");
			}
			catch(Exception exc)
			{
				Error(this,exc.ToString());
			}

			// Marks that no request is outstanding any more.
			aspectedPacket.IsEmpty = true;
			if( awaited )
			{
				this.receivedModbusPacket = resp;
				Semaphore.Release();
			}
			if( (SystemConfig.GlobalSystemConfig.ScheduleManner == SystemConfig.EnumScheduleManner.BackThread && this.WorkMode==EnumWorkMode.Active)
				||this.PeekOnceDevice !=null)
			{
				// The last reply of a one-off poll ends it; any other reply schedules the next
				// request.
				if( this.PeekOnceDevice==this.CurrentDevice && this.CurrentRequestIndex==this.CurrentDevice.Requests.Count-1)
				{
					this.PeekOnceDevice = null;
					this.CurrentDevice = null;
				}
				else
				{
					ScheduleDevice(ScheduleEvent.Response);
				}
			}
		}

		/// <summary>
		/// Handles a packet assembled by IsPacketFinished: a reply is dispatched only if a request
		/// is outstanding and the slave address matches. Passive waiters are then released, and in
		/// active back-thread mode the next request is scheduled.
		/// </summary>
		private void DispatchModbusPacket(byte[] receivedModbusPacket)
		{
			if( Watch!=null )
				Watch.Watch(CommDirection.In,receivedModbusPacket);
			FieldLib.IDevice device ;

			byte modaddr = receivedModbusPacket[0];
			if( this.aspectedPacket.IsEmpty )
			{
				System.Diagnostics.Trace.Write("Wrong21");
			}
			else if( this.aspectedPacket.SlaveAddress != modaddr)
			{
				System.Diagnostics.Trace.Write("Wrong22");
			}
			else
			{
				switch(WorkMode)
				{
					case EnumWorkMode.Active:
						break;
					case EnumWorkMode.Passive:
						break;
					default:
						break;
				}
				if( modbusdevices.TryGetValue(modaddr,out device))
				{
					device.OnModbusPacketResponse(aspectedPacket,receivedModbusPacket);
					aspectedPacket.IsEmpty = true;
					if( this.WorkMode==EnumWorkMode.Passive && this.PeekOnceDevice==null )
					{
						this.receivedModbusPacket = receivedModbusPacket;
						Semaphore.Release();
					}
					if( (SystemConfig.GlobalSystemConfig.ScheduleManner==SystemConfig.EnumScheduleManner.BackThread && this.WorkMode==EnumWorkMode.Active))
						ScheduleDevice(ScheduleEvent.Response);
				}
				else
					throw new System.Exception("Wrong!");
			}
		}
			    

		#region Channel reading & sending control
		/// <summary>
		/// Resynchronises byte by byte: byte 0 must equal the expected slave address and byte 1 the
		/// expected function. Example with slave 05 and function 03: input 05 05 03 keeps the
		/// second 05 as a new first byte, then accepts 03. Each complete packet is dispatched at
		/// once.
		/// </summary>
		public bool IsPacketFinished(byte[] bytes,out byte[] packet)
		{
			packet=null;
			for( int i=0; i<bytes.Length ; i++ )
			{
				buffer[buffercount]=bytes[i];
				buffercount++;
				if( buffercount==1)
				{
					if( buffer[0]!= aspectedPacket.SlaveAddress )
					{
						buffercount=0;
                        System.Diagnostics.Trace.Write(this.PortName+ ":Wrong packet1!");
						if( ! this.mismatch )
							this.mismatch = true;
						continue;
					}
					else
						if( mismatch) mismatch = false;
				}
				if( buffercount==2)
				{
					if( buffer[1]!=aspectedPacket.Function )
					{
						if( buffer[1]==aspectedPacket.SlaveAddress )
						{
							buffer[0] = buffer[1];	
							buffercount = 1;	
						}
						else
						{
							buffercount = 0 ;
						}
                        System.Diagnostics.Trace.Write(this.PortName + ":Wrong packet2!");
						this.mismatch = true;
						continue;
					}
					else
						if( mismatch) mismatch = false;
				}
				int modbuspacketlength = buffer[2]+5;

				if( buffercount < modbuspacketlength )
				{
					//full modbus packet is not received
				}
				else if( buffercount == modbuspacketlength )
				{
					packet = new byte[buffercount];
					for(int j=0 ; j< buffercount;j++) 
						packet[j] = buffer[j];
				
					buffercount=0;
					mismatch = false;
					DispatchModbusPacket(packet);
				}
				else
				{
                    
				}
			}
			return (packet!= null);
		}

		/// <summary>
		/// Computes CRC16 over every byte except the last two, writes it into those two bytes, and
		/// also stores it on the packet before sending.
		/// </summary>
		void SendModBusPacket(ModBusPacket packet,uint uSrcAddr,uint uDestAddr)
		{
			byte[] bytes = packet.ToBytes();
			byte crch, crcl;
			CRC.CRC16(bytes, bytes.Length - 2, out crch, out crcl);
			bytes[bytes.Length - 2] = crch;
			bytes[bytes.Length - 1] = crcl;
			packet.CRCH = crch;
			packet.CRCL = crcl;
			Send(bytes,uSrcAddr,uDestAddr);
			if( Watch!=null )
				Watch.Watch(CommDirection.Out,bytes);
		}
		
		#endregion


		#region IWatchDeviceIO Members

		/// <summary>
		/// Holds a single watch; RemoveWatch clears it whichever watch is passed.
		/// </summary>
		public void AddWatch(ICommWatch watch)
		{
			Watch = watch;
		}

		public void RemoveWatch(ICommWatch watch)
		{
			Watch = null;
		}

		#endregion
	}
}
