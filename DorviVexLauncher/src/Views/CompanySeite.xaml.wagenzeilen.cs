/*
 * Declares two sealed positional records that carry display-ready row values, mostly preformatted
 * strings plus visibility and on/off flags. Being records, they are immutable and compare by
 * value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static DorviVex.Launcher.Services.Busse;

using WpfVisibility = System.Windows.Visibility;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        /// <summary>
        /// All six values are required, so each instance must supply the call-to-action text and
        /// its CtaAn flag together.
        /// </summary>
        public sealed record MarktGebietZeile(string Ordner, string Name, string Unten,
                                              string Preis, string Cta, bool CtaAn);

        /// <summary>
        /// Only the first eight parameters are required; omitted ones fall back to Collapsed, empty
        /// strings or false, hiding those parts by default. Record equality compares the Balken
        /// list by reference, not by its contents.
        /// </summary>
        public sealed record WagenZeile(long Nummer, string Kennzeichen, WpfVisibility SchildSichtbar, string Bus,
                                        string Unten, Plakette Plakette, List<Balken> Balken,
                                        WpfVisibility KnoepfeSichtbar, WpfVisibility VerkaufSichtbar = WpfVisibility.Collapsed,
                                        string Verkauf = "", string Karte = "", string Stammfahrer = "",
                                        WpfVisibility StammSichtbar = WpfVisibility.Collapsed, string StammKnopf = "", bool StammAn = false,
                                        string TankKnopf = "", string InspektionKnopf = "", string WaschKnopf = "", string ReparaturKnopf = "",
                                        bool AmWerkstattPlatz = false);

    }
}
