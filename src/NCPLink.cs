/*
 * Splits a raw byte stream into link frames and hands each frame's bytes on as an application
 * frame. LinkWatch writes incoming bytes into the VirtualPort ring buffer and, after each byte,
 * asks it whether a frame starting at the read pointer is complete and valid. A complete frame is
 * copied into LinkRecBuf, then into the static NetRecBuf, and NetWatch parses it into a Frame and
 * passes it to CommChannel.OnFrameReceived. Bytes that cannot start a valid frame are dropped up
 * to the next 0x7E.
 */
using System.Collections.Generic;

namespace FieldLib.Comm
{
    #region VirtualPort
    /// <summary>
    /// Holds a 1024-byte ring buffer; the buffer is empty when the read and write indexes are
    /// equal.
    /// </summary>
    class VirtualPort
    {
        //设备端口
        public int bPort;

        //下层输入缓存及读写指针
        public byte[] InBuf = new byte[1024];
        public ushort usInBufWriteIndex = 0; //写缓存指针，单线程对缓冲区写，不枷锁
        public ushort usInBufReadIndex = 0; //读缓存指针

        //构造函数
        public VirtualPort(int bport)
        {
            this.bPort = bport;
        }
        #region 辅助函数
        /// <summary>
        /// Unwraps the ring distance: with rp=1000 and wp=10 the result is 10+1024-1000 = 34 bytes.
        /// </summary>
        public int GetInBufLen()
        {
            ushort rp = this.usInBufReadIndex;
            ushort wp = this.usInBufWriteIndex;
            if (wp >= rp)
                return wp - rp;
            else
                return wp + 1024 - rp;
        }

        /// <summary>
        /// Reads the length field from bytes rp+2 and rp+3, wrapping around the ring, and adds 2; a
        /// field of 30 gives a frame length of 32, and a field of 0 gives 0.
        /// </summary>
        private ushort GetFrameLen()
        {
            ushort rp = this.usInBufReadIndex;
            ushort len = Utility.BytesToUShort(InBuf[(rp + 2) % 1024], InBuf[(rp + 3) % 1024]);
            if (len > 0)
                return ((ushort)(len + 2));
            else
                return 0;
        }

        /// <summary>
        /// Fewer than 4 buffered bytes cannot hold the length field yet, so that case is not an
        /// error; otherwise frame lengths outside 17..256 are errors.
        /// </summary>
        public bool IfLenError()
        {
            if (this.GetInBufLen() < 4)  //缓冲区中小于最小帧长度
                return false;
            else if (this.GetFrameLen() > 256 || this.GetFrameLen() <= 16) //长度出错
                return true;
            else
                return false;
        }

        /**
       * 分析是否收全一帧信息
       */
        public bool IsEntireFrame()
        {
            int nInBufLen;
            int nFrameLen;

            // A frame needs more than 16 bytes, so shorter content is never complete; with a frame
            // length of 32, the frame is complete once 32 or more bytes are buffered.
            nInBufLen = this.GetInBufLen();
            //已收到的长度须大于16
            if (nInBufLen <= 16)
                return false;

            nFrameLen = this.GetFrameLen();
            //帧的长度大于16 且已收到的长度不小于帧长时表明收全了一帧
            if (nFrameLen > 16 && nInBufLen >= nFrameLen)
                return true;

            return false;
        }

