/*
 * Carries a pairing request's client fields and the token issued afterwards.
 */
namespace Remocon.Core;

public sealed record PairSecret(string ClientID, string? ClientName = null, string? Code = null);

public sealed record PairedSecret(string Token);
