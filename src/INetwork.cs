/*
 * Contract for a network connection that can be connected, disconnected, paused and resumed. Send
 * takes a header, a payload and a response listener, and returns an INetworkCall. Events report
 * push messages, closes made for a retry, and reconnects after a retry.
 */
using com.torvinex.network.proto;
using raksha;
using System;

namespace com.torvinex.network
{
	public interface INetwork
	{
		int NumberOfRequestsInQueue
		{
			get;
		}

		NetworkFatalError OnFatalError
		{
			set;
		}

		Action<byte[]> OnSend
		{
			set;
		}

		NetworkListener NetworkListener
		{
			set;
		}

		ConnectionInfo ConnectionInfo
		{
			get;
		}

		event Action<NetworkResponse> OnPushMessageReceived;

		event NetworkCloseForRetry OnNetworkCloseForRetry;

		event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;

		void Connect();

		void Disconnect();

		void Pause();

		void Resume();

		void Dispose();

		INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener);

		bool FlushCallsBlocking(float secondsGiven, bool processResponses = false);
	}
}
