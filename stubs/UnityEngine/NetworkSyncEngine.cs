// Stand-in for the UNet members that snapshot syncing uses: a behaviour's send time, send interval
// and dirty bits, the network manager singleton, the callbacks whose LateUpdate sends, and the
// message writer. Nothing is sent: the bits and bytes stay here for the host to read.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour
    {
        // When this behaviour last went out; the host sets it, as a send would.
        private float m_LastSendTime;

        public uint syncVarDirtyBits { get; private set; }

        public virtual float GetNetworkSendInterval() => 0.1f;

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
    }

    // Unity's hidden component whose LateUpdate sends what the behaviours marked dirty.
    public partial class NetworkCallbacks : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }
    }

    public partial struct NetworkInstanceId
    {
        public uint Value;
    }

    public abstract partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public partial class NetworkWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public void Write(NetworkInstanceId value) => bytes.AddRange(BitConverter.GetBytes(value.Value));

        // A ushort length, then that many bytes of the buffer.
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            bytes.AddRange(BitConverter.GetBytes((ushort)count));
            for (int i = 0; i < count; i++) bytes.Add(buffer[i]);
        }

        public byte[] AsArray() => bytes.ToArray();
    }
}
