// A small working replacement for the raksha proto runtime, which no registry serves: only what the
// generated classes in src/proto call. The wire encoding is handed on to Google.Protobuf. A nested item
// is one length-delimited field; an array is one length-delimited field holding its items, each
// length-prefixed, so that ReadKey reads the whole array from a single key.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;

namespace raksha {
    public abstract class ProtoItem {
        protected abstract void ReadKey(int _key, ProtoInput _input);

        public abstract void Write(ProtoOutput _output);

        /// <summary>
        /// Reads the item key by key up to the end of the input.
        /// </summary>
        public void Read(ProtoInput input) {
            int key;
            while ((key = input.NextKey()) != 0) {
                ReadKey(key, input);
            }
        }
    }

    public class ProtoInput {
        CodedInputStream input;

        public ProtoInput(byte[] data) {
            input = new CodedInputStream(data);
        }

        // 0 at the end of the input
        internal int NextKey() {
            return WireFormat.GetTagFieldNumber(input.ReadTag());
        }

        public string ReadString() {
            return input.ReadString();
        }

        public bool ReadBool() {
            return input.ReadBool();
        }

        public uint ReadUint() {
            return input.ReadUInt32();
        }

        public int ReadInt() {
            return input.ReadInt32();
        }

        public long ReadLong() {
            return input.ReadInt64();
        }

        public void Skip() {
            input.SkipLastField();
        }

        public ProtoItem ReadObject(Type type) {
            return ReadItem(type, input.ReadBytes());
        }

        public Array ReadObjects(Type type) {
            CodedInputStream items = new CodedInputStream(input.ReadBytes().ToByteArray());
            List<ProtoItem> read = new List<ProtoItem>();
            while (!items.IsAtEnd) {
                read.Add(ReadItem(type, items.ReadBytes()));
            }
            Array result = Array.CreateInstance(type, read.Count);
            Array.Copy(read.ToArray(), result, read.Count);
            return result;
        }

        static ProtoItem ReadItem(Type type, ByteString bytes) {
            ProtoItem item = (ProtoItem)Activator.CreateInstance(type);
            item.Read(new ProtoInput(bytes.ToByteArray()));
            return item;
        }
    }

    public class ProtoOutput {
        MemoryStream buffer = new MemoryStream();
        CodedOutputStream output;

        public ProtoOutput() {
            output = new CodedOutputStream(buffer);
        }

        public byte[] ToArray() {
            output.Flush();
            return buffer.ToArray();
        }

        public void Write(uint key, string value) {
            output.WriteTag((int)key, WireFormat.WireType.LengthDelimited);
            output.WriteString(value);
        }

        public void Write(uint key, bool value) {
            output.WriteTag((int)key, WireFormat.WireType.Varint);
            output.WriteBool(value);
        }

        public void Write(uint key, uint value) {
            output.WriteTag((int)key, WireFormat.WireType.Varint);
            output.WriteUInt32(value);
        }

        public void Write(uint key, int value) {
            output.WriteTag((int)key, WireFormat.WireType.Varint);
            output.WriteInt32(value);
        }

        public void Write(uint key, long value) {
            output.WriteTag((int)key, WireFormat.WireType.Varint);
            output.WriteInt64(value);
        }

        /// <summary>
        /// The generated classes pass delimited = true: the item is one length-delimited field.
        /// </summary>
        public void Write(uint key, ProtoItem item, bool delimited) {
            output.WriteTag((int)key, WireFormat.WireType.LengthDelimited);
            output.WriteBytes(Bytes(item));
        }

        public void Write(uint key, ProtoItem[] items) {
            ProtoOutput list = new ProtoOutput();
            foreach (ProtoItem item in items) {
                list.output.WriteBytes(Bytes(item));
            }
            output.WriteTag((int)key, WireFormat.WireType.LengthDelimited);
            output.WriteBytes(ByteString.CopyFrom(list.ToArray()));
        }

        static ByteString Bytes(ProtoItem item) {
            ProtoOutput itemOutput = new ProtoOutput();
            item.Write(itemOutput);
            return ByteString.CopyFrom(itemOutput.ToArray());
        }
    }
}
