namespace Telbenix.Core
{
    /// <summary>
    /// 패킷 타입을 식별하는 OpCode enum임.
    /// OpCodeAttribute로 패킷 타입에 연결되며, ProtocolServiceBase의 매핑 Dictionary 키로 사용됨.
    /// </summary>
    public enum OpCode
    {
        /// <summary>
        /// 매핑되지 않은 패킷 타입에 대해 반환되는 값 (어떤 패킷 타입에도 연결되지 않음)
        /// </summary>
        INVALID = 0,
    }
}