        /**
         * 帧修复，从第一个0x7E后的字符开始解析
         */
        public void RepairFrame()
        {
            // The head byte is dropped first, so a frame starting with 0x7E is skipped past rather
            // than found again; the scan then stops on the next 0x7E or empties the buffer.
            if (this.GetInBufLen() > 0)  //清除掉开始的0x7E
                this.usInBufReadIndex = (ushort)((this.usInBufReadIndex + 1) % 1024);

            while (this.GetInBufLen() > 0)  //查找下一个0x7E,找不到则清除整个buffer
            {

                if (this.InBuf[this.usInBufReadIndex] == 0x7E)   //找到下一帧的起始
                {
                    break;
                }
                else
                {
                    // Each discarded byte is counted both globally and for this port's index.
                    Statistics.s_Statistics.m_dChecksumErrorByte++;
                    Statistics.s_Statistics.m_dPortChecksumErrorByte[this.bPort]++;  //增加校验错误统计
                    this.usInBufReadIndex = (ushort)((this.usInBufReadIndex + 1) % 1024);

                }
            }

            return;
        }
        /**
         * 分析帧是否正确
         */
        public bool AnalyseFrame()
        {
            ushort rp;

            // The tail byte is found at rp plus frame length minus 1. With a correct tail, the
            // result is true only when EnableLinkCheck is off; a wrong tail discards the frame's
            // head.
            rp = this.usInBufReadIndex;
            //检查帧尾0x7e
            if (this.InBuf[(rp + this.GetFrameLen() - 1) % 1024] == 0x7E)
            {
                if (!SystemConfig.GlobalSystemConfig.EnableLinkCheck)
                    return true;
                return false;
            }
            else//帧尾不正确
            {
                this.RepairFrame();
                return false;
            }
        }
        #endregion 辅助函数

        #region 帧数据读出指针移动
        /// <summary>
        /// Copies exactly GetFrameLen bytes, so the length field must still be at the read pointer
        /// when this is called; the caller's count advances as bytes are appended.
        /// </summary>
        public ushort ReadPhyBlock(byte[] pbLinkBuf, ref ushort usLinkBufCount)
        {
            ushort usFrameLen;
            ushort usLenToRead;
            //按照链路帧长度依次读数据
            usFrameLen = this.GetFrameLen();
            usLenToRead = usFrameLen;
            while (usLenToRead > 0)  //复制一帧
            {
                // The read index is moved to 0 after slot 1023 instead of taking the modulo.
                if (this.usInBufReadIndex < 1023)
                {
                    pbLinkBuf[usLinkBufCount++] = this.InBuf[this.usInBufReadIndex++];
                }
                else
                {
                    pbLinkBuf[usLinkBufCount++] = this.InBuf[this.usInBufReadIndex];
                    this.usInBufReadIndex = 0;
                }
                usLenToRead--;
            }
            return usFrameLen;
        }

        #endregion 帧数据读出指针移动
    }
    #endregion VirtualPort

    /**
 * NCPLink 主要负责初步分帧
 */
    class NCPLink
    {
        const int MAX_NET_RECEIVE_BUFFER = 512;
        const int MAX_LINK_RECEIVE_BUFFER = 512;
        CommChannel CommChannel;

        //每个链路最多收512个字节数据
        static ushort usNetRecBufCount = 0;  //下层协议帧长度
        /// <summary>
        /// Static, so every NCPLink instance shares one application-frame buffer and its length.
        /// </summary>
        static byte[] NetRecBuf = new byte[MAX_NET_RECEIVE_BUFFER]; //下层协议帧
        ushort usLinkRecBufCount = 0;        //上层协议帧长度
        byte[] LinkRecBuf = new byte[MAX_LINK_RECEIVE_BUFFER];      //上层协议帧


        byte bNoNCPFrameLen = 0;
        byte bchar;

        /// <summary>
        /// Created with port 0, so the error statistics for this link go to index 0.
        /// </summary>
        VirtualPort VirPort = new VirtualPort(0);
        List<Frame> InFrameQueue = new List<Frame>(); //输入队列为接收进程待处理的队列

