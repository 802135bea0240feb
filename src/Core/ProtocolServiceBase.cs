using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using MessagePack;
using MessagePack.Resolvers;
using MessagePack.Unity;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using Telbenix.Utility;

namespace Telbenix.Core
{
    /// <summary>
    /// Maps opcodes to packet types and serializes packets through MessagePack. Initialization
    /// replaces MessagePackSerializer.DefaultOptions, which affects every serializer call in the
    /// process.
    /// </summary>
    public abstract class ProtocolServiceBase : ServiceBase
    {
        /// <summary>
        /// 메모리 스트림 풀 크기 (OdinInspector에서 관리)
        /// </summary>
        [OdinSerialize] private readonly int _memoryStreamPoolSize = 10;

        /// <summary>
        /// 메모리 스트림 풀 (직렬화/역직렬화 시 스트림 재사용)
        /// </summary>
        private MemoryStreamPool _memoryStreamPool;
        
        /// <summary>
        /// OpCode와 OpPacket Type 간의 매핑 Dictionary
        /// </summary>
        private readonly Dictionary<OpCode, Type> _mappingOpCodeToOpPacketType = new();
        /// <summary>
        /// OpPacket Type과 OpCode 간의 매핑 Dictionary
        /// </summary>
        private readonly Dictionary<Type, OpCode> _mappingOpPacketTypeToOpCode = new();


        /// <summary>
        /// 하위 클래스에서 프로젝트별 Formatter Resolver를 제공해야 함
        /// 각 프로젝트는 자신만의 Resolver를 구현하여 Formatter를 등록함
        /// </summary>
        /// <returns>프로젝트별 IFormatterResolver 인스턴스</returns>
        protected abstract MessagePack.IFormatterResolver GetProjectFormatterResolver();

        #region 프로토콜 직렬화/역직렬화 관련 함수들

        /// <summary>
        /// OpPacket 객체를 전송 가능한 바이너리 데이터로 직렬화함.
        /// OpPacketBase의 파생클래스에 해당하는 MessagePack의 Formatter로 직렬화를 진행함.
        /// </summary>
        /// <param name="packet">직렬화할 OpPacket 객체</param>
        /// <returns>직렬화된 OpPacket 데이터 (opCode와 data 포함)</returns>
        /// <exception cref="Exception">해당 패킷 Type에 대한 OpCode를 찾지 못한 경우</exception>
        /// <exception cref="Exception">직렬화에 실패한 경우</exception>
        public SerializedOpPacketData SerializeOpPacket(OpPacketBase packet)
        {
            // 패킷 Type과 연관된 OpCode 찾기
            OpCode opcode = FindOpCodeByOpPacketType(packet.GetType());
            // INVALID is the sentinel returned for an unmapped type. This throws before any stream
            // is taken from the pool.
            if (opcode == OpCode.INVALID)
            {
                throw new Exception($"invalid opcode.\n" +
                                    $"[packet type : {packet.GetType()}]");
            }

            try
            {
                // 메모리 스트림으로 OpPacket 직렬화
                using (_memoryStreamPool.GetPooled(out MemoryStream stream))
                {
                    // Serializes using the runtime type rather than OpPacketBase, so the derived
                    // type's formatter is chosen.
                    MessagePackSerializer.Serialize(packet.GetType(), stream, packet);

                    // ToArray copies the bytes, so the result remains valid after the stream goes
                    // back to the pool.
                    return new SerializedOpPacketData { opCode = opcode, data = stream.ToArray() };
                }
            }
            catch (Exception e)
            {
                // The original exception is wrapped as the inner exception, and the packet type is
                // added to the message.
                throw new Exception($"serialize op packet failed.\n" +
                                    $"[packet type : {packet.GetType()}]\n", e);
            }
        }

        /// <summary>
        /// 전송 받은 바이너리 데이터(byte array)를 OpPacket 객체로 역직렬화함.
        /// opCode를 통해 OpPacket Type을 찾아 OpPacketBase의 파생클래스에 해당하는
        /// MessagePack의 Formatter로 역직렬화를 진행함.
        /// </summary>
        /// <param name="opcode">OpPacket 타입 정보를 찾기 위한 OpCode</param>
        /// <param name="buffer">역직렬화할 바이너리 데이터</param>
        /// <returns>역직렬화된 OpPacket 객체</returns>
        /// <exception cref="Exception">해당 OpCode에 대한 OpPacket Type을 찾지 못한 경우</exception>
        /// <exception cref="Exception">역직렬화에 실패한 경우</exception>
        public OpPacketBase DeserializeOpPacket(OpCode opcode, byte[] buffer)
        {
            // OpCode와 연관된 패킷 Type 찾기
            Type packetType = FindOpPacketTypeByOpCode(opcode);
            // An opcode with no mapping fails here, before any stream is taken from the pool.
            if (packetType == null)
            {
                throw new Exception($"invalid opcode.\n" +
                                    $"[opcode : {opcode}]");
            }

            try
            {
                // 메모리 스트림으로 OpPacket 역직렬화
                using (_memoryStreamPool.GetPooled(out MemoryStream stream))
                {
                    // The buffer is written into a pooled stream, and the position is rewound so
                    // reading starts at byte 0.
                    stream.Write(buffer);
                    stream.Position = 0;
                    // The "as" cast yields null rather than throwing when the deserialized object
                    // is not an OpPacketBase.
                    return MessagePackSerializer.Deserialize(packetType, stream) as OpPacketBase;
                }
            }
            catch (Exception e)
            {
                throw new Exception($"deserialize op packet failed.\n" +
                                    $"[opcode : {opcode}]\n", e);
            }
        }


