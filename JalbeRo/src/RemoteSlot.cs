using System;
using System.Collections.Generic;

namespace JalbeRo;

/// <summary>
/// One remote player's position buffer.
///
/// Samples are kept with the time the sender stamped into them (SendMs), shifted onto our own
/// clock by a single offset. A lower latency is followed only slowly, and the offset creeps up
/// by 1 ms every 2 s, so arrival wobble becomes a small speed correction instead of a visible jerk.
/// </summary>
public sealed class RemoteSlot
{
    private readonly List<Sample> _buf = new();
    private readonly object _lock = new();

    // Stamp → our own clock.
    private long _offsetMs;
    private bool _haveOffset;
    private long _lastLeakMs;
    private long _lastZugMs;
    /// <summary>Wie schnell ein alter Mindestweg schwindet — Höchsttempo eines Menschen.</summary>
    private const double AufholTempo = 10.0;
    private bool _gezeichnet;
    private long _gezeichnetMs;
    private double _gx, _gy, _gz;
    private float _qx, _qy, _qz, _qw;
    private double _tgx, _tgy, _tgz;
    private float _tqx, _tqy, _tqz, _tqw;
    private bool _tGezeichnet;
    private const float Tile = 300f;

    // MinValue means no packet ever arrived.
    public long AtMs { get; private set; } = long.MinValue;
    /// <summary>
    /// Stale after 3 s without a packet. TickCount64 is monotonic, so changes to the wall clock do
    /// not affect this.
    /// </summary>
    public bool Fresh => AtMs != long.MinValue && Environment.TickCount64 - AtMs < 3000;
    public BusState Latest { get; private set; }

    /// <summary>
    /// Adds a sample. Returns the gap to the previous sample on our clock — the least the
    /// renderer's delay would have had to cover, and what the link adapts to.
    /// </summary>
    public long Add(BusState s, long nowMs)
    {
        lock (_lock)
        {
            long t;
            if (s.SendMs > 0)
            {
                // Stamp-to-arrival difference: one-way latency plus the skew between the two
                // clocks. Only a lower value pulls the offset down.
                long eins = nowMs - s.SendMs;
                if (!_haveOffset)
                {
                    _offsetMs = eins;
                    _haveOffset = true;
                    _lastLeakMs = nowMs;
                    _lastZugMs = nowMs;
                }
                else if (eins < _offsetMs)
                {
                    // Geringere Laufzeit: abhängig von der realen Zeit langsam nachziehen,
                    // ab 500 ms Unterschied sofort.
                    long vergangen = Math.Clamp(nowMs - _lastZugMs, 0, 1000);
                    _lastZugMs = nowMs;
                    // 0,05 ms je ms, mindestens 1 ms.
                    long allw = Math.Max(1, vergangen * 50 / 1000);
                    long rest = _offsetMs - eins;
                    // A drop of more than 500 ms is taken whole in one step.
                    _offsetMs -= rest > 500 ? rest : Math.Min(rest, allw);
                }
                else if (nowMs - _lastLeakMs > 2000)
                {
                    _offsetMs += 1;     // slow continuous absorption of clock skew
                    _lastLeakMs = nowMs;
                }

                t = s.SendMs + _offsetMs;
                // Never schedule a sample in the future.
                if (t > nowMs) t = nowMs;
            }
            else
            {
                t = nowMs; // no stamp: arrival time
            }

            // Keep the buffer strictly increasing AFTER offset compensation.
            if (_buf.Count > 0 && t <= _buf[^1].Tms) t = _buf[^1].Tms + 1;

            // Measured after the monotonic fix-up, so it is at least 1 once a previous sample
            // exists. The first sample reports 0.
            long gap = _buf.Count > 0 ? t - _buf[^1].Tms : 0;
            _buf.Add(new Sample { Tms = t, S = s });
            AtMs = nowMs;
            Latest = s;

            // Keeps 1.5 s behind the newest sample but never fewer than two samples, so after the
            // first Add the buffer is never empty again.
            long cutoff = t - 1500;
            while (_buf.Count > 2 && _buf[0].Tms < cutoff) _buf.RemoveAt(0);
            return gap;
        }
    }

