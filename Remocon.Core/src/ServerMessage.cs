/*
 * Defines a closed set of server messages as sealed records nested under one abstract base.
 */
namespace Remocon.Core;

public abstract record ServerMessage
{
	/// <summary>
	/// The private constructor lets only the nested records derive, so these four are the only
	/// message kinds.
	/// </summary>
	private ServerMessage()
	{
	}

	/// <summary>PairKey は無いこともある</summary>
	public sealed record Hello(string Nonce, string HostID, string Name, string Platform, string? PairKey = default) :
		ServerMessage;

	public sealed record Paired(string Token, string Platform, string? HostID = default, string? Name = default,
		string? Sealed = default) : ServerMessage;

	public sealed record Error(string Message, string? HostID = default, string? Name = default) : ServerMessage;

	/// <summary>
	/// All four leading values are nullable but must still be passed; the rest default to null.
	/// </summary>
	public sealed record State(bool? BluetoothOn, bool? DisplayOn, bool? Locked, LockSchedule? Schedule,
		long? Timer = default, string? Platform = default, string? HostID = default, string? Name = default,
		StateExtras? Extras = default) : ServerMessage;
}
