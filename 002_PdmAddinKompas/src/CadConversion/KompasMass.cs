/*
 * Measures the volume, surface area and centre of mass of a KOMPAS 3D document, plus an optional
 * bounding box, and returns the values in millimetres. Take tries the API5 path first, which
 * reaches the running application by ProgID and converts centimetres to millimetres. It falls back
 * to API7 only when API5 yields null. Static flags make each source's diagnostic line appear once
 * per process. The API5 application lookup is attempted only once, so a failed lookup is not
 * retried. LastSource records which path last produced a positive volume.
 */
using System;
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;

namespace PdmAddin.CadConversion
{
    /// <summary>
    /// Массо-центровочные характеристики модели КОМПАС: сначала через API5
    /// (ksPart.CalcMassInertiaProperties, результат в сантиметрах), при неудаче — через API7
    /// (IMassInertiaParam7 в миллиметрах). Итог всегда в миллиметрах.
    /// </summary>
    internal static class KompasMass
    {
        private static bool _api7Reported;
        private static bool _api5Reported;
        private static bool _api5Tried;
        private static KompasObject _api5;

        /// <summary>Откуда взяты последние ненулевые характеристики: "API5" или "API7".</summary>
        public static string LastSource { get; private set; }

        public static MassSnapshot Take(IKompasDocument3D doc, bool withBox, Action<string> log)
        {
            IPart7 top = doc.TopPart;
            // A zero-volume API5 result is a non-null empty snapshot, so it does not trigger the
            // API7 fallback; only an API5 failure or unavailability does.
            var snapshot = FromApi5(doc, log);
            if (snapshot == null)
            {
                var fromApi7 = FromApi7(top, log);
                if (fromApi7 != null) snapshot = fromApi7;
            }
            // When both sources fail, the caller still gets an empty snapshot, never null.
            snapshot = snapshot ?? new MassSnapshot();

            // The box is read only when requested, when the body has positive volume and when no
            // box is present yet.
            if (withBox && snapshot.Volume > 0 && snapshot.BoxMin == null)
            {
                try
                {
                    if (top.GetGabarit(true, true, out var x1, out var y1, out var z1, out var x2, out var y2, out var z2))
                    {
                        // Corners are sorted per axis, so BoxMin is no greater than BoxMax on each
                        // axis whatever order GetGabarit returns them in; a thrown error leaves
                        // the snapshot without a box.
                        snapshot.BoxMin = new Vec3(Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2));
                        snapshot.BoxMax = new Vec3(Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2));
                    }
                }
                catch { }
            }
            return snapshot;
        }

        private static MassSnapshot FromApi7(IPart7 part, Action<string> log)
        {
            try
            {
                var mass = (IMassInertiaParam7)part;
                // Switching to millimetres may throw; the read then continues in whatever units
                // the part already uses, and the one-time log line reports them.
                try { mass.LengthUnits = ksLengthUnitsEnum.ksLUnMM; }
                catch { }

                bool calculated = mass.Calculate();
                var snapshot = new MassSnapshot
                {
                    Volume = mass.Volume,
                    Area = mass.Area,
                    Center = new Vec3(mass.Xc, mass.Yc, mass.Zc)
                };

                if (!_api7Reported)
                {
                    _api7Reported = true;
                    log?.Invoke($"МЦХ API7 (IMassInertiaParam7): Calculate={calculated}, Volume={mass.Volume}, Area={mass.Area}, "
                                + $"ЦМ=({mass.Xc}; {mass.Yc}; {mass.Zc}), Mass={SafeMass(mass)}, LengthUnits={SafeUnits(mass)}");
                }

                // A failed Calculate gives null, which lets Take use an empty snapshot; LastSource
                // changes only for a positive volume.
                if (!calculated) return null;
                if (snapshot.Volume > 0) LastSource = "API7";
                return snapshot;
            }
            catch (Exception ex)
            {
                if (!_api7Reported)
                {
                    _api7Reported = true;
                    log?.Invoke("МЦХ API7 недоступны: " + ex.GetType().Name + ": " + ex.Message);
                }
                return null;
            }
        }

        private static MassSnapshot FromApi5(IKompasDocument3D doc, Action<string> log)
        {
            var kompas = Api5(log);
            if (kompas == null) return null;

            try
            {
                var document = (ksDocument3D)kompas.TransferInterface(doc, 1, 0);
                var part = (ksPart)document.GetPart(-1);
                var mass = (ksMassInertiaParam)part.CalcMassInertiaProperties(0u);
                if (mass == null) return null;

                double volume = mass.v;
                double area = mass.F;
                double xc = mass.xc;
                double yc = mass.yc;
                double zc = mass.zc;
                // A non-positive volume returns an empty snapshot rather than null, which stops
                // Take from trying API7 and leaves LastSource unchanged.
                if (volume <= 0) return new MassSnapshot();

                // Габарит (мм) помогает убедиться, что объём пришёл в кубических сантиметрах.
                double boxVolume = 0;
                if (part.GetGabarit(true, true, out var x1, out var y1, out var z1, out var x2, out var y2, out var z2))
                    boxVolume = Math.Abs((x2 - x1) * (y2 - y1) * (z2 - z1));
                // The check passes when the volume converted to mm³ lies within one box volume of
                // the box volume. For a 10×20×30 mm box (6000 mm³) and v = 4.2, |4200 − 6000| =
                // 1800 ≤ 6000, so it matches. It changes only the log text, not the result.
                string units = boxVolume > 0 && Math.Abs(volume * 1000 - boxVolume) <= boxVolume
                    ? "см (сходится с габаритом)"
                    : "см";

                if (!_api5Reported)
                {
                    _api5Reported = true;
                    log?.Invoke($"МЦХ API5 (ksPart.CalcMassInertiaProperties(0)): v={volume}, F={area}, ЦМ=({xc}; {yc}; {zc}), "
                                + $"габарит {boxVolume:0.###} мм³ → единицы длины результата: {units}");
                }

                LastSource = "API5";
                // Centimetres to millimetres: volume ×1000, area ×100, coordinates ×10; v = 2.5
                // becomes 2500 mm³ and xc = 1.2 becomes 12 mm.
                return new MassSnapshot
                {
                    Volume = volume * 10 * 10 * 10,
                    Area = area * 10 * 10,
                    Center = new Vec3(xc * 10, yc * 10, zc * 10)
                };
            }
            catch (Exception ex)
            {
                if (!_api5Reported)
                {
                    _api5Reported = true;
                    log?.Invoke("МЦХ API5 не посчитаны: " + ex.GetType().Name + ": " + ex.Message);
                }
                return null;
            }
        }

        private static KompasObject Api5(Action<string> log)
        {
            // Only the first call queries the running KOMPAS; later calls reuse the stored result,
            // including null after a failure.
            if (_api5Tried) return _api5;
            _api5Tried = true;
            try
            {
                // GetActiveObject attaches to an already running instance registered under this
                // ProgID; it does not start one.
                _api5 = (KompasObject)Marshal.GetActiveObject("KOMPAS.Application.5");
            }
            catch (Exception ex)
            {
                log?.Invoke("МЦХ: API5 КОМПАС недоступен (KOMPAS.Application.5): " + ex.Message);
            }
            return _api5;
        }

        private static string SafeMass(IMassInertiaParam7 mass)
        {
            // Reading the property can throw on the COM side; "?" keeps the diagnostic line
            // intact.
            try { return mass.Mass.ToString(); } catch { return "?"; }
        }

        private static string SafeUnits(IMassInertiaParam7 mass)
        {
            try { return mass.LengthUnits.ToString(); } catch { return "?"; }
        }
    }
}