    /// <summary>
    /// Position + orientation at the given LOCAL-clock render time.
    ///
    /// <paramref name="glaetten"/>: die Anzeige folgt dem gepufferten Wert zusätzlich geglättet
    /// und im realistischen Tempo, statt ihm sprunghaft nachzusetzen.
    /// </summary>
    public bool SampleAt(long renderMs, out BusState result, bool glaetten = false)
    {
        lock (_lock)
        {
            // False only before the first Add. Then result is Latest, still default.
            if (!Roh(renderMs, out var soll)) { result = soll; return false; }
            result = glaetten ? Nachfuehren(soll, renderMs) : soll;
            return true;
        }
    }

    /// <summary>Der Wert aus dem Puffer: zwischen zwei Paketen interpoliert, danach begrenzt extrapoliert.</summary>
    private bool Roh(long renderMs, out BusState result)
    {
        result = Latest;
        if (_buf.Count == 0) return false;
        if (_buf.Count == 1 || renderMs <= _buf[0].Tms) { result = _buf[0].S; return true; }

        if (renderMs >= _buf[^1].Tms)
        {
            // Über das letzte Paket hinaus fortschreiben. Als Basis dient ein Paket mindestens
            // 200 ms vor dem letzten — ein winziger Abstand würde die Bewegung vervielfachen.
            var aktuellB = _buf[^1];
            int iB = _buf.Count - 2;
            // Walks back to the newest sample at least 200 ms older than the last, stopping at
            // index 0 even if that one is closer. With samples every 50 ms, a0 is four back and
            // dText is 200.
            for (; iB > 0 && aktuellB.Tms - _buf[iB].Tms < 200; iB--) { }
            var a0 = _buf[iB];
            long dText = aktuellB.Tms - a0.Tms;
            if (dText > 0)
            {
                // Höchstens 1200 ms über das letzte Paket hinaus.
                long dazu = renderMs - aktuellB.Tms;
                if (dazu > 1200) dazu = 1200;
                // f above 1 extrapolates along a0→last. With dText 200, 100 ms past the last gives
                // f 1.5. The 1200 ms cap limits f to 7.
                result = Interp(a0.S, aktuellB.S, 1f + (float)dazu / dText, dText);
            }
            else
            {
                result = aktuellB.S;
            }
            return true;
        }

        for (int i = 0; i < _buf.Count - 1; i++)
        {
            if (renderMs >= _buf[i].Tms && renderMs <= _buf[i + 1].Tms)
            {
                long span = _buf[i + 1].Tms - _buf[i].Tms;
                float f = span <= 0 ? 0f : (float)(renderMs - _buf[i].Tms) / span;
                result = Interp(_buf[i].S, _buf[i + 1].S, f, span);
                return true;
            }
        }
        result = _buf[^1].S;
        return true;
    }

