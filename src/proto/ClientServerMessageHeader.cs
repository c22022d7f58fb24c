/*
 * Defines the header the client sends before each request payload and its numbered-field
 * serialization through the ProtoItem base. ReadKey maps keys 1 to 9 onto the fields and skips
 * unknown keys. Write emits a field only when it differs from its default, except service and
 * tokenid, which are always written.
 */
using raksha;
using System.ComponentModel;

namespace com.torvinex.network.proto {
    public class ClientServerMessageHeader : ProtoItem {
        [DefaultValue("")]
        public string version = "";
        public string service = "";
        public string tokenid = "";
        [DefaultValue("")]
        public string authentication = "";
        [DefaultValue(false)]
        public bool ignoreMaintenance = false;
        [DefaultValue(false)]
        public bool supportsCompression = false;
        [DefaultValue(Platform.NA)]
        public Platform platform = 0;
        [DefaultValue(0)]
        public int shard = 0;
        [DefaultValue("")]
        public string clide = "";


        #region Serialization
        protected override void ReadKey(int _key, ProtoInput _input) {
            switch(_key) {
            case 1:
                this.version = _input.ReadString();
                break;
            case 2:
                this.service = _input.ReadString();
                break;
            case 3:
                this.tokenid = _input.ReadString();
                break;
            case 4:
                this.authentication = _input.ReadString();
                break;
            case 5:
                this.ignoreMaintenance = _input.ReadBool();
                break;
            case 6:
                this.supportsCompression = _input.ReadBool();
                break;
            case 7:
                // The platform travels as an unsigned number and is cast back to the enum.
                this.platform = (global::com.torvinex.network.proto.Platform) _input.ReadUint();
                break;
            case 8:
                this.shard = _input.ReadInt();
                break;
            case 9:
                this.clide = _input.ReadString();
                break;
            default:
                // Skipping unknown keys lets the rest of the header still parse.
                _input.Skip();
                break;
            }
        }

        public override void Write(ProtoOutput _output) {
            if(!string.IsNullOrEmpty(this.version)) {
                _output.Write(1, this.version);
            }
            // service and tokenid are written even when empty; DalneTec matches responses by
            // tokenid.
            _output.Write(2, this.service);
            _output.Write(3, this.tokenid);
            if(!string.IsNullOrEmpty(this.authentication)) {
                _output.Write(4, this.authentication);
            }
            if(this.ignoreMaintenance) {
                _output.Write(5, this.ignoreMaintenance);
            }
            if(this.supportsCompression) {
                _output.Write(6, this.supportsCompression);
            }
            // A zero platform, zero shard, false flag or empty string is left out, so the reader
            // keeps that field's initial value.
            if(this.platform != 0) {
                _output.Write(7, (uint) this.platform);
            }
            if(this.shard != 0) {
                _output.Write(8, this.shard);
            }
            if(!string.IsNullOrEmpty(this.clide)) {
                _output.Write(9, this.clide);
            }
        }
        #endregion
    }
}
