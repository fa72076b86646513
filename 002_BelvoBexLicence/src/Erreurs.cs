using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace BelvoBex.Licence;

/// <summary>
/// Ce que dit à l'utilisateur une exception. Celles que lève l'application
/// elle-même gardent leur message. Les autres sont décrites par une raison
/// traduite, suivie de leur propre message.
/// </summary>
public static class Erreurs
{
    /// <summary>
    /// These constants are compared with IOException.HResult in Raison. Each pair leads to one
    /// message.
    /// </summary>
    private const int FichierPris = -2147024864;
    private const int ZonePrise = -2147024863;
    private const int DisquePlein = -2147024784;
    private const int DisquePleinAuBout = -2147024857;

    /// <summary>
    /// File and access errors always get a translated reason, even when the application threw them.
    /// Any other exception counts as the application's own if the method that threw it is declared
    /// in this assembly or the entry assembly. An exception with no TargetSite never counts.
    /// </summary>
    public static bool DeLApplication(Exception e) =>
        e is not IOException and not UnauthorizedAccessException && e.TargetSite?.DeclaringType?.Assembly is { } assembly
        && (assembly == typeof(Erreurs).Assembly || assembly == Assembly.GetEntryAssembly());

    /// <summary>
    /// La nature de l'échec, traduite par <see cref="Textes.T"/>.
    /// </summary>
    public static string Raison(Exception e) => e switch
    {
        UnauthorizedAccessException => Textes.T("accès refusé à un fichier ou à un dossier"),
        FileNotFoundException or DirectoryNotFoundException => Textes.T("un fichier ou un dossier est introuvable"),
        PathTooLongException => Textes.T("un chemin de fichier est trop long"),
        IOException io when io.HResult is FichierPris or ZonePrise => Textes.T("un fichier est utilisé par un autre programme"),
        IOException io when io.HResult is DisquePleinAuBout or DisquePlein => Textes.T("le disque est plein"),
        IOException => Textes.T("erreur de lecture ou d'écriture sur le disque"),
        InvalidDataException => Textes.T("un fichier est illisible ou abîmé"),
        HttpRequestException => Textes.T("le serveur est injoignable"),
        TaskCanceledException => Textes.T("le serveur ne répond pas"),
        Win32Exception => Textes.T("le programme n'a pas pu être lancé"),
        _ => Textes.T("erreur inattendue"),
    };

    /// <summary>
    /// Trailing dots and spaces are removed so the message ends cleanly inside "({1})." For
    /// example, "Disk full. " becomes "Disk full".
    /// </summary>
    private static string Detail(Exception e) => e.Message.Trim().TrimEnd('.');

    /// <summary>
    /// La forme courte : la raison, un tiret, puis le message de l'exception.
    /// </summary>
    public static string Court(Exception e) => DeLApplication(e) ? e.Message : $"{Raison(e)} — {Detail(e)}";

    /// <summary>
    /// La phrase complète, pour le corps d'un message.
    /// </summary>
    public static string Message(Exception e) => DeLApplication(e)
        ? e.Message
        : Textes.T("L'opération n'a pas abouti : {0} ({1}).", Raison(e), Detail(e));
}
