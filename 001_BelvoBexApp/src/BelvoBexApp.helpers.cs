using System;
using System.IO;
using System.Windows;
using BelvoBex.Licence;

namespace BelvoBex.App;

/// <summary>Écriture de l'option de lancement de X-Plane dans la configuration de Steam — il la lit
/// seul quand X-Plane est lancé depuis Steam, en remplaçant ses propres options par celles-là —
/// ou son retrait.</summary>
internal static class OptionSteam
{
    /// <summary>Le lanceur installé avec le plugin, <c>rain_streak_release\BelvoBexLauncher.exe</c>.</summary>
    public static string Lanceur(string xplane) =>
        Path.Combine(Installation.DossierPlugin(xplane), "rain_streak_release", "BelvoBexLauncher.exe");

    /// <param name="poser">L'écrire, autrement le retirer.</param>
    /// <returns>Le message d'erreur, ou <c>null</c>.</returns>
    public static string Ecrire(Window fenetre, string xplane, bool poser)
    {
        var dossier = Steam.Dossier();
        if (dossier is null) { return Textes.T("Steam est introuvable sur ce PC."); }
        var lanceur = Lanceur(xplane);
        // Removing an option that is not set changes nothing, so it returns at once without asking
        // the user to close Steam.
        if (!poser && !Steam.OptionPosee(dossier, lanceur)) { return null; }
        var message = Textes.T("Ferme Steam (menu Steam → Quitter), puis clique OK : BelvoBex écrit l'option de lancement d'X-Plane dans sa configuration.");
        // Steam is checked again after each OK, so the prompt repeats until Steam has closed; only
        // Cancel or closing the box gives up.
        while (Steam.Tourne())
        {
            // Without a window, the box has no owner.
            if ((fenetre is null ? MessageBox.Show(message, "BelvoBex", MessageBoxButton.OKCancel, MessageBoxImage.Information)
                                 : MessageBox.Show(fenetre, message, "BelvoBex", MessageBoxButton.OKCancel, MessageBoxImage.Information)) != MessageBoxResult.OK)
            { return Textes.T("Steam est resté ouvert."); }
        }
        // Only these four exception types become a message; any other exception reaches the
        // caller.
        try { Steam.Ecrire(dossier, lanceur, poser, null); return null; }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException) { return Erreurs.Court(exc); }
    }
}

/// <summary>Traduction d'un mot français dans les fenêtres : <c>{h:T francais}</c>.</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : System.Windows.Markup.MarkupExtension
{
    public TExtension(string francais) { Francais = francais; }
    [System.Windows.Markup.ConstructorArgument("francais")]
    public string Francais { get; }
    /// <summary>
    /// The label is translated once, when the markup is loaded.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Textes.T(Francais);
}
