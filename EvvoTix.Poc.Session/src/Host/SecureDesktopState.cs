namespace EvvoTix.Poc.Session.Host;

/// <summary>Güvenli masaüstünde ne var: kilit ekranı ve/veya UAC onay istemi.</summary>
public readonly record struct SecureDesktopState(bool Locked, bool IsUacPrompt);
