// Was .NET Framework 4.8 gegenüber dem neueren .NET fehlt und weder PolySharp noch Polyfill
// liefern: Erweiterungsmitglieder (C# 14) und kleine interne Typen, damit die Aufrufe so bleiben
// können, wie sie geschrieben sind. Der Launcher bindet diese Datei mit ein.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System
{
    internal static class KompatErweiterungen
    {
        extension(double)
        {
            // NaN and the two infinities are the only non-finite values.
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        /// <summary>
        /// TickCount64 turns Stopwatch ticks into milliseconds through a double factor, e.g. 10 000
        /// 000 ticks at 10 MHz give 1000.
        /// </summary>
        extension(Environment)
        {
            /// <summary>Millisekunden seit dem Systemstart, ohne Überlauf nach 49 Tagen.</summary>
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }

        extension(IntPtr)
        {
            public static IntPtr Zero => IntPtr.Zero;
        }

        extension(Array)
        {
            public static void Fill<T>(T[] feld, T wert)
            {
                // Fills in place; an empty array is left as it is, and a null array throws when
                // Length is read.
                for (int i = 0; i < feld.Length; i++) feld[i] = wert;
            }
        }

        extension(BitConverter)
        {
            // Returns the raw binary16 bits held by the local Half struct.
            public static ushort HalfToUInt16Bits(Half h) => h.Bits;
        }

        extension(TimeZoneInfo)
        {
            /// <summary>
            /// Unter Windows kennt .NET Framework nur Windows-Zonen, unter Mono gelten die
            /// IANA-Namen selbst: eine Zone, die sich unter dem Namen finden lässt, wird
            /// unverändert weitergegeben.
            /// </summary>
            public static bool TryConvertIanaIdToWindowsId(string iana, out string? windows)
            {
                // A zone the system finds under the given name is returned under its own id; any
                // lookup failure yields false and null.
                try { windows = TimeZoneInfo.FindSystemTimeZoneById(iana).Id; return true; }
                catch { windows = null; return false; }
            }
        }

        /// <summary>
        /// Keeps the hint text per TextBox without keeping the box itself alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, string> _platzhalter = new();

        extension(TextBox t)
        {
            /// <summary>Der graue Hinweis im leeren Feld (EM_SETCUEBANNER).</summary>
            public string PlaceholderText
            {
                // A box with no hint set reads as empty.
                get => _platzhalter.TryGetValue(t, out var s) ? s : "";
                set
                {
                    // Remove comes before Add because the table's Add rejects a key that is
                    // already there; null is stored as empty.
                    _platzhalter.Remove(t);
                    _platzhalter.Add(t, value ?? "");
                    // The message needs a window handle, so before the handle exists, sending
                    // waits for HandleCreated.
                    if (t.IsHandleCreated) Hinweis(t); else t.HandleCreated += (_, _) => Hinweis(t);
                }
            }
        }

        private static void Hinweis(TextBox t)
        {
            // wParam 1 keeps the hint visible while the box has focus; failures, e.g. where user32
            // is absent, are ignored.
            try { SendMessage(t.Handle, 0x1501, (IntPtr)1, t.PlaceholderText); }
            catch { }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, string l);
    }

    /// <summary>Halbe Genauigkeit (IEEE 754 binary16), nur die Wandlung aus float.</summary>
    internal readonly struct Half
    {
        public readonly ushort Bits;
        private Half(ushort bits) => Bits = bits;

        public static explicit operator Half(float f)
        {
            // Reads the float's bit pattern: sign in bit 31, 8 exponent bits, 23 mantissa bits.
            uint x = BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
            // The sign moves straight to bit 15 of the half.
            uint vorzeichen = (x >> 16) & 0x8000;
            int exponent = (int)((x >> 23) & 0xFF);
            uint mantisse = x & 0x7FFFFF;
            // Infinity and NaN keep the all-ones exponent; a NaN keeps one mantissa bit so it
            // stays NaN.
            if (exponent == 0xFF) return new Half((ushort)(vorzeichen | 0x7C00 | (mantisse != 0 ? 0x200u : 0)));
            // Changes the exponent bias from 127 to 15, e.g. 1.0f has exponent 127, gets e = 15,
            // and ends up as bits 0x3C00.
            int e = exponent - 127 + 15;
            // Too large for binary16: signed infinity.
            if (e >= 0x1F) return new Half((ushort)(vorzeichen | 0x7C00));
            if (e <= 0)
            {
                // Below even the rounded smallest subnormal: signed zero.
                if (e < -10) return new Half((ushort)vorzeichen);
                mantisse |= 0x800000;
                // Adds the hidden leading bit and shifts into the subnormal range; for e = 0 the
                // shift is 14.
                int schieben = 14 - e;
                uint m = mantisse >> schieben;
                uint rest = mantisse & ((1u << schieben) - 1), halb = 1u << (schieben - 1);
                // Rounds to nearest, ties to even, on the bits shifted out.
                if (rest > halb || (rest == halb && (m & 1) != 0)) m++;
                return new Half((ushort)(vorzeichen | m));
            }
            // The normal case keeps the top 10 mantissa bits; the 13 dropped bits decide the
            // rounding, ties to even, and a carry out of the mantissa raises the exponent, up to
            // infinity.
            uint h = vorzeichen | ((uint)e << 10) | (mantisse >> 13);
            uint r = mantisse & 0x1FFF;
            if (r > 0x1000 || (r == 0x1000 && (h & 1) != 0)) h++;
            return new Half((ushort)h);
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>Vorrangwarteschlange als binärer Min-Heap: das Kleinste kommt zuerst heraus.</summary>
    internal sealed class PriorityQueue<TElement, TPriority>
    {
        /// <summary>
        /// List-based heap: the children of i sit at 2i+1 and 2i+2 and its parent at (i-1)/2, and
        /// no parent has a larger priority than its children.
        /// </summary>
        private readonly List<(TElement Element, TPriority Prio)> _heap = new();
        /// <summary>
        /// Always the default comparer; no other comparer can be passed in.
        /// </summary>
        private readonly IComparer<TPriority> _vergleich = Comparer<TPriority>.Default;

        public int Count => _heap.Count;

        public void Enqueue(TElement element, TPriority prio)
        {
            _heap.Add((element, prio));
            int i = _heap.Count - 1;
            while (i > 0)
            {
                int eltern = (i - 1) / 2;
                // Stops on equal priority, so an insert never moves past an equal item.
                if (_vergleich.Compare(_heap[i].Prio, _heap[eltern].Prio) >= 0) break;
                (_heap[i], _heap[eltern]) = (_heap[eltern], _heap[i]);
                i = eltern;
            }
        }

        public bool TryDequeue(out TElement element, out TPriority prio)
        {
            // An empty queue gives false and default outputs instead of throwing.
            if (_heap.Count == 0) { element = default!; prio = default!; return false; }
            (element, prio) = _heap[0];
            // The last item fills the root and sinks toward the smaller child until neither child
            // is smaller.
            _heap[0] = _heap[_heap.Count - 1];
            _heap.RemoveAt(_heap.Count - 1);
            int i = 0;
            while (true)
            {
                int l = 2 * i + 1, r = l + 1, klein = i;
                if (l < _heap.Count && _vergleich.Compare(_heap[l].Prio, _heap[klein].Prio) < 0) klein = l;
                if (r < _heap.Count && _vergleich.Compare(_heap[r].Prio, _heap[klein].Prio) < 0) klein = r;
                if (klein == i) break;
                (_heap[i], _heap[klein]) = (_heap[klein], _heap[i]);
                i = klein;
            }
            return true;
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>Was der Projektvorlagen-Generator des neueren .NET für WinForms erzeugt.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // Both calls must come before the first window is created; passing false makes
            // controls use GDI text rendering by default.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
