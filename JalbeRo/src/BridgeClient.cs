/*
 * Declares the data types nested in Bridge: small records and record structs, and two mutable
 * classes. Kopfangaben gets a hand-written Deconstruct that copies its 23 members out in one fixed
 * order, so callers can unpack them all in a single positional deconstruction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace JalbeRo
{
    public sealed partial class Bridge
    {
        public readonly partial record struct Kopfangaben
        {
            /// <summary>
            /// Deconstruction is matched purely by position. Reordering or inserting a parameter
            /// here silently shifts values between same-typed variables at every call site, for
            /// example between strings.
            /// </summary>
            public void Deconstruct(out string Umlauf, out string Linie, out string Ziel, out int VerspaetungSek,
                out string NaechsterHalt, out string HaltZeit, out string HaltWeit, out string Uhrzeit,
                out string TempInnen, out string TempAussen, out int PaxNun, out int PaxMax, out int HaltIndex,
                out int HalteGesamt, out bool Steht, out bool Haltewunsch, out bool TuerOffen, out string HofName,
                out string BusPfad, out float TempoKmh, out float HaltWeitM, out string LinieSchild,
                out string ZielSchild)
            {
                Umlauf = this.Umlauf;
                Linie = this.Linie;
                Ziel = this.Ziel;
                VerspaetungSek = this.VerspaetungSek;
                NaechsterHalt = this.NaechsterHalt;
                HaltZeit = this.HaltZeit;
                HaltWeit = this.HaltWeit;
                Uhrzeit = this.Uhrzeit;
                TempInnen = this.TempInnen;
                TempAussen = this.TempAussen;
                PaxNun = this.PaxNun;
                PaxMax = this.PaxMax;
                HaltIndex = this.HaltIndex;
                HalteGesamt = this.HalteGesamt;
                Steht = this.Steht;
                Haltewunsch = this.Haltewunsch;
                TuerOffen = this.TuerOffen;
                HofName = this.HofName;
                BusPfad = this.BusPfad;
                TempoKmh = this.TempoKmh;
                HaltWeitM = this.HaltWeitM;
                LinieSchild = this.LinieSchild;
                ZielSchild = this.ZielSchild;
            }
        }
        public sealed record RepaintOption(int Fs, string Label, string Dds);

        public sealed class Farbschema
        {
            /// <summary>
            /// Name starts empty rather than null. Dateien cannot be reassigned, but its contents
            /// can still be changed.
            /// </summary>
            public string Name = "";
            public readonly List<string> Dateien = new List<string>();
        }
        /// <summary>
        /// default(NaechsteFahrt) has Ok false, Eintrag and Trip 0, and a null Abfahrt.
        /// </summary>
        public readonly record struct NaechsteFahrt(bool Ok, int Eintrag, int Trip, string Abfahrt);

        /// <summary>
        /// Record equality compares Eintraege by array reference, not by content, so two instances
        /// holding equal arrays are unequal.
        /// </summary>
        public sealed record FahrtSpurDaten(int Trip, string Track, int[] Eintraege);

        public readonly record struct Tafel(string Name, string Betrieb, string Spiel, float Fx, float Fy, float Meter);

        /// <summary>
        /// Sicht starts as an empty array rather than null, so reading its Length is valid before
        /// anything is assigned.
        /// </summary>
        private sealed class Kamerastand { public long Zug; public float[] Sicht = System.Array.Empty<float>(); }

        private readonly record struct Unsched(int Adresse, string Datei, short Gx, short Gy, float X, float Y, float Z,
            float QX, float QY, float QZ, float QW, float Tempo, bool Licht, bool BlinkL, bool BlinkR, bool Bremse,
            int Farbe);
    }
}
