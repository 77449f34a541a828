/*
 * Tests pairing encryption and command signing. RemoconPairingCrypto makes key pairs, and each
 * side derives a session key from its own key, the other side's public key and a shared nonce.
 * Both sides arrive at the same key, so the phone can seal its pair request for the PC and the PC
 * can seal the token back. Opening gives null for a different nonce, altered text or non-Base64
 * text, and SessionKey gives null for bad peer keys. AuthTests covers RemoconAuth: the signed
 * text, matching a proof to the client whose token made it, sequence ordering, and the server's
 * reply proof.
 */
using System.Text;
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>登録の封: パソコンの鍵と iPhone の鍵が同じ nonce で同じ鍵を作る</summary>
public class PairingCryptoTests
{
    /// <summary>
    /// 32 hex characters, given to both sides so that their session keys agree.
    /// </summary>
    private const string Nonce = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void PhoneSealsPairAndPcOpensIt_ThenPcSealsTokenBack()
    {
        using var pc = RemoconPairingCrypto.MakeKey();
        using var phone = RemoconPairingCrypto.MakeKey();
        // SessionKey can return null for a bad peer key; both keys here are valid, hence the
        // null-forgiving operator.
        var phoneSide = RemoconPairingCrypto.SessionKey(phone, RemoconPairingCrypto.PublicKey(pc), Nonce)!;
        var pcSide = RemoconPairingCrypto.SessionKey(pc, RemoconPairingCrypto.PublicKey(phone), Nonce)!;

        var sealedPair = RemoconPairingCrypto.SealPair(new PairSecret("phone-1", "わたしの iPhone", "1234"), phoneSide);
        Assert.Equal(new PairSecret("phone-1", "わたしの iPhone", "1234"), RemoconPairingCrypto.OpenPair(sealedPair, pcSide));

        var sealedToken = RemoconPairingCrypto.SealPaired(new PairedSecret("token-1"), pcSide);
        Assert.Equal("token-1", RemoconPairingCrypto.OpenPaired(sealedToken, phoneSide)?.Token);
    }

    [Fact]
    public void AnotherNonceOrAlteredTextDoesNotOpen()
    {
        using var pc = RemoconPairingCrypto.MakeKey();
        using var phone = RemoconPairingCrypto.MakeKey();
        var phoneSide = RemoconPairingCrypto.SessionKey(phone, RemoconPairingCrypto.PublicKey(pc), Nonce)!;
        var otherHello = RemoconPairingCrypto.SessionKey(pc, RemoconPairingCrypto.PublicKey(phone), "another-nonce")!;
        var pcSide = RemoconPairingCrypto.SessionKey(pc, RemoconPairingCrypto.PublicKey(phone), Nonce)!;
        var sealedPair = RemoconPairingCrypto.SealPair(new PairSecret("phone-1"), phoneSide);

        Assert.Null(RemoconPairingCrypto.OpenPair(sealedPair, otherHello));

        var bytes = Convert.FromBase64String(sealedPair);
        // Flipping one bit at byte 14 of the decoded sealed text must make OpenPair return null.
        bytes[14] ^= 1;
        Assert.Null(RemoconPairingCrypto.OpenPair(Convert.ToBase64String(bytes), pcSide));
        Assert.Null(RemoconPairingCrypto.OpenPair("not base64!", pcSide));
    }

    [Fact]
    public void MalformedPeerKeyGivesNoSessionKey()
    {
        using var pc = RemoconPairingCrypto.MakeKey();
        Assert.Null(RemoconPairingCrypto.SessionKey(pc, null, Nonce));
        // Both a run of 65 zero bytes and five bytes of text are rejected as peer keys.
        Assert.Null(RemoconPairingCrypto.SessionKey(pc, Convert.ToBase64String(new byte[65]), Nonce));
        Assert.Null(RemoconPairingCrypto.SessionKey(pc, Convert.ToBase64String(Encoding.UTF8.GetBytes("short")), Nonce));
    }
}

/// <summary>指示の署名（プルーフ）と、返事の署名</summary>
public class AuthTests
{
    private const string Nonce = "n";
    /// <summary>
    /// A minimal Off command from client a with sequence 3, shared by the tests below.
    /// </summary>
    private static readonly ClientMessage Off = new(RemoconCommand.Off, ClientID: "a", Seq: 3);

    [Fact]
    public void SignedTextKeepsEveryFieldInPlace()
    {
        // Fields are joined with | in fixed slots, empty slots included, so client a keeps its own
        // position even when the fields before it are blank.
        Assert.Equal("n|3|Off|||a|", RemoconAuth.SignedText(Nonce, Off));
        var schedule = new ClientMessage(RemoconCommand.Schedule, new LockSchedule([new LockWindow(60, 120), null]), Seq: 1);
        // A schedule is written per day as start-end, with x for a null day; here that gives
        // 60-120 and then x.
        Assert.Equal("n|1|Schedule||60-120,x||", RemoconAuth.SignedText(Nonce, schedule));
    }

    [Fact]
    public void MatchFindsTheClientWhoseTokenSigned()
    {
        var clients = new Dictionary<string, string> { ["a"] = "token-a", ["b"] = "token-b" };
        var signed = Off with { Proof = RemoconAuth.Proof("token-b", Nonce, Off) };

        // Match tries each client's token and returns the ID whose proof fits, which is b here.
        Assert.Equal("b", RemoconAuth.Match(clients, Nonce, signed));
        // Another nonce, a changed command or no proof at all matches nobody.
        Assert.Null(RemoconAuth.Match(clients, "other", signed));
        Assert.Null(RemoconAuth.Match(clients, Nonce, signed with { Command = RemoconCommand.On }));
        Assert.Null(RemoconAuth.Match(clients, Nonce, Off));
    }

    [Fact]
    public void SeqMustGrow()
    {
        // With no earlier seq, any seq above 0 is newer and 0 is not. An equal seq is not newer,
        // and a missing seq is not newer either.
        Assert.True(RemoconAuth.IsNewer(1, null));
        Assert.False(RemoconAuth.IsNewer(0, null));
        Assert.False(RemoconAuth.IsNewer(3, 3));
        Assert.True(RemoconAuth.IsNewer(4, 3));
        Assert.False(RemoconAuth.IsNewer(null, 3));
    }

    [Fact]
    public void ServerProofIsNotACommandProof()
    {
        var challenge = new string('a', 32);
        var proof = RemoconAuth.ServerProof("token", Nonce, challenge);
        Assert.NotEqual(proof, RemoconAuth.ServerProof("token", Nonce, new string('b', 32)));
        Assert.NotEqual(proof, RemoconAuth.ServerProof("token", "other", challenge));
        // IsChallenge accepts the 32-character string and rejects "xyz".
        Assert.True(RemoconAuth.IsChallenge(challenge));
        Assert.False(RemoconAuth.IsChallenge("xyz"));
    }
}