        /// <summary>
        /// OpPacket 객체를 전송 가능한 바이너리 데이터로 직렬화함.
        /// OpPacketBase의 파생클래스에 해당하는 MessagePack의 Formatter로 직렬화를 진행함. (비동기)
        /// </summary>
        /// <param name="packet">직렬화할 OpPacket 객체</param>
        /// <param name="cancellationToken">비동기 작업 취소를 위한 취소 토큰 (기본값: none)</param>
        /// <returns>직렬화된 OpPacket 데이터 (opCode와 data 포함)</returns>
        /// <exception cref="Exception">해당 패킷 Type에 대한 OpCode를 찾지 못한 경우</exception>
        /// <exception cref="Exception">직렬화에 실패한 경우</exception>
        public async UniTask<SerializedOpPacketData> SerializeOpPacketAsync(OpPacketBase packet, CancellationToken cancellationToken = default)
        {
            // Links service lifetime with the caller's token. It needs _runCTS, so this must not
            // be called before Initialize.
            var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token, cancellationToken);

            try
            {
                // 패킷 Type과 연관된 OpCode 찾기
                OpCode opcode = FindOpCodeByOpPacketType(packet.GetType());
                if (opcode == OpCode.INVALID)
                {
                    throw new Exception($"invalid opcode.\n" +
                                        $"[packet type : {packet.GetType()}]");
                }

                try
                {
                    // 메모리 스트림으로 OpPacket 직렬화
                    using (_memoryStreamPool.GetPooled(out MemoryStream memoryStream))
                    {
                        // The linked token lets either service disposal or the caller cancel the
                        // write.
                        await MessagePackSerializer.SerializeAsync(packet.GetType(), memoryStream, packet, cancellationToken: linkedCTS.Token);

                        return new SerializedOpPacketData { opCode = opcode, data = memoryStream.ToArray() };
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    throw new Exception($"serialize op packet async failed.\n" +
                                        $"[packet type : {packet.GetType()}]\n", e);
                }
            }
            finally
            {
                // The linked source is disposed on every exit path, including throws and
                // cancellation.
                linkedCTS?.Dispose();
                linkedCTS = null;
            }
        }

        /// <summary>
        /// 전송 받은 바이너리 데이터(byte array)를 OpPacket 객체로 역직렬화함.
        /// opCode를 통해 OpPacket Type을 찾아 OpPacketBase의 파생클래스에 해당하는
        /// MessagePack의 Formatter로 역직렬화를 진행함. (비동기)
        /// </summary>
        /// <param name="opcode">OpPacket 타입 정보를 찾기 위한 OpCode</param>
        /// <param name="buffer">역직렬화할 바이너리 데이터</param>
        /// <param name="cancellationToken">비동기 작업 취소를 위한 취소 토큰 (기본값: none)</param>
        /// <returns>역직렬화된 OpPacket 객체</returns>
        /// <exception cref="Exception">해당 OpCode에 대한 OpPacket Type을 찾지 못한 경우</exception>
        /// <exception cref="Exception">역직렬화에 실패한 경우</exception>
        public async UniTask<OpPacketBase> DeserializeOpPacketAsync(OpCode opcode, byte[] buffer, CancellationToken cancellationToken = default)
        {
            // Same linked-token setup as the async serialize method, with the same requirement
            // that Initialize has run.
            var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token, cancellationToken);

            try
            {
                // OpCode와 연관된 패킷 Type 찾기
                Type packetType = FindOpPacketTypeByOpCode(opcode);
                if (packetType == null)
                {
                    throw new Exception($"invalid opcode.\n" +
                                        $"[opcode : {opcode}]");
                }

                try
                {
                    // 메모리 스트림으로 OpPacket 역직렬화
                    using (_memoryStreamPool.GetPooled(out MemoryStream stream))
                    {
                        stream.Write(buffer);
                        stream.Position = 0;

                        // OperationCanceledException is excluded from wrapping by the filter
                        // below, so callers can still catch cancellation directly.
                        return await MessagePackSerializer.DeserializeAsync(packetType, stream, cancellationToken: linkedCTS.Token) as OpPacketBase;
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    throw new Exception($"deserialize op packet async failed.\n" +
                                        $"[opcode : {opcode}]\n", e);
                }
            }
            finally
            {
                linkedCTS?.Dispose();
                linkedCTS = null;
            }
        }
        #endregion

