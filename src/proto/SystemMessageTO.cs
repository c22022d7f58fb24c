/*
 * A system message made of text and a long expiry, encoded under keys 1 and 2. Both keys are
 * always written, and unknown keys are skipped on read.
 */
using com.torvinex.network.proto;

namespace com.torvinex.network.proto
{
	public class SystemMessageTO : raksha.ProtoItem
	{
		public string text = "";
		public long expiry;

		protected override void ReadKey(int _key, raksha.ProtoInput _input)
		{
			switch (_key)
			{
			case 1:
				this.text = _input.ReadString();
				break;
			case 2:
				this.expiry = _input.ReadLong();
				break;
			default:
				_input.Skip();
				break;
			}
		}

		public override void Write(raksha.ProtoOutput _output)
		{
			_output.Write(1u, this.text);
			_output.Write(2u, this.expiry);
		}
	}
}
