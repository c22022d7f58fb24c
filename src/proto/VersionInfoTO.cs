/*
 * Version notice made of a latest-version string, two platform upgrade URLs and a forced-upgrade
 * flag, encoded under keys 1 to 4. It appears as key 4 inside ServerClientMessageHeader.
 */
using com.torvinex.network.proto;
using System.ComponentModel;

namespace com.torvinex.network.proto
{
	public class VersionInfoTO : raksha.ProtoItem
	{
		public string latestVersion = "";
		[DefaultValue("")]
		public string appleUpgradeUrl = "";
		[DefaultValue("")]
		public string androidUpgradeUrl = "";
		public bool forcedUpgrade;

		/// <summary>
		/// An absent URL key leaves that URL as the empty string, which Write treats as "not set".
		/// </summary>
		protected override void ReadKey(int _key, raksha.ProtoInput _input)
		{
			switch (_key)
			{
			case 1:
				this.latestVersion = _input.ReadString();
				break;
			case 2:
				this.appleUpgradeUrl = _input.ReadString();
				break;
			case 3:
				this.androidUpgradeUrl = _input.ReadString();
				break;
			case 4:
				this.forcedUpgrade = _input.ReadBool();
				break;
			default:
				_input.Skip();
				break;
			}
		}

		/// <summary>
		/// latestVersion and forcedUpgrade are always written, even when they are empty or false.
		/// The two URLs are written only when they are non-empty.
		/// </summary>
		public override void Write(raksha.ProtoOutput _output)
		{
			_output.Write(1u, this.latestVersion);
			if (!string.IsNullOrEmpty(this.appleUpgradeUrl))
			{
				_output.Write(2u, this.appleUpgradeUrl);
			}
			if (!string.IsNullOrEmpty(this.androidUpgradeUrl))
			{
				_output.Write(3u, this.androidUpgradeUrl);
			}
			_output.Write(4u, this.forcedUpgrade);
		}
	}
}
