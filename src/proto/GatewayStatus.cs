/*
 * The status a gateway puts in an answer: OK, wait and retry, or redirect.
 */
namespace com.torvinex.network.proto
{
	public enum GatewayStatus
	{
		GW_OK = 0,
		GW_WAIT_AND_RETRY,
		GW_REDIRECT
	}
}
