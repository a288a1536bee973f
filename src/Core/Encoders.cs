/*
 * An encoder record, plus mutable state: whether it works, its error text, and a TenBit flag.
 */
namespace Squeeze.Core;

public sealed record Enc(string Id, Codec Codec, string Name, bool Hardware, string Family, string Label);

public sealed class EncState
{
    public bool Works { get; set; }
    public string Error { get; set; } = "";
    public bool TenBit { get; set; }
}