        public NCPLink(CommChannel channel)
        {
            this.CommChannel = channel;
        }
        #region LinkWatch 物理层接收数据
        /// <summary>
        /// 物理层接收数据
        /// </summary>
        /// <param name="pbBuf">处理数据</param>
        /// <param name="nLength">数据长度</param>
        public Frame LinkWatch(byte[] pbBuf, int nLength)
        {
            int i = 0;
            // Each byte is written before any check, and the head is tested after every byte. A
            // non-0x7E head or a length error triggers RepairFrame.
            for (i = 0; i < nLength; i++)
            {
                this.VirPort.InBuf[this.VirPort.usInBufWriteIndex] = pbBuf[i];
                this.VirPort.usInBufWriteIndex = (ushort)((this.VirPort.usInBufWriteIndex + 1) % 1024);

                if (this.VirPort.GetInBufLen() > 0 && this.VirPort.InBuf[this.VirPort.usInBufReadIndex] == 0x7E && !this.VirPort.IfLenError())
                {
                    if (this.VirPort.IsEntireFrame())//收全一帧
                    {
                        if (this.VirPort.AnalyseFrame())//链路帧校验正确
                        {
                            this.VirPort.ReadPhyBlock(this.LinkRecBuf, ref this.usLinkRecBufCount);
                            this.ReadLinkBlock(LinkRecBuf, ref this.usLinkRecBufCount);
                            // Taken from positions 1 and 2 of the copied frame; when this value is
                            // 6, no application frame is raised.
                            ushort usFrameLen = Utility.BytesToUShort(this.LinkRecBuf[1], this.LinkRecBuf[2]);
                            if (usFrameLen != 6)
                                this.NetWatch();
                        }
                    }
                }
                else
                    this.VirPort.RepairFrame();
            }
            // Gives a frame that is already complete at the read pointer after the last byte one
            // more pass; every path of this method returns null, and frames are delivered only
            // through CommChannel.
            if (this.VirPort.GetInBufLen() > 0 && this.VirPort.InBuf[this.VirPort.usInBufReadIndex] == 0x7E)
            {
                if (!this.VirPort.IfLenError())
                {
                    if (this.VirPort.IsEntireFrame())
                    {
                        if (this.VirPort.AnalyseFrame())//链路帧校验正确
                        {
                            this.VirPort.ReadPhyBlock(this.LinkRecBuf, ref this.usLinkRecBufCount);
                            this.ReadLinkBlock(LinkRecBuf, ref this.usLinkRecBufCount);
                            this.NetWatch();
                            return null;
                        }
                    }
                }
            }

            return null;
        }
        #endregion LinkWatch

        #region NetWatch 对去链路层的数据分帧取应用数据体
        /**
    * 前置机应用帧语义分析
    */
        public Frame NetWatch()
        {
            // Parses the shared static buffer, so it reflects whatever ReadLinkBlock copied last.
            Frame f = Frame.FromBytes(NetRecBuf, 0, usNetRecBufCount);
            CommChannel.OnFrameReceived(f);
            return f;
        }
        #endregion NetWatch

        #region 辅助函数
        /// <summary>
        /// Removes and returns the first queued frame under the queue's lock, or null when the
        /// queue is empty.
        /// </summary>
        public Frame PeekFrame()
        {
            Frame inFrame = null;
            lock (InFrameQueue)
            {
                if (InFrameQueue.Count > 0)
                {
                    inFrame = InFrameQueue[0];
                    InFrameQueue.RemoveAt(0);
                }
            }
            return inFrame;
        }

        /// <summary>
        /// Overwrites NetRecBuf from index 0 and resets the caller's count to 0, so the next frame
        /// is read into LinkRecBuf from its start.
        /// </summary>
        private int ReadLinkBlock(byte[] pbLinkBuf, ref ushort usLinkBufCount)
        {
            int nReadLen;
            ushort i;

            nReadLen = usLinkBufCount;

            NCPLink.usNetRecBufCount = 0;

            for (i = 0; i < usLinkBufCount; i++)
                NCPLink.NetRecBuf[NCPLink.usNetRecBufCount++] = pbLinkBuf[i];   //复制到应用帧

            usLinkBufCount = 0; //复制完毕

            return nReadLen;
        }
        #endregion
    }
}
