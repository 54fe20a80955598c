using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.IO;                    //StreamWriter

using Starksoft.Net.Proxy;

namespace Serial2LANProxy
{   
    public enum TerminalType { XIMAX = 1, iHC200 = 2 };
    public enum pppIOState
    {
        PPP_IO_STATE_NO_PORT = 0,    // For use when the port is not open
        PPP_IO_STATE_DELAY_PORT,    // For use when the port is not open
        PPP_IO_STATE_DISCONNECTED,    // Port is free, no link out
        PPP_IO_STATE_IDLE,    //  Port has data but we're not rx'ing it
        PPP_IO_STATE_READING,    // Port is reading chars (in an ISR)
        PPP_IO_STATE_SENDING,    // Waiting for tx to complete (in our IO thread)
        PPP_IO_STATE_SEARCHING,
    };
    public enum pppState
    {
        WAIT_FOR_CONNECTION = 1, 
        LCP_CONNECTING = 2,
        IPCP_CONNECTING = 3,
        TCPIP_CONNECTING = 4, 
        TCPIP_DATA_EXCHANGE = 5
    };

        //struct for TCP handlig:
    public struct pppTCPPacketData
    {
        public IPAddress srcIPAddress;
        public int srcPort;
        public IPAddress dstIPAddress;
        public int dstPort;
        public uint TCPAcknowledgmentNumber;
        public byte tcpFlags;
        public List<byte> data;
        public int dataLength;
        public uint TCPSequenceNumber;
    };

}
