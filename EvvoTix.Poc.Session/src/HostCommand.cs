namespace EvvoTix.Poc.Session;

/// <summary>İzleyicinin hosta gönderdiği komut (bkz. <see cref="HostCommands"/>); Index yalnız ekran seçiminde anlamlıdır.</summary>
public sealed record HostCommand(string Op, int Index);
