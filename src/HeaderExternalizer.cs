using raksha;

namespace com.torvinex.network {
    /// <summary>
    /// Writes and reads the message headers through the raksha proto runtime.
    /// </summary>
    public class HeaderExternalizer {
        public T Parse<T>(byte[] data) where T : ProtoItem, new() {
            T item = new T();
            item.Read(new ProtoInput(data));
            return item;
        }

        public byte[] GetBytes(ProtoItem item) {
            ProtoOutput output = new ProtoOutput();
            item.Write(output);
            return output.ToArray();
        }
    }
}