        #region 맵핑 정보 검색(조회) 관련 함수들
        /// <summary>
        /// OpCode로 OpPacket Type을 찾음.
        /// OpCode와 OpPacket Type 간의 매핑 Dictionary에서 OpPacket Type을 찾음.
        /// </summary>
        /// <param name="opcode">OpPacket Type 정보를 얻기 위한 OpCode</param>
        /// <returns>OpCode에 매핑되어 있는 OpPacket Type (찾지 못하면 null 반환)</returns>
        public Type FindOpPacketTypeByOpCode(OpCode opcode)
        {
            // Returns null for unmapped opcodes, including INVALID unless some type declares it.
            if (_mappingOpCodeToOpPacketType.TryGetValue(opcode, out var opPacketType) == false)
            {
                return null;
            }
            return opPacketType;
        }

        /// <summary>
        /// OpPacket Type으로 OpCode를 찾음.
        /// OpCode와 OpPacket Type 간의 매핑 Dictionary에서 OpCode를 찾음.
        /// </summary>
        /// <param name="packetType">OpCode 정보를 얻기 위한 OpPacket Type</param>
        /// <returns>OpPacket Type에 매핑되어 있는 OpCode (찾지 못하면 OpCode.INVALID 반환)</returns>
        public OpCode FindOpCodeByOpPacketType(Type packetType)
        {
            // Returns INVALID rather than throwing. Callers treat INVALID as "not registered".
            if (_mappingOpPacketTypeToOpCode.TryGetValue(packetType, out var opcode) == false)
            {
                return OpCode.INVALID;
            }
            return opcode;
        }
        #endregion

        #region 매핑 정보 갱신 및 초기화 관련 함수들
        /// <summary>
        /// 각 OpPacket 타입에서 OpCodeAttribute 어트리뷰트를
        /// 획득하여 각각 OpCode와 OpPacket Type 간의 매핑 Dictionary를 작성함.
        /// </summary>
        private void RegisterOpPackets()
        {
            // 모든 어셈블리 순회
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // 어셈블리 내 클래스 순회
                foreach (var type in assembly.GetTypes())
                {
                    // OpPacket 클래스에서 OpCodeAttribute 추출
                    var attribute = type.GetAttribute<OpCodeAttribute>();
                    // Scans every loaded assembly once. A type that declares OpCodeAttribute is
                    // mapped even if it does not derive from OpPacketBase.
                    if (attribute != null)
                    {
                        // 매핑 Dictionary에 삽입(OpCode <--> OpPacket Type)
                        _mappingOpCodeToOpPacketType.TryAdd(attribute.Opcode, type);
                        // TryAdd keeps the first entry seen. If two types share an opcode, the
                        // later one is silently ignored, and assembly enumeration order decides
                        // which type wins.
                        _mappingOpPacketTypeToOpCode.TryAdd(type, attribute.Opcode);
                    }
                }
            }
        }

        /// <summary>
        /// OpCode와 OpPacket Type 간의 매핑 Dictionary의 모든 데이터를 삭제함.
        /// </summary>
        private void UnregisterOpPackets()
        {
            // Both directions are cleared together so they never disagree.
            _mappingOpCodeToOpPacketType.Clear();
            _mappingOpPacketTypeToOpCode.Clear();
        }
        #endregion

        /// <summary>
        /// 초기화 진행 시 MessagePack 관련 설정 및 초기화 작업을 수행함.
        /// 기본 서비스 초기화에 메모리 스트림 풀 초기화 및 MessagePack의 Formatter 해석자를
        /// 등록하고 OpPacket 타입을 Dictionary에 저장하는 초기화 작업을 진행함.
        /// </summary>
        protected override void OnInitialized()
        {
            // The base hook runs first, matching the pattern used by the other lifecycle hooks.
            base.OnInitialized();

            // Cleanup is registered before the pool exists. The null-conditional call keeps it
            // working even if setup below throws.
            AddToFirstDisposable(
                Disposable.Create(() =>
                {
                    UnregisterOpPackets();
                    // The pool is disposed in the same action that clears the maps, so both are
                    // torn down together.
                    _memoryStreamPool?.Dispose();
                    _memoryStreamPool = null;
                }));

            // 메모리 스트림 풀 초기화 (풀 크기는 OdinInspector에서 설정한 값 사용)
            _memoryStreamPool = new MemoryStreamPool(_memoryStreamPoolSize);

            // MessagePack 직렬화/역직렬화 설정
            // 프로젝트별 Formatter Resolver를 하위 클래스에서 제공받음
            // UnityResolver를 fallback으로 사용하여 Unity 타입(Vector3, Quaternion 등) 지원
            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard
                .WithResolver(CompositeResolver.Create(
                    GetProjectFormatterResolver(),  // 프로젝트별 Resolver 사용
                    UnityResolver.InstanceWithStandardResolver
                ));

            // OpPacket 등록 (OpCode와 OpPacket Type 간의 매핑)
            RegisterOpPackets();
        }
    }
}
