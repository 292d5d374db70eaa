/*
 * Declares three enums nested in the partial Bridge class: the internal AV, the public Dienst with
 * the two values Setzen and Loeschen, and the private MP.
 */
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Pipes;
using OmsiHook;

namespace JalbeRo
{
    public sealed partial class Bridge
    {
        internal enum AV
        {
            MatrixZiel,
            IbisZiel,
            IbisComplex,
            IbisSuffix,
            IbisRoute,
            IbisPlusRoute,
            AiZiel,
            ZielAktuell,
            /// <summary>
            /// Anzahl is the last member and is implicitly numbered, so its value 8 equals the
            /// count of members declared before it.
            /// </summary>
            Anzahl
        }

        public enum Dienst
        {
            Setzen,
            Loeschen
        }

        private enum MP
        {
            Ziel,
            Complex,
            Suffix,
            Route,
            PlusRoute,
            WalzeZiel,
            WalzeL1,
            WalzeL2,
            WalzeL3,
            /// <summary>
            /// Anzahl likewise gets the value 9, which is the number of members above it.
            /// </summary>
            Anzahl
        }
    }
}
