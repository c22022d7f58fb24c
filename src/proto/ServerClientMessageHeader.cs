/*
 * Message header encoded as a raksha ProtoItem under numeric keys 1 to 9. It carries a version, a
 * token id, a gateway status, a timestamp, system messages, an optional VersionInfoTO, a
 * compression flag and an optional redirect host and port. ReadKey and Write must use the same key
 * for each field.
 */
using com.torvinex.network.proto;
using System.ComponentModel;

namespace com.torvinex.network.proto
{
	public class ServerClientMessageHeader : raksha.ProtoItem
	{
		public string version = "";
		public string tokenid = "";
		[DefaultValue(GatewayStatus.GW_OK)]
		public GatewayStatus status = GatewayStatus.GW_OK;
		public long timestamp;
		public SystemMessageTO[] messages = new SystemMessageTO[0];
		[DefaultValue((object)null)]
		public VersionInfoTO newversion;
		[DefaultValue(false)]
		public bool compressed;
		/// <summary>
		/// An empty redirectHost is not written, which matches its DefaultValue.
		/// </summary>
		[DefaultValue("")]
		public string redirectHost = "";
		[DefaultValue(0)]
		public int redirectPort;

		/// <summary>
		/// A key that never arrives leaves its field at the initializer value. Unknown keys are
		/// skipped, so headers that carry extra keys still parse.
		/// </summary>
		protected override void ReadKey(int _key, raksha.ProtoInput _input)
		{
			switch (_key)
			{
			case 1:
				this.version = _input.ReadString();
				break;
			case 2:
				this.timestamp = _input.ReadLong();
				break;
			case 3:
				this.tokenid = _input.ReadString();
				break;
			case 4:
				this.newversion = (VersionInfoTO)_input.ReadObject(typeof(VersionInfoTO));
				break;
			case 5:
				this.status = (GatewayStatus)_input.ReadUint();
				break;
			case 6:
				this.messages = (SystemMessageTO[])_input.ReadObjects(typeof(SystemMessageTO));
				break;
			case 7:
				this.compressed = _input.ReadBool();
				break;
			case 8:
				this.redirectHost = _input.ReadString();
				break;
			case 9:
				this.redirectPort = _input.ReadInt();
				break;
			default:
				_input.Skip();
				break;
			}
		}

		/// <summary>
		/// Keys 1 to 3 are always written; the rest are written only when they differ from their
		/// defaults. For example, a status of GW_OK or a redirectPort of 0 is omitted, and the
		/// field reads back as that same initializer value.
		/// </summary>
		public override void Write(raksha.ProtoOutput _output)
		{
			_output.Write(1u, this.version);
			_output.Write(2u, this.timestamp);
			_output.Write(3u, this.tokenid);
			if (this.newversion != null)
			{
				_output.Write(4u, this.newversion, true);
			}
			if (this.status != GatewayStatus.GW_OK)
			{
				_output.Write(5u, (uint)this.status);
			}
			if (this.messages != null)
			{
				_output.Write(6u, this.messages);
			}
			if (this.compressed)
			{
				_output.Write(7u, this.compressed);
			}
			if (!string.IsNullOrEmpty(this.redirectHost))
			{
				_output.Write(8u, this.redirectHost);
			}
			if (this.redirectPort != 0)
			{
				_output.Write(9u, this.redirectPort);
			}
		}
	}
}