    /// <summary>
    /// Die Anzeige folgt dem Soll mit einer Ein-Pol-Glättung (Zeitkonstante ~0,1 s); in der Ebene
    /// höchstens mit Fahrtempo plus <see cref="AufholTempo"/>. Abweichungen über 60 m werden
    /// direkt übernommen. Ein Anhänger folgt seinem Soll ebenso, ohne Tempogrenze.
    /// </summary>
    private BusState Nachfuehren(BusState soll, long nowMs)
    {
        double sx = soll.Gx * Tile + soll.X, sz = soll.Gy * Tile + soll.Z;
        // Die reale Zeit statt des Zeichenrhythmus.
        double dt = _gezeichnet ? (nowMs - _gezeichnetMs) / 1000.0 : 1.0;
        _gezeichnetMs = nowMs;
        if (dt < 0) dt = 0;
        // After a stall the display moves no farther than half a second allows.
        if (dt > 0.5) dt = 0.5;

        // Frame-rate independent. At 20 ms f ≈ 0.18, at 100 ms f ≈ 0.63.
        float f = (float)(1 - Math.Exp(-dt / 0.1));
        double d0 = sx - _gx, d1 = sz - _gz;
        // Snaps on the first call or when more than 60 m behind. Squared distances avoid a root.
        if (!_gezeichnet || d0 * d0 + d1 * d1 > 60 * 60)
        {
            _gx = sx; _gy = soll.Y; _gz = sz;
            _qx = soll.QX; _qy = soll.QY; _qz = soll.QZ; _qw = soll.QW;
            _gezeichnet = true;
        }
        else
        {
            double gx = d0 * f, gz = d1 * f;
            double dist = Math.Sqrt(gx * gx + gz * gz);
            // Speed is in km/h. At 36 km/h the limit is (10 + 10) m/s, so 0.4 m in a 20 ms step.
            double maxD = (Math.Abs(soll.Speed) / 3.6 + AufholTempo) * dt;
            if (dist > maxD && dist > 0) { gx *= maxD / dist; gz *= maxD / dist; }
            _gx += gx;
            _gz += gz;

            // Höhe und Drehung folgen ungebremst mit derselben Glättung.
            _gy += (soll.Y - _gy) * f;
            Drehung(ref _qx, ref _qy, ref _qz, ref _qw, soll.QX, soll.QY, soll.QZ, soll.QW, f);
        }
        BusState rueck = soll;
        // The display is held in absolute metres and converted back relative to the target's tile,
        // so a tile change needs no special case.
        rueck.X = (float)(_gx - soll.Gx * Tile);
        rueck.Y = (float)_gy;
        rueck.Z = (float)(_gz - soll.Gy * Tile);
        rueck.QX = _qx; rueck.QY = _qy; rueck.QZ = _qz; rueck.QW = _qw;

        if ((soll.Flags & 1u) != 0) // Anhänger
        {
            double stx = soll.TGx * Tile + soll.TX, stz = soll.TGy * Tile + soll.TZ;
            double e0 = stx - _tgx, e1 = stz - _tgz;
            if (!_tGezeichnet || e0 * e0 + e1 * e1 > 60 * 60)
            {
                _tgx = stx; _tgy = soll.TY; _tgz = stz;
                _tqx = soll.TQX; _tqy = soll.TQY; _tqz = soll.TQZ; _tqw = soll.TQW;
                _tGezeichnet = true;
            }
            else
            {
                _tgx += e0 * f;
                _tgz += e1 * f;
                _tgy += (soll.TY - _tgy) * f;
                Drehung(ref _tqx, ref _tqy, ref _tqz, ref _tqw, soll.TQX, soll.TQY, soll.TQZ, soll.TQW, f);
            }
            rueck.TX = (float)(_tgx - soll.TGx * Tile);
            rueck.TY = (float)_tgy;
            rueck.TZ = (float)(_tgz - soll.TGy * Tile);
            rueck.TQX = _tqx; rueck.TQY = _tqy; rueck.TQZ = _tqz; rueck.TQW = _tqw;
        }
        else
        {
            // Without a trailer the trailer display is reset, so a trailer that reappears snaps
            // into place.
            _tGezeichnet = false;
        }
        return rueck;
    }

    private static void Drehung(ref float x, ref float y, ref float z, ref float w, float sx, float sy, float sz, float sw, float k)
    {
        // q and -q are the same rotation. Flipping the target onto the same hemisphere makes the
        // blend take the short way.
        if (x * sx + y * sy + z * sz + w * sw < 0) { sx = -sx; sy = -sy; sz = -sz; sw = -sw; }
        x += (sx - x) * k; y += (sy - y) * k; z += (sz - z) * k; w += (sw - w) * k;
        float n = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
        // Linear blending shrinks the quaternion, so it is renormalised. A near-zero norm keeps
        // the unnormalised values.
        if (n > 1e-4f) { x /= n; y /= n; z /= n; w /= n; }
    }

