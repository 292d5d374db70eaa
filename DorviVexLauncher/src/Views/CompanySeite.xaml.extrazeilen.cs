/*
 * Declares immutable row records nested in the CompanySeite control, mostly preformatted display
 * strings plus brushes and Visibility values, so the page can show rows without formatting them
 * again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        public sealed partial record OffenerDienstZeile;

        /// <summary>
        /// Cent and Ordnung are optional: a row built without them gets 0 and DateTime.MinValue, so
        /// any sum or sort on these fields treats it as zero and earliest.
        /// </summary>
        public sealed record BuchungZeile(
            string Datum,
            string Spieler,
            string Karte,
            string Linie,
            string Umlauf,
            string Betrag,
            Brush Farbe,
            long Cent = 0L,
            DateTime Ordnung = default);

        public sealed record MeldungZeile(string Zeit, string Text);

        /// <summary>
        /// Record equality compares the Wagen list by reference, not by content.
        /// </summary>
        public sealed record WagenGruppe(
            string Karte,
            string Kopf,
            List<WagenZeile> Wagen,
            Visibility Sicht);

        public sealed record WagenWahl(long Nummer, string Text)
        {
            /// <summary>
            /// Returns only Text, so a control showing this object without a template lists the
            /// label, not the generated record text.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>
        /// As with WagenGruppe, equality on Wagen is by list reference.
        /// </summary>
        public sealed record ExtraZeile(
            long Id,
            string Linie,
            string Titel,
            string Meta,
            double BalkenBreite,
            Brush BalkenFarbe,
            Plakette Plakette,
            string Xp,
            string Lohn,
            string Knopf,
            bool Frei,
            List<WagenWahl> Wagen,
            Visibility WagenSichtbar);

        public sealed partial record VerdienstZeile(string Label, string Wert, string Notiz);
    }
}
