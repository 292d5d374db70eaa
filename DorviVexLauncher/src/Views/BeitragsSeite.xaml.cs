/*
 * Shows the post cards of one channel, optionally narrowed to one project. The list is rebuilt
 * from the shared Zustand.Aktuell whenever any of its properties changes or the filter changes.
 * Clicking a card opens the post in a BeitragsFenster.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    public partial class BeitragsSeite : UserControl
    {
        private readonly Zustand _z = Zustand.Aktuell;
        private readonly string _kanal;

        public BeitragsSeite(string kanal)
        {
            InitializeComponent();
            _kanal = kanal;
            // Only "patreon" gets the Patreon title; every other channel gets the news title.
            TxtTitel.Text = Sprache.T(kanal == "patreon" ? "Patreon News & Downloads" : "DorviVex News");

            Filter.Items.Add(Sprache.T("Alle Projekte"));
            foreach (var n in Projekte.Namen) Filter.Items.Add(n);
            // Index 0 is the "all projects" entry, so the list starts unfiltered.
            Filter.SelectedIndex = 0;

            _z.PropertyChanged += (_, _) => Fuellen();
            Fuellen();
        }

        private void Fuellen()
        {
            if (Liste == null) return;
            // Any channel other than "patreon" or "news" falls back to all posts in Beitraege.
            IEnumerable<Post> liste = _kanal switch
            {
                "patreon" => _z.Patreon,
                "news" => _z.News,
                _ => _z.Beitraege,
            };
            if (Filter.SelectedIndex > 0)
                liste = liste.Where(p => p.Projekt == (string)Filter.SelectedItem);

            var neu = liste.ToList();
            // Gleiche Karten in gleicher Reihenfolge wie beim letzten Mal: die Quelle
            // neu zu setzen wuerde die ganze Liste neu aufbauen.
            if (Liste.ItemsSource is List<Post> alt && alt.Count == neu.Count
                && !alt.Where((p, i) => p.Id != neu[i].Id).Any()) return;
            // Reached when the count differs or any position holds another Id, e.g. old Ids 3,5
            // against new 5,3.
            Liste.ItemsSource = neu;
        }

        private void FilterGeaendert(object s, SelectionChangedEventArgs e) => Fuellen();

        private void BeitragGeklickt(object s, MouseButtonEventArgs e)
        {
            if (s is FrameworkElement el && el.DataContext is Post p) BeitragsFenster.Zeigen(p, this);
            else Protokoll.Schreiben("Klick auf Beitragskarte ohne Beitrag im Datenkontext.");
        }
    }
}
