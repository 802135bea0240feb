using System;

namespace Telbenix.Core
{
    /// <summary>
    /// 패킷 타입에 OpCode를 연결하기 위한 메타데이터 특성 (Attribute) 클래스임.
    /// OpCode enum과 OpPacket 타입 간의 매핑 정보를 제공함.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class OpCodeAttribute : Attribute
    {
        /// <summary>
        /// 지정된 OpCode로 초기화된 새로운 OpCodeAttribute 인스턴스를 생성함.
        /// </summary>
        /// <param name="opcode">패킷 타입에 매핑할 OpCode</param>
        public OpCodeAttribute(OpCode opcode)
        {
            // One opcode per packet type. ProtocolServiceBase reads this attribute by reflection
            // to build both lookup maps.
            Opcode = opcode;
        }

        /// <summary>
        /// 이 속성이 연결된 패킷 타입에 대한 OpCode
        /// </summary>
        public OpCode Opcode { get; }
    }
}
