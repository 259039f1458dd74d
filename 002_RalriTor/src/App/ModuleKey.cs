namespace RalriTor.Data;

/// <summary>
/// The account's key for sealed modules: the 32-byte key purchases are sealed to, its version, and selbevex
/// central's signing public key (SPKI) that packages are checked against.
/// </summary>
public sealed record ModuleKey(byte[] Key, int KeyVersion, byte[] SigningPublicKey);
