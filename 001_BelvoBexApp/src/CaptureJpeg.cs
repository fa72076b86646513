using System.IO;
using System.Windows.Media.Imaging;

namespace BelvoBex.App;

/// <summary>Les images d'un dossier, converties en JPEG.</summary>
public static class CaptureJpeg
{
    /// <summary>
    /// Compared with the leading dot and ignoring case: "X.PNG" matches.
    /// </summary>
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>Vraie pour une extension d'image reconnue, sans ouvrir le fichier.</summary>
    public static bool EstImage(string chemin)
        => Extensions.Contains(Path.GetExtension(chemin), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Redimensionne (le plus grand côté ramené à <paramref name="coteMax"/>) et encode en JPEG
    /// qualité 85.
    /// </summary>
    public static byte[] Convertir(string chemin, int coteMax)
    {
        BitmapSource? image;
        // Other processes may keep writing or delete the file while it is read.
        using (var lecture = new FileStream(chemin, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // OnLoad copies the pixels before the stream closes. Only the first frame is kept: for
            // an animated GIF or a multi-page TIFF, the rest is dropped.
            image = BitmapDecoder.Create(lecture, BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad).Frames[0];
        }

        var plusGrand = Math.Max(image.PixelWidth, image.PixelHeight);

        if (plusGrand > coteMax)
        {
            // Example: 4000×3000 with coteMax 1600 gives 0.4, so 1600×1200. Smaller images are
            // never enlarged.
            var facteur = coteMax / (double)plusGrand;
            image = new TransformedBitmap(
                image, new System.Windows.Media.ScaleTransform(facteur, facteur));
        }

        // Le JPEG n'a pas de couche alpha : tout ce qui n'est ni Bgr24 ni Gray8 passe en Bgr24.
        if (image.Format != System.Windows.Media.PixelFormats.Bgr24
            && image.Format != System.Windows.Media.PixelFormats.Gray8)
            image = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);

        var encodage = new JpegBitmapEncoder { QualityLevel = 85 };
        encodage.Frames.Add(BitmapFrame.Create(image));

        using var sortie = new MemoryStream();
        encodage.Save(sortie);
        return sortie.ToArray();
    }
}
