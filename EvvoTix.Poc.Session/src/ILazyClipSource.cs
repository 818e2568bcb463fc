/*
 * Paste offer outcomes, and a clipboard source contract that gives items, a sensitive flag, inline
 * bytes per kind and files.
 */
namespace EvvoTix.Poc.Session;

public enum PasteOffer
{
    Announced,
    AlreadyThere,
    Nothing,
    Refused,
}

/// <summary>
/// Lazy source of clipboard contents.
/// </summary>
public interface ILazyClipSource
{
    IReadOnlyList<ClipboardSync.Item> Items { get; }

    bool Sensitive { get; }

    byte[]? GetInline(ClipboardSync.Kind kind);

    IReadOnlyList<string> GetFiles();
}
