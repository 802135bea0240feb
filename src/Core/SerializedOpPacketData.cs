namespace Telbenix.Core
{
    /// <summary>
    /// 직렬화된 OpPacket 데이터임.
    /// ProtocolServiceBase의 직렬화 결과로, 역직렬화 시 필요한 OpCode와 바이너리 데이터를 함께 가짐.
    /// </summary>
    public class SerializedOpPacketData
    {
        /// <summary>
        /// 패킷 타입에 매핑된 OpCode
        /// </summary>
        public OpCode opCode;

        /// <summary>
        /// MessagePack으로 직렬화된 바이너리 데이터
        /// </summary>
        public byte[] data;
    }
}
