/*
 * Raw Windows readings for Composants; an empty string, empty table or null serial drops that
 * component.
 */
namespace BelvoBex.Licence;

public sealed class ValeursBrutes
{
    public string MachineGuid { get; init; } = "";
    public byte[] Smbios { get; init; } = [];
    public string FabricantProcesseur { get; init; } = "";

    public uint SignatureProcesseur { get; init; }
    public uint? SerieVolume { get; init; }
}