    internal static BusState Interp(BusState a, BusState b, float f, long spanMs)
    {
        // Jumps wider than plausible travel within the span (e.g. at a tile seam) are not
        // interpolated; the newer sample is taken as it is (MP.8).
        double ax = a.Gx * Tile + a.X, az = a.Gy * Tile + a.Z;
        double bx = b.Gx * Tile + b.X, bz = b.Gy * Tile + b.Z;
        double ddx = bx - ax, ddz = bz - az;
        double spanS = spanMs > 0 ? spanMs / 1000.0 : 0.02;
        // 30 m, or 45 m/s times the span if larger. For a 1 s span that is 45 m.
        double maxD = Math.Max(30.0, 45.0 * spanS);
        if (ddx * ddx + ddz * ddz > maxD * maxD) return b;

        var r = b;
        r.X = (float)(ax + ddx * f - b.Gx * Tile);
        r.Y = a.Y + (b.Y - a.Y) * f;
        r.Z = (float)(az + ddz * f - b.Gy * Tile);

        // Rotation, doors and walking pose are never extrapolated. ff stops at b's values.
        float ff = f > 1f ? 1f : f;
        float Clamp(float x, float y) => Math.Clamp(x + (y - x) * ff, 0f, 1f);
        // q and -q are the same rotation; b is taken on a's hemisphere so the blend takes the short way.
        float qs = a.QX * b.QX + a.QY * b.QY + a.QZ * b.QZ + a.QW * b.QW < 0 ? -1f : 1f;
        float qx = a.QX + (b.QX * qs - a.QX) * ff, qy = a.QY + (b.QY * qs - a.QY) * ff, qz = a.QZ + (b.QZ * qs - a.QZ) * ff, qw = a.QW + (b.QW * qs - a.QW) * ff;
        float qn = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        // At a near-zero norm r keeps b's rotation, since r started as b.
        if (qn > 1e-4f) { r.QX = qx / qn; r.QY = qy / qn; r.QZ = qz / qn; r.QW = qw / qn; }

        if ((a.Flags & 1u) != 0 && (b.Flags & 1u) != 0)
        {
            double tax = a.TGx * Tile + a.TX, taz = a.TGy * Tile + a.TZ;
            double tbx = b.TGx * Tile + b.TX, tbz = b.TGy * Tile + b.TZ;
            double tdx = tbx - tax, tdz = tbz - taz;
            // A trailer jump keeps b's trailer position, but its rotation is still blended.
            if (tdx * tdx + tdz * tdz <= maxD * maxD)
            {
                r.TX = (float)(tax + tdx * f - b.TGx * Tile);
                r.TY = a.TY + (b.TY - a.TY) * f;
                r.TZ = (float)(taz + tdz * f - b.TGy * Tile);
            }
            float ts = a.TQX * b.TQX + a.TQY * b.TQY + a.TQZ * b.TQZ + a.TQW * b.TQW < 0 ? -1f : 1f;
            float tqx = a.TQX + (b.TQX * ts - a.TQX) * ff, tqy = a.TQY + (b.TQY * ts - a.TQY) * ff, tqz = a.TQZ + (b.TQZ * ts - a.TQZ) * ff, tqw = a.TQW + (b.TQW * ts - a.TQW) * ff;
            float tn = (float)Math.Sqrt(tqx * tqx + tqy * tqy + tqz * tqz + tqw * tqw);
            if (tn > 1e-4f) { r.TQX = tqx / tn; r.TQY = tqy / tn; r.TQZ = tqz / tn; r.TQW = tqw / tn; }
        }
        r.Door0 = Clamp(a.Door0, b.Door0); r.Door1 = Clamp(a.Door1, b.Door1);
        r.Door2 = Clamp(a.Door2, b.Door2); r.Door3 = Clamp(a.Door3, b.Door3);
        r.Door4 = Clamp(a.Door4, b.Door4); r.Door5 = Clamp(a.Door5, b.Door5);
        r.Door6 = Clamp(a.Door6, b.Door6); r.Door7 = Clamp(a.Door7, b.Door7);

        if (a.ZuFuss && b.ZuFuss)
        {
            double fax = a.Gx * Tile + a.FussX, faz = a.Gy * Tile + a.FussZ;
            double fbx = b.Gx * Tile + b.FussX, fbz = b.Gy * Tile + b.FussZ;
            // Schritt statt Teleport durch die nächste Kachel (MP.20)
            if ((fbx - fax) * (fbx - fax) + (fbz - faz) * (fbz - faz) <= 10.0 * 10.0)
            {
                r.FussX = (float)(fax + (fbx - fax) * f - b.Gx * Tile);
                r.FussZ = (float)(faz + (fbz - faz) * f - b.Gy * Tile);
                r.FussY = a.FussY + (b.FussY - a.FussY) * ff;
                r.FussKurs = WinkelMischen(a.FussKurs, b.FussKurs, ff);
                r.FussGang = WinkelMischen(a.FussGang, b.FussGang, ff);
                r.FussTempo = a.FussTempo + (b.FussTempo - a.FussTempo) * ff;
            }
        }

        return r;
    }

    /// <summary>
    /// Mischt zwei Winkel (Grad) auf dem kürzeren Weg, Ergebnis in 0..360.
    /// </summary>
    internal static float WinkelMischen(float a, float b, float f)
    {
        // A non-finite angle yields the other one. If both are non-finite, b is returned.
        if (!float.IsFinite(a)) return b;
        if (!float.IsFinite(b)) return a;
        // Signed shortest difference in -180..180. For a 350 and b 10 it is 20, and f 0.5 gives 0.
        float die = (((b - a) % 360f + 540f) % 360f) - 180f;
        float mitte = (a + die * f) % 360f;
        return mitte < 0 ? mitte + 360f : mitte;
    }

    private struct Sample
    {
        public long Tms;
        public BusState S;
    }
}
