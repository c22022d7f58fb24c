/*
 * The client platform sent in request headers; only NA = 0 is named.
 */
namespace com.torvinex.network.proto
{
	public enum Platform
	{
		NA = 0
	}
}
