/*
 * Builds seismic design data for a structural model under edition 5 or edition 4 rules of Standard
 * 2800. It makes a site design spectrum, writes it into the model's response-spectrum cases with
 * scale factor g·Ie/Ru, and takes periods from modal results to derive C and K for automatic
 * seismic loads. It also measures the torsion amplification Aj from static displacements and
 * rescales spectrum cases against the static base shear. Instance fields carry results between
 * calls: FromModal fills periods and coefficients, then ApplyCoefficients writes them. MeasureAj
 * feeds ApplyEccentricity. Scale reads Tx, Ty, SaRx and SaRy set earlier and keeps the first-seen
 * SF of each spectrum load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EtabsSolver.Design
{
    /// <summary>
    /// ضوابط طراحی لرزه ای استاندارد ۲۸۰۰ (ویرایش پنجم و ویرایش چهارم):
    /// طیف طرح سایت به جای طیف مدل، پریود تجربی و مدال، ضرایب C و K بارهای زلزلهٔ خودکار،
    /// ضریب بزرگنمایی پیچشی Aj و مقیاس حالت های طیفی نسبت به برش پایهٔ استاتیکی.
    /// </summary>
    public class Seismic2800
    {
        /// <summary>
        /// CodeSpectrum points every spectrum load at this function name, and Scale later looks the
        /// spectrum up by the load's function name.
        /// </summary>
        public const string CodeFunction = "2800v5-Site";
        /// <summary>
        /// FromModal sets these from the mode with the largest mass ratio in each direction. Scale
        /// reads them to find the code-spectrum target.
        /// </summary>
        public double Tx, Ty;              // پریود مدال با بیشترین جرم مؤثر در هر امتداد
        /// <summary>
        /// These come from Empirical or Ed4.Empirical. In edition 5 they cap the period used for C
        /// at 1.4 times this value; in edition 4 they bound it between this value and 1.25 times
        /// it.
        /// </summary>
        public double TempX, TempY;        // پریود تجربی T_a
        /// <summary>
        /// Strength coefficients that ApplyCoefficients writes onto non-drift automatic loads; Dir
        /// 0 takes X and any other Dir takes Y.
        /// </summary>
        public double Cx, Cy;
        /// <summary>
        /// K exponents computed from the same capped period that gives Cx and Cy.
        /// </summary>
        public double Kx, Ky;
        public double CdX, CdY;            // C برای بارهای تغییر مکان (Drift)
        public double KdX, KdY;            // K برای بارهای تغییر مکان (Drift)
        public double H;                   // ارتفاع ساختمان از تراز پایه
        /// <summary>
        /// Unlike Cx and CdX, no lower bound is applied. Scale uses this value as the spectral
        /// target at the modal period.
        /// </summary>
        public double SaRx, SaRy;          // ضریب طیفی در پریود مدال بدون حد پایین
        public RoofStories Roof;
        /// <summary>
        /// When true, Describe labels H as "(input)" instead of showing the roof story it was
        /// measured to.
        /// </summary>
        public bool HInput;                // ارتفاع از ورودی آمده است

        /// <summary>
        /// FromModal copies this from the spec; Scale and Describe branch on the value 4.
        /// </summary>
        public int Edition = 5;                       // 5 یا 4
        /// <summary>
        /// A value of -1 means not measured. Ed4.OfSoftStory treats any value below 1 as regular,
        /// and Coefficient reports negatives as not measured.
        /// </summary>
        public int SoftLevel4 = -1;                   // سطح طبقهٔ نرم — ویرایش ۴
        /// <summary>
        /// NaN means not measured, which Ed4.OfTorsion maps to the regular fraction. MeasureAj sets
        /// it only for edition 4.
        /// </summary>
        public double Tir4 = double.NaN;              // نسبت نامنظمی پیچشی — ویرایش ۴
        /// <summary>
        /// Scale overwrites this and Scale4Why from Ed4.Coefficient, and Describe prints it as a
        /// percentage of static shear.
        /// </summary>
        public double Scale4 = 1d;                    // نسبت مقیاس به برش استاتیکی — ویرایش ۴
        public string Scale4Why = "";                 // چرایی
        public bool Irregular4 = true;                // ساختمان نامنظم — ویرایش ۴
        /// <summary>
        /// MeasureAj sets these, always within 1.0 to 3.0.
        /// </summary>
        public double AjX = 1, AjY = 1;
        /// <summary>
        /// These multiply the first-seen SF of each spectrum load. They stay at 1 until Scale finds
        /// matching static and spectrum results for a direction.
        /// </summary>
        public double FactorX = 1, FactorY = 1;      // ضریب مقیاس نهایی حالت های طیفی
        /// <summary>
        /// These stay NaN when Scale cannot compute a factor for the code spectrum, for example
        /// when the load's function is missing from the model's spectra.
        /// </summary>
        public double CodeFactorX = double.NaN, CodeFactorY = double.NaN;   // ضریب متناظر با طیف آیین نامه در پریود مدال
        /// <summary>
        /// This maps each spectrum load to the SF it had the first time Scale saw it. Later calls
        /// then multiply that original value, so repeated scaling does not compound.
        /// </summary>
        private readonly Dictionary<RsLoad, double> _sf0 = new Dictionary<RsLoad, double>();
        /// <summary>
        /// This equals sfBase·V_static/V_spectrum, which is the static-to-spectral shear ratio
        /// referred to the original SF.
        /// </summary>
        public double StaticOverSpectrumX = double.NaN, StaticOverSpectrumY = double.NaN;   // نسبت برش پایهٔ استاتیکی به برش پایهٔ طیفی

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in every report string.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>سیستم های باربر جانبی ویرایش پنجم — Ru, Ω₀, Cd و گروه پریود تجربی.</summary>
        public static readonly Dictionary<string, Sys> Systems = new Dictionary<string, Sys>(StringComparer.OrdinalIgnoreCase) {
            { "قاب خمشی بتنی ویژه",     new Sys{Ru=6.5, Omega0=3.0, Cd=5.5, Group=0} },
            { "قاب خمشی بتنی متوسط",    new Sys{Ru=4.5, Omega0=3.0, Cd=4.5, Group=0} },
            { "قاب خمشی بتنی معمولی",   new Sys{Ru=3.0, Omega0=3.0, Cd=2.5, Group=0} },
            { "قاب خمشی فولادی ویژه",   new Sys{Ru=6.5, Omega0=3.0, Cd=5.5, Group=1} },
            { "قاب خمشی فولادی متوسط",  new Sys{Ru=4.5, Omega0=3.0, Cd=4.5, Group=1} },
            { "قاب خمشی فولادی معمولی", new Sys{Ru=3.5, Omega0=3.0, Cd=3.0, Group=1} },
            { "مهاربند همگرا معمولی (CBF)", new Sys{Ru=3.5, Omega0=2.0, Cd=3.5, Group=3} },
            { "مهاربند همگرا ویژه (SCBF)",  new Sys{Ru=6.0, Omega0=2.0, Cd=5.0, Group=3} },
            { "مهاربند واگرا (EBF)",       new Sys{Ru=6.5, Omega0=2.0, Cd=4.0, Group=2} },
            { "مهاربند کمانش\u200Cناپذیر (BRBF)", new Sys{Ru=6.5, Omega0=2.5, Cd=5.0, Group=2} },
            { "دیوار برشی بتنی ویژه",      new Sys{Ru=6.0, Omega0=2.5, Cd=5.0, Group=3} },
            { "دیوار برشی بتنی معمولی",    new Sys{Ru=4.5, Omega0=2.5, Cd=4.0, Group=3} },
            { "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",          new Sys{Ru=7.0, Omega0=2.5, Cd=5.5, Group=3} },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",         new Sys{Ru=6.0, Omega0=2.5, Cd=5.0, Group=3} },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", new Sys{Ru=7.0, Omega0=2.5, Cd=5.5, Group=3} },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",      new Sys{Ru=7.5, Omega0=2.5, Cd=4.0, Group=2} },
            { "دیوار باربر - دیوار برشی بتنی ویژه",   new Sys{Ru=5.0, Omega0=2.5, Cd=5.0, Group=3} },
            { "دیوار باربر - دیوار برشی بتنی معمولی", new Sys{Ru=4.0, Omega0=2.5, Cd=4.0, Group=3} },
            { "سایر موارد", new Sys{Ru=3.0, Omega0=3.0, Cd=2.5, Group=3} },
        };

        /// <summary>سیستم های باربر جانبی ویرایش چهارم — نام ها همانند ویرایش پنجم اند.</summary>
        public static readonly Dictionary<string, Sys> Systems4 = new Dictionary<string, Sys>(StringComparer.OrdinalIgnoreCase) {
            { "قاب خمشی بتنی ویژه",     new Sys{Ru=7.5,Omega0=3.0,Cd=5.5, Group=0} },
            { "قاب خمشی بتنی متوسط",    new Sys{Ru=5.0,Omega0=3.0,Cd=4.5, Group=0} },
            { "قاب خمشی بتنی معمولی",   new Sys{Ru=3.0,Omega0=3.0,Cd=2.5, Group=0} },
            { "قاب خمشی فولادی ویژه",   new Sys{Ru=7.5,Omega0=3.0,Cd=5.5, Group=1} },
            { "قاب خمشی فولادی متوسط",  new Sys{Ru=5.0,Omega0=3.0,Cd=4.0, Group=1} },
            { "قاب خمشی فولادی معمولی", new Sys{Ru=3.5,Omega0=3.0,Cd=3.0, Group=1} },
            { "مهاربند همگرا معمولی (CBF)", new Sys{Ru=3.5,Omega0=2.0,Cd=3.5, Group=3} },
            { "مهاربند همگرا ویژه (SCBF)",  new Sys{Ru=5.5,Omega0=2.0,Cd=5.0, Group=3} },
            { "مهاربند واگرا (EBF)",       new Sys{Ru=7.0,Omega0=2.0,Cd=4.0, Group=2} },
            { "مهاربند کمانش\u200Cناپذیر (BRBF)", new Sys{Ru=7.0,Omega0=2.5,Cd=5.0, Group=3} },
            { "دیوار برشی بتنی ویژه",      new Sys{Ru=6.0,Omega0=2.5,Cd=5.0, Group=3} },
            { "دیوار برشی بتنی متوسط",     new Sys{Ru=5.0,Omega0=2.5,Cd=4.0, Group=3} },
            { "دیوار برشی بتنی معمولی",    new Sys{Ru=4.0,Omega0=2.5,Cd=3.0, Group=3} },
            { "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",          new Sys{Ru=7.5,Omega0=2.5,Cd=5.5, Group=3} },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",         new Sys{Ru=6.5,Omega0=2.5,Cd=5.0, Group=3} },
            { "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط",        new Sys{Ru=6.0,Omega0=2.5,Cd=4.5, Group=3} },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", new Sys{Ru=7.0,Omega0=2.5,Cd=5.5, Group=3} },
            { "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",      new Sys{Ru=7.5,Omega0=2.5,Cd=4.0, Group=3} },
            { "دیوار باربر - دیوار برشی بتنی ویژه",   new Sys{Ru=5.0,Omega0=2.5,Cd=5.0, Group=3} },
            { "دیوار باربر - دیوار برشی بتنی متوسط", new Sys{Ru=4.0,Omega0=2.5,Cd=4.0, Group=3} },
            { "دیوار باربر - دیوار برشی بتنی معمولی", new Sys{Ru=3.5,Omega0=2.5,Cd=3.5, Group=3} },
            { "سایر موارد", new Sys{Ru=4.0,Omega0=3.0,Cd=2.5, Group=3} },
        };

        /// <summary>
        /// This holds one lateral-system row. In Empirical, Group 0 and 1 have their own period
        /// formulas, 2 has another, and any other value takes the default formula.
        /// </summary>
        public class Sys
        {
            /// <summary>
            /// Divides the spectral value in C and gives the base spectrum SF g·Ie/Ru.
            /// </summary>
            public double Ru;
            public double Omega0;
            /// <summary>
            /// FromModal copies this to the spec's CdX and CdY.
            /// </summary>
            public double Cd;
            public int Group;
        }

        /// <summary>سیستم باربر جانبی از جدول ویرایش مربوط؛ نام ناشناخته خطا می دهد.</summary>
        public static Sys SystemOf(string name) { return SystemOf(name, null); }
        /// <summary>
        /// A null spec selects the edition 5 table. The name is trimmed and matched
        /// case-insensitively; a null, empty or unknown name throws ArgumentException naming the
        /// table that was searched.
        /// </summary>
        public static Sys SystemOf(string name, Spec spec)
        {
            var ed4 = spec != null && spec.Ed4;
            if (!string.IsNullOrEmpty(name))
            {
                var t = TableOf(ed4 ? 4 : 5);
                Sys sys;
                if (t.TryGetValue(name.Trim(), out sys)) return sys;
            }
            throw new ArgumentException("lateral system '" + name + "' is not in table " + (ed4 ? "3-4 of 2800 ed. 4" : "3-1 of the catalog (2800 ed. 5)"));
        }

        /// <summary>
        /// Any edition other than 4 returns the edition 5 table.
        /// </summary>
        public static Dictionary<string, Sys> TableOf(int edition)
        {
            return edition == 4 ? Systems4 : Systems;
        }

        /// <summary>ضرایب ساختگاه Fa و Fv ویرایش پنجم بر حسب نوع زمین (۱..۵)</summary>
        static readonly double[] SsPoints = { 0.5, 0.75, 1.0, 1.25, 1.5 };
        /// <summary>
        /// The Ss and S1 breakpoints, which must be ascending and match the row lengths of FsTable
        /// and F1Table.
        /// </summary>
        static readonly double[] S1Points = { 0.2, 0.3, 0.4, 0.5, 0.6 };
        /// <summary>
        /// Rows are indexed by site class minus one and columns by the Ss breakpoints.
        /// </summary>
        static readonly double[][] FsTable = {       // نوع خاک (۱..۵)  ×  Ss
            new[]{1.0,1.0,1.0,1.0,1.0}, new[]{1.2,1.2,1.1,1.0,1.0}, new[]{1.3,1.2,1.1,1.0,1.0},
            new[]{1.6,1.3,1.3,1.1,1.1}, new[]{1.6,1.4,1.4,1.2,1.2}};
        /// <summary>
        /// Rows are indexed by site class minus one and columns by the S1 breakpoints.
        /// </summary>
        static readonly double[][] F1Table = {       // نوع خاک (۱..۵)  ×  S1
            new[]{1.0,1.0,1.0,1.0,1.0}, new[]{1.5,1.3,1.3,1.3,1.3}, new[]{2.2,2.1,2.1,2.1,2.1},
            new[]{3.3,3.3,3.2,2.8,2.8}, new[]{2.2,2.1,2.1,2.1,2.1}};

        /// <summary>
        /// This is piecewise-linear interpolation clamped to the end values. For site 4 and Ss 0.6,
        /// the value is 1.6 + (0.1/0.25)·(1.3−1.6) = 1.48, while Ss 2.0 returns 1.1.
        /// </summary>
        static double Interp(double[] p, double[] v, double x)
        {
            if (x <= p[0]) return v[0];
            if (x >= p[p.Length - 1]) return v[v.Length - 1];
            for (int i = 0; i < p.Length - 1; i++)
                if (x <= p[i + 1]) return v[i] + (x - p[i]) / (p[i + 1] - p[i]) * (v[i + 1] - v[i]);
            return v[v.Length - 1];
        }

        /// <summary>
        /// The site class is clamped to 1..5, so class 6 is not rejected here; CodeSpectrum returns
        /// before calling this for class 6. For site 4 with Ss 0.6, Fs is 1.48 and sds =
        /// 2/3·1.48·0.6 = 0.592.
        /// </summary>
        public static void Design(Spec s, out double sds, out double sd1)
        {
            int site = Math.Max(1, Math.Min(5, s.SiteClass));
            double Fs = Interp(SsPoints, FsTable[site - 1], s.Ss);
            double F1 = Interp(S1Points, F1Table[site - 1], s.S1);
            sds = 2d / 3 * Fs * s.Ss;
            sd1 = 2d / 3 * F1 * s.S1;
        }

        /// <summary>S_a طیف طرح — از ۰٫۴ sds در صفر تا sds در T₀، ثابت تا T_s، سپس نزول.</summary>
        public static double Sa(double T, double sds, double sd1)
        {
            // T0 is always 0.2·Ts. With sds 0.592 and sd1 0.4, Ts = 0.676 and T0 = 0.135; T 1.0
            // then gives 0.4 and T 8 gives 0.4·6/64 = 0.0375.
            double T0 = 0.2 * sd1 / sds, Ts = sd1 / sds;
            // This ramps linearly from 0.4·sds at T 0 to sds at T0.
            if (T < T0) return sds * (0.4 + 0.6 * T / T0);
            if (T <= Ts) return sds;
            // The two descending branches meet at T 6, where both give sd1/6.
            if (T <= 6) return sd1 / T;
            return sd1 * 6.0 / (T * T);
        }

        /// <summary>طیف طرح سایت را به مدل می دهد (تابع CodeFunction روی همهٔ حالت های پاسخ طیفی) و ضریب مقیاس هر بار طیفی را g·I/Ru می گذارد.
        /// ویرایش چهارم به CodeSpectrum4 می رود. متن گزارش یا null برمی گرداند.</summary>
        public static string CodeSpectrum(StructuralModel m, Spec s)
        {
            // Edition 4 is handled first. For edition 5, the method returns null without touching
            // the model when the code spectrum is off or the site class is 6.
            if (s.Ed4) return CodeSpectrum4(m, s);
            if (!s.Code2800 || s.SiteClass == 6) return null;
            // Only spectrum cases with at least one load are rewritten. With none, the function is
            // not added to the model.
            var cases = m.Cases.Values.Where(c => c.Type == "Response Spectrum" && c.RsLoads.Count > 0).ToList();
            if (cases.Count == 0) return null;
            double sds, sd1; Design(s, out sds, out sd1);
            double T0 = 0.2 * sd1 / sds, Ts = sd1 / sds;
            // T0 and Ts are inserted so the spectrum's corners fall exactly on sample points.
            var T = new List<double> { 0, T0, Ts };
            // The 1e-9 tolerance absorbs floating drift in the repeated 0.05 steps, giving 0.05 to
            // 3.95 here and then 4 to 10 in 0.25 steps.
            for (double t = 0.05; t < 4.0 - 1e-9; t += 0.05) T.Add(t);
            for (double t = 4; t <= 10.0 + 1e-9; t += 0.25) T.Add(t);
            var fn = new Spectrum { Name = CodeFunction };
            // Rounding to four decimals before Distinct merges grid points that coincide with T0
            // or Ts. Ordering keeps the periods ascending.
            foreach (double t in T.Select(x => Math.Round(x, 4)).Distinct().OrderBy(x => x)) { fn.T.Add(t); fn.V.Add(Sa(t, sds, sd1)); }
            // Any existing function with this name is overwritten.
            m.Spectra[CodeFunction] = fn;

            // The one-argument SystemOf always reads the edition 5 table. An unknown system throws
            // here after the spectrum has been added but before any load changes.
            double ruX = SystemOf(s.SystemX).Ru, ruY = SystemOf(s.SystemY).Ru;
            var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cases)
                foreach (var r in c.RsLoads)
                {
                    // Earlier function names are collected only for the report; a null name is
                    // recorded as an empty string.
                    if (!string.Equals(r.Function, CodeFunction, StringComparison.OrdinalIgnoreCase))
                        replaced.Add(r.Function ?? "");
                    r.Function = CodeFunction;
                    // Dir 1 takes the Y system's Ru and any other Dir takes X's. With Ie 1 and Ru
                    // 6.5, SF is g/6.5.
                    r.SF = Analysis.g * s.Ie / (r.Dir == 1 ? ruY : ruX);
                }
            return string.Format(C, "2800 ed. 5 design spectrum «{0}» (SDS {1:0.###}, SD1 {2:0.###}, T0 {3:0.###}, Ts {4:0.###}) on {5} spectrum cases, base SF g·Ie/Ru X {6:0.###} / Y {7:0.###}"
                + (replaced.Count > 0 ? "; replaced «" + string.Join("», «", replaced) + "»" : ""),
                CodeFunction, sds, sd1, T0, Ts, cases.Count, Analysis.g * s.Ie / ruX, Analysis.g * s.Ie / ruY);
        }

        /// <summary>ویرایش چهارم: طیف A·B به جای طیف مدل و ضریب مقیاس g·I/Ru روی همهٔ حالت های پاسخ طیفی.</summary>
        static string CodeSpectrum4(StructuralModel m, Spec s)
        {
            // This throws for site classes outside 1..4 before the model is changed.
            Ed4.Check(s);
            var cases = m.Cases.Values.Where(c => c.Type == "Response Spectrum" && c.RsLoads.Count > 0).ToList();
            if (cases.Count == 0) return null;
            double A = s.A;
            double t0, ts, s0, S; Ed4.Parameters(s.SiteClass, A, out t0, out ts, out s0, out S);
            // Period 4 is added because N stops growing there.
            var T = new List<double> { 0, t0, ts, 4 };
            for (double t = 0.05; t < 4.0 - 1e-9; t += 0.05) T.Add(t);
            for (double t = 4; t <= 10.0 + 1e-9; t += 0.25) T.Add(t);
            var fn = new Spectrum { Name = Ed4.CodeFunction };
            foreach (double t in T.Select(x => Math.Round(x, 4)).Distinct().OrderBy(x => x))
            { fn.T.Add(t); fn.V.Add(A * Ed4.B(t, s.SiteClass, A)); }
            m.Spectra[Ed4.CodeFunction] = fn;

            double ruX = SystemOf(s.SystemX, s).Ru, ruY = SystemOf(s.SystemY, s).Ru;
            var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cases)
                foreach (var r in c.RsLoads)
                {
                    if (!string.Equals(r.Function, Ed4.CodeFunction, StringComparison.OrdinalIgnoreCase))
                        replaced.Add(r.Function ?? "");
                    r.Function = Ed4.CodeFunction;
                    // As in edition 5, Dir 1 uses the Y system and any other Dir uses X.
                    r.SF = Analysis.g * s.Ie / (r.Dir == 1 ? ruY : ruX);          // I چهارم (۱ یا ۱٫۴)
                }
            return string.Format(C, "2800 ed. 4 design spectrum «{0}» A·B (zone {1}, A {2:0.00}, site {3}: T0 {4:0.##}, Ts {5:0.##}, S0 {6:0.##}, S {7:0.##}) on {8} spectrum cases, base SF g·I/Ru X {9:0.###} / Y {10:0.###}"
                + (replaced.Count > 0 ? "; replaced «" + string.Join("», «", replaced) + "»" : ""),
                Ed4.CodeFunction, s.HazardZone, A, s.SiteClass, t0, ts, s0, S, cases.Count, Analysis.g * s.Ie / ruX, Analysis.g * s.Ie / ruY);
        }

        /// <summary>پریود تجربی T_a ویرایش پنجم بر حسب گروه سیستم؛ با میانقاب 0.049 H^0.75</summary>
        public static double Empirical(double H, int group, bool infill)
        {
            // Infill overrides the system group. For H 30, group 0 gives 0.047·30^0.9 ≈ 1.00 s.
            if (infill) return 0.049 * Math.Pow(H, 0.75);
            switch (group)
            {
                case 0: return 0.047 * Math.Pow(H, 0.9);
                case 1: return 0.072 * Math.Pow(H, 0.8);
                case 2: return 0.073 * Math.Pow(H, 0.75);
                default: return 0.049 * Math.Pow(H, 0.75);
            }
        }

        /// <summary>ضریب K توزیع نیروی جانبی در ارتفاع</summary>
        public static double K(double T)
        {
            // This is continuous at both knees, 1.0 at 0.5 s and 2.0 at 2.5 s. For example, T 1.0
            // gives 1.25.
            if (T < 0.5) return 1.0;
            if (T <= 2.5) return 0.5 * T + 0.75;
            return 2.0;
        }

        /// <summary>پریودها، ارتفاع و ضرایب C و K را از نتایج مدال و مشخصات طرح می سازد.</summary>
        public void FromModal(Analysis an, Spec s, StructuralModel m)
        {
            // The search starts at mode 0 and keeps the earliest mode on ties, so at least one
            // mode is needed.
            int rx = 0, ry = 0;
            for (int k = 0; k < an.Periods.Length; k++)
            {
                if (an.MassRatioX[k] > an.MassRatioX[rx]) rx = k;
                if (an.MassRatioY[k] > an.MassRatioY[ry]) ry = k;
            }
            Tx = an.Periods[rx]; Ty = an.Periods[ry];

            // The systems are resolved before anything is stored, so an unknown name throws with
            // the instance unchanged.
            var sx = SystemOf(s.SystemX, s); var sy = SystemOf(s.SystemY, s);
            Roof = RoofStories.Detect(m, an, s);
            s.SetRoof(Roof);
            HInput = s.BuildingHeight > 0;
            // A positive input height takes precedence; otherwise the height comes from the
            // detected roof or the story elevations.
            H = HInput ? s.BuildingHeight : BuildingHeight(m, s, Roof);
            Edition = s.Edition;
            Irregular4 = s.IrregularBuilding;

            // Edition 4 computes its own periods and coefficients and returns; none of the edition
            // 5 code below runs.
            if (s.Ed4) { FromModal4(s, sx, sy); return; }

            // Site class is clamped to 1..5, as in Design, so any input indexes the tables.
            int site = Math.Max(1, Math.Min(5, s.SiteClass));
            // This repeats Design's interpolation inline.
            double fs = Interp(SsPoints, FsTable[site - 1], s.Ss), f1 = Interp(S1Points, F1Table[site - 1], s.S1);
            double sds = 2d / 3 * fs * s.Ss, sd1 = 2d / 3 * f1 * s.S1;
            TempX = Empirical(H, sx.Group, s.HasInfillX);
            TempY = Empirical(H, sy.Group, s.HasInfillY);
            // Only an upper cap is applied here. For example, Tx 1.5 with Ta 1.0 gives 1.4.
            double kx = Math.Min(Tx, 1.4 * TempX), ky = Math.Min(Ty, 1.4 * TempY);
            // حد پایین ضریب زلزله؛ برای S1 ≥ 0.6 حد افزوده
            double minX, minY;
            // The floor is shared by both directions. With sds 0.592 and Ie 1, it is max(0.026,
            // 0.01) = 0.026.
            minY = minX = Math.Max(0.044 * sds * s.Ie, 0.01);
            // At S1 of 0.6 or more, a direction-specific floor of 0.5·S1·Ie/Ru is added; S1 0.6
            // with Ru 6.5 gives 0.046.
            if (s.S1 >= 0.6)
            {
                minX = Math.Max(minX, 0.5 * s.S1 / (sx.Ru / s.Ie));
                minY = Math.Max(minY, 0.5 * s.S1 / (sy.Ru / s.Ie));
            }
            // With kx 1.0 and sd1 0.4, Sa is 0.4, and with Ru 6.5 and Ie 1, C = 0.0615, which is
            // above the 0.026 floor.
            Cx = Math.Max(minX, Sa(kx, sds, sd1) / (sx.Ru / s.Ie));
            Cy = Math.Max(minY, Sa(ky, sds, sd1) / (sy.Ru / s.Ie));
            Kx = K(kx); Ky = K(ky);
            // بارهای تغییر مکان با پریود مدال بدون سقف 1.4·T_a
            CdX = Math.Max(minX, Sa(Tx, sds, sd1) / (sx.Ru / s.Ie));
            CdY = Math.Max(minY, Sa(Ty, sds, sd1) / (sy.Ru / s.Ie));
            SaRx = Sa(Tx, sds, sd1) / (sx.Ru / s.Ie); SaRy = Sa(Ty, sds, sd1) / (sy.Ru / s.Ie);
            KdX = K(Tx); KdY = K(Ty);

            // This writes each system's Cd back into the spec as a side effect.
            s.CdX = sx.Cd; s.CdY = sy.Cd;
        }

        /// <summary>ضرایب ویرایش چهارم: C = max(0.12 A I, A B I / Ru) با پریود محدود به [T_a, 1.25 T_a].</summary>
        private void FromModal4(Spec s, Sys sx, Sys sy)
        {
            // This fails before any field changes if the site class is outside 1..4.
            Ed4.Check(s);
            double A = s.A, I = s.Ie;             // I چهارم (۱ یا ۱٫۴)
            int site = s.SiteClass;
            TempX = Ed4.Empirical(H, sx.Group, s.HasInfillX);
            TempY = Ed4.Empirical(H, sy.Group, s.HasInfillY);
            // The period used for C is clamped between Ta and 1.25·Ta.
            double kx = Ed4.FinalPeriod(Tx, TempX), ky = Ed4.FinalPeriod(Ty, TempY);
            double bx = Ed4.B(kx, site, A), by = Ed4.B(ky, site, A);
            Cx = Ed4.C(A, bx, I, sx.Ru);
            Cy = Ed4.C(A, by, I, sy.Ru);
            Kx = K(kx); Ky = K(ky);
            // Below I 1.4, the drift coefficients use the longer of the modal and final periods,
            // with B never above the B used for strength. At 1.4 or more, they equal the strength
            // values.
            if (I < 1.4)
            {
                double td = Math.Max(Tx, kx), tdy = Math.Max(Ty, ky);
                CdX = Ed4.C(A, Math.Min(Ed4.B(td, site, A), bx), I, sx.Ru);
                CdY = Ed4.C(A, Math.Min(Ed4.B(tdy, site, A), by), I, sy.Ru);
                KdX = K(td); KdY = K(tdy);
            }
            else { CdX = Cx; CdY = Cy; KdX = Kx; KdY = Ky; }
            // This is the edition 4 counterpart of the unfloored spectral ratio at the modal
            // period, which Scale uses.
            SaRx = A * Ed4.B(Tx, site, A) * I / sx.Ru; SaRy = A * Ed4.B(Ty, site, A) * I / sy.Ru;
            s.CdX = sx.Cd; s.CdY = sy.Cd;
        }

        /// <summary>
        /// A roof height is used only if it was read and is positive. Otherwise the height is the
        /// top story elevation above the top of the base story, never negative. This needs at least
        /// one story.
        /// </summary>
        private static double BuildingHeight(StructuralModel m, Spec s, RoofStories roof)
        {
            if (roof != null && roof.Read && roof.Height > 0) return roof.Height;
            double zb = RoofStories.TopOfBase(m, s.BaseStory);
            return Math.Max(0, m.Stories.Max(x => x.Elev) - zb);
        }

        /// <summary>ضرایب C و K را روی بارهای زلزلهٔ خودکار می نشاند (بارهای Drift ضرایب تغییر مکان را می گیرند).</summary>
        public void ApplyCoefficients(StructuralModel m)
        {
            foreach (var a in m.Seismic)
            {
                bool drift = IsDrift(m, a.Pattern);
                // Dir 0 selects the X values and any other Dir selects Y. Drift patterns get the
                // coefficients from the uncapped modal period.
                a.C = a.Dir == 0 ? (drift ? CdX : Cx) : (drift ? CdY : Cy);
                a.K = a.Dir == 0 ? (drift ? KdX : Kx) : (drift ? KdY : Ky);
            }
        }

        private static bool IsDrift(StructuralModel m, string pattern)
        {
            string t;
            // A pattern missing from PatternType counts as non-drift. The match is a
            // case-insensitive substring "Drift" in its type.
            return m.PatternType.TryGetValue(pattern, out t) && t.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>خروج از مرکز اتفاقی ۵٪ ضرب در Aj برای بارهای خودکار دارای خروج از مرکز و حالت های طیفی دارای خروج از مرکز</summary>
        public static void ApplyEccentricity(StructuralModel m, double ajX, double ajY)
        {
            foreach (var a in m.Seismic)
                if (a.EccSign != 0) a.EccRatio = 0.05 * (a.Dir == 0 ? ajX : ajY);
            // Only spectrum cases that already carry eccentricity are updated. The direction is
            // taken from their first load.
            foreach (var c in m.Cases.Values.Where(c => c.Type == "Response Spectrum" && c.EccRatio > 0 && c.RsLoads.Count > 0))
                c.EccRatio = 0.05 * (c.RsLoads[0].Dir == 0 ? ajX : ajY);
        }

        /// <summary>Aj = max(۱٫۰ ، min(۳٫۰ ، (Δmax/Δav/۱٫۲)²)) از تغییر مکان طبقات زیر بارهای خودکار دارای خروج از مرکز</summary>
        public void MeasureAj(Analysis an, Dictionary<string, CaseResult> res, StructuralModel m, Spec s = null)
        {
            // For edition 4, the torsion ratio is the larger of the X and Y measurements.
            if (s != null && s.Ed4) Tir4 = Math.Max(Rho.TirOf(an, res, m, 0, s, true), Rho.TirOf(an, res, m, 1, s, true));
            double rx = 0, ry = 0;
            // Only eccentric, non-drift automatic loads are measured.
            foreach (var a in m.Seismic.Where(x => x.EccSign != 0 && !IsDrift(m, x.Pattern)))
            {
                // The static case must have this pattern as its only load. Loads without such a
                // case or without results are skipped.
                LoadCase lc = m.Cases.Values.FirstOrDefault(c => c.Type == "Linear Static" && c.Loads.Count == 1 && c.Loads[0].Key.Equals(a.Pattern, StringComparison.OrdinalIgnoreCase));
                CaseResult r;
                if (lc == null || !res.TryGetValue(lc.Name, out r)) continue;
                int k = a.Dir;
                // The first story in the list is never measured.
                foreach (var st in m.Stories.Skip(1))
                {
                    // خرپشته های سبک شمرده نمی شوند
                    if (s != null && s.IsLightPenthouse(st.Name)) continue;
                    // This collects the absolute displacement in the load direction at active
                    // joints within 0.01 of the story elevation that have results.
                    var ut = m.JointList.Where(j => an.Active[j.Index] && Math.Abs(j.Z - st.Elev) < 0.01 && r.JointU.ContainsKey(j.Name))
                                .Select(j => Math.Abs(r.JointU[j.Name][k])).ToList();
                    // At least two joints are needed for a max-to-average ratio.
                    if (ut.Count < 2) continue;
                    // The average is the midpoint of the extreme values, not the mean of all
                    // joints. Max 12 and min 8 give 12/10 = 1.2.
                    double umax = ut.Max(), uav = (ut.Max() + ut.Min()) / 2;
                    // This avoids dividing by a near-zero average displacement.
                    if (uav <= 1e-9) continue;
                    if (k == 0) rx = Math.Max(rx, umax / uav); else ry = Math.Max(ry, umax / uav);
                }
            }
            // A direction with no measured story keeps ratio 0, which gives Aj 1.
            AjX = Aj(rx); AjY = Aj(ry);
        }

        private static double Aj(double ratio)
        {
            if (ratio <= 0) return 1.0;
            // Ratio 1.5 gives (1.25)² = 1.5625, and ratio 2.4 gives 4, which is capped at 3.
            return Math.Max(1.0, Math.Min(3.0, Math.Pow(ratio / 1.2, 2.0)));
        }

        /// <summary>یادداشت کاهش ضریب مقیاس طیفی نسبت به ورودی؛ اگر کاهشی نبود null</summary>
        public string InputSfNote()
        {
            var parts = new List<string>();
            // Only factors below 0.999 count as lowered. The code-spectrum factor is appended when
            // it is known.
            if (FactorX < 0.999)
                parts.Add("X ×" + FactorX.ToString("0.000", C) + (double.IsNaN(CodeFactorX) ? "" : " (code spectrum ×" + CodeFactorX.ToString("0.000", C) + ")"));
            if (FactorY < 0.999)
                parts.Add("Y ×" + FactorY.ToString("0.000", C) + (double.IsNaN(CodeFactorY) ? "" : " (code spectrum ×" + CodeFactorY.ToString("0.000", C) + ")"));
            if (parts.Count == 0) return null;
            return "Spectrum SF lowered against the input (" + string.Join(", ", parts) + "): the input SF was above the code spectrum and the static base shear of this design (e.g. the pack's seismicscale, which only raises it).";
        }

        /// <summary>ضریب مقیاس حالت های طیفی را از نسبت برش پایهٔ استاتیکی به طیفی و از طیف آیین نامه در پریود مدال می سازد؛ اگر ضریبی عوض شد true.</summary>
        public bool Scale(Dictionary<string, CaseResult> res, StructuralModel m)
        {
            // SF اصلی هر بار طیفی
            foreach (var c in m.Cases.Values.Where(c => c.Type == "Response Spectrum"))
                foreach (var r in c.RsLoads) if (!_sf0.ContainsKey(r)) _sf0[r] = r.SF;

            // This turns true when any direction's SF is rewritten, so the caller can rerun the
            // spectrum analysis.
            bool changed = false;
            double edUnity = 1.0;                      // نسبت هدف به برش استاتیکی
            if (Edition == 4)
            {
                // For edition 4, the target becomes a fraction of static shear that depends on
                // regularity, torsion and soft story.
                edUnity = Scale4 = Ed4.Coefficient(Irregular4, Tir4, SoftLevel4, out Scale4Why);
            }
            for (int k = 0; k < 2; k++)
            {
                // The reference static load is the first non-eccentric, non-drift automatic load
                // in direction k.
                var a = m.Seismic.FirstOrDefault(x => x.Dir == k && x.EccSign == 0 && !IsDrift(m, x.Pattern));
                var lc = a == null ? null : m.Cases.Values.FirstOrDefault(c => c.Type == "Linear Static" && c.Loads.Count == 1 && c.Loads[0].Key.Equals(a.Pattern, StringComparison.OrdinalIgnoreCase));
                // The reference spectrum case has no eccentricity, a first load in direction k,
                // and a name not ending in "D".
                var sp = m.Cases.Values.FirstOrDefault(c => c.Type == "Response Spectrum" && c.EccRatio == 0 && c.RsLoads.Count > 0 && c.RsLoads[0].Dir == k && !c.Name.EndsWith("D", StringComparison.OrdinalIgnoreCase));
                CaseResult r1, r2;
                // A direction is skipped when any piece is missing, leaving its factors as they
                // were.
                if (lc == null || sp == null || !res.TryGetValue(lc.Name, out r1) || !res.TryGetValue(sp.Name, out r2)) continue;
                double v1 = Math.Abs(r1.Base[k]), v2 = Math.Abs(r2.Base[k]);
                if (v1 <= 0 || v2 <= 0) continue;
                // This is the current SF relative to the first-seen one, which is 1 on the first
                // call. Because v2 was computed with the current SF, sfBase·v1/v2 is the needed
                // factor on the original SF. For example, V_static 1000 and V_spectrum 800 give
                // 1.25.
                double sfBase = sp.RsLoads[0].SF / _sf0[sp.RsLoads[0]];
                // ضریبی که طیف مدل را در پریود مدال به طیف آیین نامه می رساند
                double codeSf = double.NaN;
                Spectrum fnSp;
                double sa = k == 0 ? SaRx : SaRy, tt = k == 0 ? Tx : Ty;
                if (sa > 0 && tt > 0 && m.Spectra.TryGetValue(sp.RsLoads[0].Function ?? "", out fnSp) && fnSp.At(tt) > 0
                    && _sf0[sp.RsLoads[0]] > 0)
                    codeSf = 9.81 * sa / fnSp.At(tt) / _sf0[sp.RsLoads[0]];
                if (k == 0) CodeFactorX = codeSf; else CodeFactorY = codeSf;
                // The result is never below the code-spectrum factor, or below 1 when that is
                // unknown. It can fall under 1 only through a code factor below 1, which
                // InputSfNote then reports. In edition 4, for example, 0.85·1.25 = 1.0625.
                double f = double.IsNaN(codeSf) ? Math.Max(1.0, edUnity * sfBase * v1 / v2) : Math.Max(codeSf, edUnity * sfBase * v1 / v2);
                if (k == 0) FactorX = f; else FactorY = f;
                if (k == 0) { StaticOverSpectrumX = sfBase * v1 / v2; } else { StaticOverSpectrumY = sfBase * v1 / v2; }
                // A factor within 1e-3 of the current one is left as is. Otherwise every spectrum
                // case in that direction, including eccentric and "D" cases, is set to its
                // original SF times f.
                if (Math.Abs(f - sfBase) > 1e-3)
                {
                    foreach (var c in m.Cases.Values.Where(c => c.Type == "Response Spectrum" && c.RsLoads.Count > 0 && c.RsLoads[0].Dir == k))
                        foreach (var r in c.RsLoads) r.SF = _sf0[r] * f;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Edition 4 reports the shear target percentage and its reason; edition 5 reports the
        /// 1.4·Ta caps.
        /// </summary>
        public string Describe()
        {
            if (Edition == 4)
                return string.Format(C, "ed. 4 · H {14:0.00} m" + (HInput ? " (input)" : (Roof != null && Roof.Read ? " (to " + Roof.HeightTop + ")" : ""))
                    + " · T {0:0.000}/{1:0.000} (Temp {2:0.000}/{3:0.000}, cap 1.25, floor Temp) · C {4:0.0000}/{5:0.0000} K {6:0.00}/{7:0.00} · Cdrift {8:0.0000}/{9:0.0000} · Aj {10:0.00}/{11:0.00} · spectrum ×{12:0.000}/{13:0.000} to {15:0}% of static ({16})",
                    Tx, Ty, TempX, TempY, Cx, Cy, Kx, Ky, CdX, CdY, AjX, AjY, FactorX, FactorY, H, Scale4 * 100, Scale4Why);
            return string.Format(C, "H {14:0.00} m" + (HInput ? " (input)" : (Roof != null && Roof.Read ? " (to " + Roof.HeightTop + ")" : ""))
                + " · T {0:0.000}/{1:0.000} (1.4·Temp {2:0.000}/{3:0.000}) · C {4:0.0000}/{5:0.0000} K {6:0.00}/{7:0.00} · Cdrift {8:0.0000}/{9:0.0000} · Aj {10:0.00}/{11:0.00} · spectrum ×{12:0.000}/{13:0.000}",
                Tx, Ty, 1.4 * TempX, 1.4 * TempY, Cx, Cy, Kx, Ky, CdX, CdY, AjX, AjY, FactorX, FactorY, H);
        }

        /// <summary>ضوابط ویرایش چهارم: طیف A·B، پریود تجربی، حد پایین C و نسبت مقیاس به برش استاتیکی.</summary>
        public static class Ed4
        {
            /// <summary>
            /// FinalPeriod uses this as the upper period cap relative to Ta.
            /// </summary>
            public const double PeriodCap = 1.25;
            /// <summary>
            /// The lower bound of C, applied as this value times A·I.
            /// </summary>
            public const double MinShearFactor = 0.12;
            public const string CodeFunction = "2800v4-Site";
            /// <summary>
            /// These are the fractions of static base shear that Coefficient chooses from.
            /// </summary>
            public const double Regular = 0.85;
            public const double Irregular = 0.9;
            public const double Full = 1d;

            /// <summary>شتاب مبنای طرح بر حسب پهنهٔ خطر (۱ خیلی زیاد … ۴ کم)</summary>
            public static double DesignAcceleration(int zone)
            {
                // Zone 1 and any value not listed return 0.35.
                switch (zone)
                {
                    case 4: return 0.2;
                    case 3: return 0.25;
                    case 2: return 0.3;
                    default: return 0.35;
                }
            }

            /// <summary>
            /// The word tests run in order, so a label containing both the first and second words
            /// maps to 1. A non-numeric or out-of-range label also maps to 1.
            /// </summary>
            public static int ZoneFromLabel(string label)
            {
                string t = (label ?? "").Trim();
                if (t.Contains("خیلی")) return 1;
                if (t.Contains("زیاد")) return 2;
                if (t.Contains("متوسط")) return 3;
                if (t.Contains("کم")) return 4;
                int z;
                if (!int.TryParse(t, out z) || z < 1 || z > 4) return 1;
                return z;
            }

            public static void Check(Spec s)
            {
                // Site classes 1..4 are allowed; class 5 is the usual failure.
                if (s.SiteClass < 1 || s.SiteClass > 4)
                    throw new ArgumentException("2800 ed. 4 has site classes I to IV only (§2-4, table 2-3); site class " + s.SiteClass.ToString() + " is ed. 5's — for 5–20 m of soil on rock ed. 4 wants class IV (§2-4-5-c)");
            }

            public static void Parameters(int site, double A, out double t0, out double ts, out double s0, out double s)
            {
                // Site 4 and any other value take the default branch, where the plateau depends on
                // A. For example, A 0.25 gives s0 1.3 and s 2.25.
                switch (site)
                {
                    case 1: t0 = 0.1; ts = 0.4; s0 = 1.0; s = 1.5; return;
                    case 2: t0 = 0.1; ts = 0.5; s0 = 1.0; s = 1.5; return;
                    case 3: t0 = 0.15; ts = 0.7; s0 = 1.1; s = 1.75; return;
                    default:
                        t0 = 0.15; ts = 1.0;
                        if (A < 0.3) { s0 = 1.3; s = 2.25; return; }
                        s0 = 1.1; s = 1.75;
                        return;
                }
            }

            public static double B1(double T, double t0, double ts, double s0, double s)
            {
                // This rises from s0 at T 0 to s+1 at t0, holds s+1 up to ts, and then falls as
                // ts/T. For site 1, the plateau is 2.5 and T 0.8 gives 2.5·0.4/0.8 = 1.25.
                if (T < t0) return s0 + (s - s0 + 1) * (T / t0);
                if (T > ts) return (s + 1) * (ts / T);
                return 1 + s;
            }

            public static double N(double T, double ts, double A)
            {
                // N is 1 up to ts, grows linearly to 1+n at 4 s, and stays there. For A 0.35, ts
                // 0.4 and T 2.2, it is 0.7/3.6·1.8 + 1 = 1.35.
                double n = A > 0.25 ? 0.7 : 0.4;
                if (T < ts) return 1.0;
                if (T > 4) return 1 + n;
                return n / (4 - ts) * (T - ts) + 1;
            }

            public static double B(double T, int site, double A)
            {
                double t0, ts, s0, s;
                Parameters(site, A, out t0, out ts, out s0, out s);
                // For site 1, A 0.35 and T 0.8, B is 1.25·1.078 ≈ 1.347.
                return B1(T, t0, ts, s0, s) * N(T, ts, A);
            }

            public static double Empirical(double H, int group, bool infill)
            {
                switch (group)
                {
                    // The 0.8 infill factor applies only to groups 0 and 1.
                    case 0: return 0.05 * Math.Pow(H, 0.9) * (infill ? 0.8 : 1d);
                    case 1: return 0.08 * Math.Pow(H, 0.75) * (infill ? 0.8 : 1d);
                    case 2: return 0.08 * Math.Pow(H, 0.75);
                    default: return 0.05 * Math.Pow(H, 0.75);
                }
            }

            public static double FinalPeriod(double T, double temp)
            {
                // T 1.6 with Ta 1.0 gives 1.25, and T 0.7 gives 1.0.
                return Math.Max(Math.Min(T, PeriodCap * temp), temp);
            }

            public static double C(double A, double B, double I, double Ru)
            {
                // For A 0.35, B 2.5, I 1 and Ru 7.5, C is max(0.042, 0.1167) = 0.1167.
                return Math.Max(MinShearFactor * A * I, A * B * I / Ru);
            }

            public static double OfTorsion(double tir)
            {
                // An unmeasured torsion ratio counts as regular. The thresholds come from Rho.
                if (double.IsNaN(tir)) return Regular;
                if (tir > Rho.ExtremeTir) return Full;
                if (tir > Rho.IrregularTir4) return Irregular;
                return Regular;
            }

            public static double OfSoftStory(int level)
            {
                // Level 2 or above gives the full shear, level 1 the irregular fraction, and 0 or
                // -1 the regular fraction.
                if (level >= 2) return Full;
                if (level == 1) return Irregular;
                return Regular;
            }

            public static double Coefficient(bool irregular, double tir, int softLevel, out string why)
            {
                // The largest of the form, torsion and soft-story fractions wins. An irregular
                // form therefore never targets below 90%.
                double f = Math.Max(irregular ? Irregular : Regular, Math.Max(OfTorsion(tir), OfSoftStory(softLevel)));
                // The reason text lists each factor's outcome in the same order as the fractions
                // above.
                why = (irregular ? "form irregular 90 %" : "form regular 85 %") + "; "
                    + (double.IsNaN(tir) ? "torsion not measured" : "TIR " + tir.ToString("0.000", CultureInfo.InvariantCulture) + (tir > 1.4 ? " > 1.4 → 100 %" : tir > 1.2 ? " > 1.2 → 90 %" : " ≤ 1.2")) + "; "
                    + (softLevel < 0 ? "soft story not measured" : softLevel >= 2 ? "extreme soft → 100 %" : softLevel == 1 ? "soft → 90 %" : "no soft story")
                    + "; very weak story not measured";
                // Scale multiplies the static-to-spectral ratio by this value.
                return f;
            }
        }
    }
}
