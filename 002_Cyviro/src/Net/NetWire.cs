/*
 * Defines the byte layout of every message. NetWriter appends little-endian fields into one
 * growing buffer, and NetReader reads them back in the same order. Besides raw numbers and
 * length-prefixed UTF-8, there are compact forms for position, rotation and velocity.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Cyviro.Net
{
    // What crosses the wire is described here and nowhere else, so the host
    // and the guest cannot disagree about which float comes second.
    public sealed class NetWriter
    {
        /// <summary>
        /// Gives a resolution of 1/128 m, about 7.8 mm, and a range of ±65536 m in 24 signed bits.
        /// </summary>
        internal const float PlaceSteps = 128f;
        /// <summary>
        /// A unit quaternion's three smaller components each lie within ±1/√2, this value.
        /// </summary>
        internal const float HalfRoot = 0.70710677f;
        internal const int FacingSteps = 511;

        /// <summary>
        /// The array may be longer than Length, and only the first Length bytes are the message.
        /// </summary>
        byte[] buffer = new byte[256];

        public byte[] Buffer => buffer;
        public int Length { get; private set; }

        /// <summary>
        /// The kind byte comes first, and rewinding Length reuses the same array.
        /// </summary>
        public NetWriter Begin(NetKind kind) { Length = 0; Byte((byte)kind); return this; }
        public NetWriter Byte(byte value) { Ensure(1); buffer[Length++] = value; return this; }

        public NetWriter Int(int value)
        {
            Ensure(4);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(Length), value);
            Length += 4;
            return this;
        }

        /// <summary>
        /// The exact bit pattern is sent, so NaN and infinities cross unchanged.
        /// </summary>
        public NetWriter Float(float value) => Int(BitConverter.SingleToInt32Bits(value));

        public NetWriter Double(double value)
        {
            Ensure(8);
            BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(Length), BitConverter.DoubleToInt64Bits(value));
            Length += 8;
            return this;
        }

        public NetWriter Vector(Vector3 value) => Float(value.x).Float(value.y).Float(value.z);

        public void Rotation(Quaternion value)
        {
            Float(value.x); Float(value.y); Float(value.z); Float(value.w);
        }

        // Fixed point: 128 steps a metre, three bytes an axis.
        public void Place(Vector3 value)
        {
            // Nine bytes instead of twelve. For example, 1.5 m is 192 steps, written C0 00 00, and
            // -1 m is -128, written 80 FF FF.
            Fixed24(value.x); Fixed24(value.y); Fixed24(value.z);
        }

        // The largest component is left out and rebuilt from the other three.
        public void Facing(Quaternion value)
        {
            // A zero-length or non-finite input is sent as identity. q and -q are the same
            // rotation, so flipping the signs makes the dropped component positive. The other
            // components map to the range 0..1022, with 0 giving 511 and HalfRoot giving 1022.
            // Bits 30-31 hold the dropped index, followed by ten bits at 20, 10 and 0.
            float n = Mathf.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            var unit = n > 1e-6f && float.IsFinite(n)
                ? new Quaternion(value.x / n, value.y / n, value.z / n, value.w / n) : Quaternion.identity;
            int largest = 0;
            for (int i = 1; i < 4; i++) if (Mathf.Abs(unit[i]) > Mathf.Abs(unit[largest])) largest = i;
            float sign = unit[largest] < 0f ? -1f : 1f;
            uint packed = (uint)largest << 30;
            int shift = 20;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest) continue;
                int code = Mathf.RoundToInt(Mathf.Clamp(unit[i] * sign / HalfRoot, -1f, 1f) * FacingSteps)
                    + FacingSteps;
                packed |= (uint)code << shift;
                shift -= 10;
            }
            Int((int)packed);
        }

        /// <summary>
        /// Half precision takes six bytes: about three significant digits, up to 65504.
        /// </summary>
        public void Motion(Vector3 value)
        {
            UShort(Mathf.FloatToHalf(value.x));
            UShort(Mathf.FloatToHalf(value.y));
            UShort(Mathf.FloatToHalf(value.z));
        }

        public NetWriter UShort(ushort value)
        {
            Ensure(2);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(Length), value);
            Length += 2;
            return this;
        }

        void Fixed24(float value)
        {
            int steps = float.IsFinite(value)
                ? Mathf.RoundToInt(Mathf.Clamp(value * PlaceSteps, -8388608f, 8388607f)) : 0;
            Ensure(3);
            buffer[Length++] = (byte)steps;
            buffer[Length++] = (byte)(steps >> 8);
            buffer[Length++] = (byte)(steps >> 16);
        }

        public NetWriter Text(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            Int(bytes.Length);
            Ensure(bytes.Length);
            Array.Copy(bytes, 0, buffer, Length, bytes.Length);
            Length += bytes.Length;
            return this;
        }

        void Ensure(int more)
        {
            // At 250 of 256 bytes, an 8-byte write grows the array to 512.
            if (Length + more > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Length + more));
        }
    }

    // A short or malformed message switches the reader off rather than throwing,
    // which is what a peer we do not trust deserves.
    public struct NetReader
    {
        readonly byte[] data;
        int at;

        /// <summary>
        /// Null reads as an empty message. As a struct, a copy keeps its own position.
        /// </summary>
        public NetReader(byte[] message) { data = message ?? Array.Empty<byte>(); at = 0; Ok = true; }

        public bool Ok { get; private set; }
        public NetKind Kind() => (NetKind)Byte();

        public byte Byte()
        {
            if (!Take(1)) return 0;
            return data[at - 1];
        }

        public int Int()
        {
            if (!Take(4)) return 0;
            return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at - 4));
        }

        public float Float() => BitConverter.Int32BitsToSingle(Int());

        public double Double()
        {
            if (!Take(8)) return 0;
            return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at - 8)));
        }

        /// <summary>
        /// Arguments are evaluated left to right, so the order matches the writer.
        /// </summary>
        public Vector3 Vector() => new Vector3(Float(), Float(), Float());
        public Quaternion Rotation() => new Quaternion(Float(), Float(), Float(), Float());

        public Vector3 Place() => new Vector3(Fixed24(), Fixed24(), Fixed24());

        public Quaternion Facing()
        {
            uint packed = (uint)Int();
            int largest = (int)(packed >> 30);
            var result = new Quaternion();
            int shift = 20;
            float sum = 0f;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest) continue;
                float value = ((int)((packed >> shift) & 0x3FFu) - NetWriter.FacingSteps) / (float)NetWriter.FacingSteps
                    * NetWriter.HalfRoot;
                result[i] = value;
                sum += value * value;
                shift -= 10;
            }
            // The dropped component is rebuilt as a positive root, matching the writer's sign
            // flip. Max absorbs rounding that pushes the other squares past one.
            result[largest] = Mathf.Sqrt(Mathf.Max(0f, 1f - sum));
            return result;
        }

        public Vector3 Motion() => new Vector3(Mathf.HalfToFloat(UShort()), Mathf.HalfToFloat(UShort()), Mathf.HalfToFloat(UShort()));

        public ushort UShort()
        {
            if (!Take(2)) return 0;
            return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at - 2));
        }

        float Fixed24()
        {
            if (!Take(3)) return 0f;
            // Bit 23 is the sign: 80 FF FF becomes -128, which is -1 m.
            int steps = data[at - 3] | (data[at - 2] << 8) | (data[at - 1] << 16);
            if ((steps & 0x800000) != 0) steps |= unchecked((int)0xFF000000);
            return steps / NetWriter.PlaceSteps;
        }

        public string Text()
        {
            int length = Int();
            if (length < 0 || !Take(length)) return "";
            return Encoding.UTF8.GetString(data, at - length, length);
        }

        bool Take(int count)
        {
            // Checking against the remaining bytes avoids overflowing at + count. Once Ok is
            // false, every later read fails.
            if (!Ok || count > data.Length - at) { Ok = false; return false; }
            at += count;
            return true;
        }
    }
}
