/*
 * Immutable snapshot of one peer link: whether it is active or still connecting, whether it runs
 * through a relay, an error code, queued bytes and packets, and round-trip time in milliseconds.
 */
using RoR2;
using Steamworks;
using UnityEngine;

namespace ROR_O.patches;

internal readonly struct NetworkLinkSample
{
	public readonly bool Active;

	public readonly bool Connecting;

	public readonly bool UsingRelay;

	public readonly byte Error;

	public readonly int BytesQueued;

	public readonly int PacketsQueued;

	public readonly int RttMilliseconds;

	public NetworkLinkSample(bool active, bool connecting, bool usingRelay, byte error, int bytesQueued, int packetsQueued, int rttMilliseconds)
	{
		Active = active;
		Connecting = connecting;
		UsingRelay = usingRelay;
		Error = error;
		BytesQueued = bytesQueued;
		PacketsQueued = packetsQueued;
		RttMilliseconds = rttMilliseconds;
	}
}
