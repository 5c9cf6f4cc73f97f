/*
 * Stops the program from starting once a fixed UTC cutoff is reached. AllowStart asks IsExpired
 * about the current time and, when expired, shows an information message box and returns false.
 */
using System;
using System.Windows.Forms;

namespace TORTELIN
{
    public static class BetaExpiry
    {
        public static readonly DateTime EndUtc = new DateTime(2026, 10, 29, 23, 0, 0, DateTimeKind.Utc);

        public static bool IsExpired(DateTime utcNow)
        {
            // The comparison uses >=, so the cutoff instant itself already counts as expired.
            return utcNow.ToUniversalTime() >= EndUtc;
        }

        public const string Message =
            "Cette version bêta TORTELIN Hangar CCU a expiré le 29 octobre 2026.\n" +
            "Contactez Zallalia sur Discord pour obtenir la nouvelle version.\n\n" +
            "Votre hangar et vos chaînes enregistrées sont conservés sur ce PC.";

        public static bool AllowStart()
        {
            if (!IsExpired(DateTime.UtcNow)) return true;
            MessageBox.Show(Message, "Bêta TORTELIN terminée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
