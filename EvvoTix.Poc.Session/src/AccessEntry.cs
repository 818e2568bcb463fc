namespace EvvoTix.Poc.Session;

/// <summary>Bir cihazın <see cref="AccessControl"/> kaydı: rolü ve hedef cihaz başına izinleri.</summary>
public sealed record AccessEntry(AccessRole Role, IReadOnlyDictionary<string, AccessPerm> Targets);
