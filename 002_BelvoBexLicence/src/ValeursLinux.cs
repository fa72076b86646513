/*
 * Raw Linux readings for ComposantsLinux; empty or malformed values drop their component.
 */
namespace BelvoBex.Licence;

public sealed class ValeursLinux
{
    public string MachineId { get; init; } = "";
    public string FabricantProcesseur { get; init; } = "";
    public uint SignatureProcesseur { get; init; }
    public string VolumeUuid { get; init; } = "";
}
