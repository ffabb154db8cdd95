using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design {
    public class Combos {
        // All combination definitions, keyed by name.
        public readonly Dictionary<string, Combo> All = new Dictionary<string, Combo>(StringComparer.OrdinalIgnoreCase);

        public class Combo {
            public string Name;
            public string Type;
            public List<KeyValuePair<string, double>> Items = new List<KeyValuePair<string, double>>();
        }

        // The combinations that drive design sizing.
        public List<string> Design = new List<string>();

        // All-corners (8-way) signed seismic combination for 6-DOF; false = plain +/- envelope.
        public bool AllCorners = true;

        public double PatternLive;

        // Seismic direction per basic seismic case: 0=X, 1=Y, 2=Z.
        public readonly Dictionary<string, int> SeismicDir = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public double RhoNowX, RhoNowY, RhoInputX, RhoInputY; // design system rho read back / typed

        // Read the combinations from ETABS's tables: "Load Combination Definitions" (Name and Type on the
        // first row of each combination only, so they are filled down; Load Name is a load case or another
        // combination, SF its factor) and the design combinations of "Concrete Frame Design Load Combination
        // Data" (the strength ones). Without that table every combination is a design combination.
        public static Combos Read(Tables t) {
            var cb = new Combos();
            var def = t["Load Combination Definitions"];
            foreach (var r in def.FilledRows("Name", "Type")) {
                string name = def.S(r, "Name"), load = def.S(r, "Load Name");
                if (name.Length == 0) continue;
                Combo c;
                if (!cb.All.TryGetValue(name, out c)) cb.All[name] = c = new Combo { Name = name, Type = def.S(r, "Type") };
                // A row without a load name only names the combination.
                if (load.Length > 0) c.Items.Add(new KeyValuePair<string, double>(load, def.D(r, "SF", 1.0)));
            }
            var dc = t["Concrete Frame Design Load Combination Data"];
            foreach (var n in StrengthNames(dc))
                if (cb.All.ContainsKey(n)) cb.Design.Add(cb.All[n].Name);
            if (dc.Rows.Count == 0) cb.Design.AddRange(cb.All.Keys);
            // ETABS's pattern live load factor: the positive moment of a live case is at least this part of its
            // simple-span moment; 0.75, ETABS's default, when the preferences don't give it.
            var pref = t["Concrete Frame Design Preferences - ACI 318-14"];
            cb.PatternLive = pref.Rows.Count > 0 ? pref.D(pref.Rows[0], "Pattern Live Load Factor", 0.75) : 0.75;
            return cb;
        }

        // The combinations of a design combination table, the strength ones: deflection or service
        // combinations do not size the members.
        public static List<string> StrengthNames(Table dt) {
            var list = new List<string>();
            foreach (var r in dt.FilledRows("Combo Type")) {
                string n = dt.S(r, "Combo Name");
                if (n.Length == 0 || !dt.S(r, "Combo Type").Equals("Strength", StringComparison.OrdinalIgnoreCase)) continue;
                if (!list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
            }
            return list;
        }

        // Combination items as originally read, before any rho scaling.
        private readonly Dictionary<Combo, List<KeyValuePair<string, double>>> _input = new Dictionary<Combo, List<KeyValuePair<string, double>>>();

        // Flatten a Linear Add combination to {live load case: summed signed factor}, recursing into nested
        // combinations (up to depth 8) and keeping only the cases accepted by isLive.
        public Dictionary<string, double> LiveFactors(string combo, Func<string, bool> isLive, double f = 1.0,
                                                       Dictionary<string, double> acc = null, int depth = 0) {
            acc = acc ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Combo c;
            // Depth over 8 ends the recursion. Non-Linear Add combos, including nested ones,
            // contribute nothing.
            if (depth > 8 || !All.TryGetValue(combo, out c) || !c.Type.Equals("Linear Add", StringComparison.OrdinalIgnoreCase)) return acc;
            foreach (KeyValuePair<string, double> it in c.Items) {
                // Factors multiply through nesting, so 1.2 × (0.5 L) gives L 0.6. A name that is a
                // combo is always treated as a combo.
                if (All.ContainsKey(it.Key)) LiveFactors(it.Key, isLive, f * it.Value, acc, depth + 1);
                else if (isLive(it.Key)) { double p; acc[it.Key] = (acc.TryGetValue(it.Key, out p) ? p : 0.0) + f * it.Value; }
            }
            return acc;
        }

        // ---- Design system rho: factor all *seismic* case factors so the design combos use a chosen rho ----
        // Classify which basic cases are seismic and which horizontal direction they load, now that case lists are populated.
        public void ClassifySeismic(StructuralModel m, Spec s) {
            SeismicDir.Clear();
            HashSet<string> drift = new HashSet<string>(s.DriftCases.Select(k => k.Key), StringComparer.OrdinalIgnoreCase);
            foreach (LoadCase c in m.Cases.Values) {
                // Drift cases are never classified as seismic, so rho scaling leaves them alone.
                if (drift.Contains(c.Name)) continue;
                if (c.Type == "Linear Static" && c.Loads.Count == 1) {
                    var a = m.Seismic.FirstOrDefault(x => x.Pattern.Equals(c.Loads[0].Key, StringComparison.OrdinalIgnoreCase));
                    string pt;
                    if (a != null && !(m.PatternType.TryGetValue(a.Pattern, out pt) && pt.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0)) SeismicDir[c.Name] = a.Dir;
                } else if (c.Type == "Response Spectrum" && c.RsLoads.Count > 0 && !c.Name.EndsWith("D", StringComparison.OrdinalIgnoreCase)) {
                    // Direction is taken from the first spectral load only.
                    SeismicDir[c.Name] = c.RsLoads[0].Dir;                 // spectra whose names end in D are skipped
                }
            }
            // Only combos not yet snapshotted are captured, so calling this again after ApplyRho
            // keeps the pre-scaling factors for RhoRows.
            foreach (Combo c in All.Values) if (!_input.ContainsKey(c)) _input[c] = new List<KeyValuePair<string, double>>(c.Items);
            RhoNowX = RhoNow(0); RhoNowY = RhoNow(1); RhoInputX = RhoNowX; RhoInputY = RhoNowY;
        }
        private double RhoNow(int dir) {
            // This is the largest absolute factor on any case of that direction in any combo. For
            // example, +1.3 EX and -1.3 EX give 1.3.
            double mx = 0; foreach (Combo c in All.Values) foreach (KeyValuePair<string, double> it in c.Items) if (SeismicDir.TryGetValue(it.Key, out int d) && d == dir) mx = Math.Max(mx, Math.Abs(it.Value));
            return mx;
        }

        // Scale every seismic factor by rho_target/rho_now per direction; idempotent; returns count.
        public int ApplyRho(double rhoX, double rhoY) {
            // The target is relative to the rho currently in the combos. For example, RhoNowX=1.3
            // and rhoX=1.0 give fx≈0.769, so a 1.3 factor becomes 1.0. A direction with no seismic
            // factor (RhoNow 0) is left unscaled.
            double fx = RhoNowX > 0 ? rhoX / RhoNowX : 1, fy = RhoNowY > 0 ? rhoY / RhoNowY : 1;
            int n = 0;
            if (Math.Abs(fx - 1) < 1e-6 && Math.Abs(fy - 1) < 1e-6) return 0;
            foreach (Combo c in All.Values) for (int j = 0; j < c.Items.Count; j++) if (SeismicDir.TryGetValue(c.Items[j].Key, out int d)) {
                double f = d == 0 ? fx : d == 1 ? fy : 1; if (Math.Abs(f - 1) < 1e-6) continue;
                c.Items[j] = new KeyValuePair<string, double>(c.Items[j].Key, Math.Round(c.Items[j].Value * f, 6)); n++;
            }
            // Storing the new rho makes a repeat call with the same targets give factors of 1 and
            // return 0. A direction that was 0 stays 0.
            if (RhoNowX > 0) RhoNowX = rhoX; if (RhoNowY > 0) RhoNowY = rhoY;
            return n;
        }
        public List<string> RhoRows() {
            var r = new List<string> { "kind,name,case,value" };
            // Items are paired by index, so this relies on ApplyRho replacing values in place
            // without reordering. Only changes over 1e-9 are listed.
            foreach (KeyValuePair<Combo, List<KeyValuePair<string, double>>> kv in _input)
                for (int j = 0; j < kv.Key.Items.Count && j < kv.Value.Count; j++) if (Math.Abs(kv.Key.Items[j].Value - kv.Value[j].Value) > 1e-9)
                        r.Add("combo," + kv.Key.Name + "," + kv.Key.Items[j].Key + "," + kv.Key.Items[j].Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
            r.Add("pref,Design System Rho,," + Math.Max(RhoNowX, RhoNowY).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return r;
        }

        // Expand a combination to the basic-case vectors an independent envelope designer needs:
        //   - Envelope step: take ALL rows; internally enveloped cases contribute both +value and -value.
        //   - Linear Add step: deterministic cases are summed with their signs, internally enveloped cases add
        //     their magnitudes; the result is expanded to the 8 signed corners (6-DOF with AllCorners) or to +/-.
        // Nested combos are recursed in place. `value(case)` returns {signature, envelopesInternally} or null
        // when the case produced no records.
        public List<double[]> Rows(string combo, Func<string, Tuple<double[], bool>> value, int dim,
                                    HashSet<string> guard = null, bool corners = true) {
            Combo c;
            if (!All.TryGetValue(combo, out c)) return new List<double[]>();
            guard = guard ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The guard is removed on every exit, so a combo may appear in sibling branches. Only
            // a return to an ancestor yields no rows.
            if (!guard.Add(combo)) return new List<double[]>();           // cycle guard

            var outRows = new List<double[]>();
            if (c.Type.StartsWith("Envelope", StringComparison.OrdinalIgnoreCase)) {
                // An envelope combo is the UNION of its rows; each row's basic cases are expanded and the caller
                // accumulates sums/maxima over them.
                foreach (KeyValuePair<string, double> it in c.Items) {
                    if (All.ContainsKey(it.Key)) {
                        // A negative item factor flips every row of the nested combo.
                        outRows.AddRange(Rows(it.Key, value, dim, guard, corners).Select(v => v.Select(x => x * it.Value).ToArray()));
                    } else {
                        var v = value(it.Key);
                        if (v != null) {
                            if (v.Item2) { // case was enveloped internally (response-spectrum mode)
                                // Spectra are signless magnitudes: +|CQC| and -|CQC| are evaluated as separate signed
                                // directions, never as a zero lower bound or a +/- design range.
                                outRows.Add(v.Item1.Select(x => x * it.Value).ToArray());
                                outRows.Add(v.Item1.Select(x => -x * it.Value).ToArray());
                            } else outRows.Add(v.Item1.Select(x => x * it.Value).ToArray());
                        }
                    }
                }
                guard.Remove(combo);
                return outRows;
            }

            double[] det = new double[dim];                // signed sums of deterministic cases
            double[] env = new double[dim];                // summed magnitudes of internally enveloped cases
            var staged = new List<List<double[]>>();       // rows of nested combinations, combined afterwards
            foreach (KeyValuePair<string, double> it in c.Items) {
                if (All.ContainsKey(it.Key)) { staged.Add(Rows(it.Key, value, dim, guard, corners).Select(v => v.Select(x => x * it.Value).ToArray()).ToList()); continue; }
                var v = value(it.Key);
                if (v == null) continue;
                for (int m = 0; m < dim; m++) {
                    // Enveloped cases add magnitudes whatever the factor's sign. A factor of -1.0
                    // on 5 adds +5.
                    if (v.Item2) env[m] += Math.Abs(it.Value) * Math.Abs(v.Item1[m]);
                    else det[m] += it.Value * v.Item1[m];
                }
            }
            var signed = new List<double[]>();
            // With no enveloped contribution, the single deterministic row is used.
            if (env.Any(x => x != 0)) {
                if (dim == 6 && AllCorners && corners) {
                    for (int sg = 0; sg < 8; sg++) {
                        double sx = (sg & 1) != 0 ? -1 : 1, sy = (sg & 2) != 0 ? -1 : 1, sz = (sg & 4) != 0 ? -1 : 1;
                        // Components 0 and 3 follow sx, 2 and 4 follow sy, and 1 and 5 follow sz.
                        // For example, sg=3 gives s={-1,1,-1,-1,-1,1}.
                        double[] s = new double[] { sx, sz, sy, sx, sy, sz };
                        signed.Add(det.Select((x, i) => x + s[i] * env[i]).ToArray());
                    }
                } else {
                    signed.Add(det.Select((x, i) => x + env[i]).ToArray());
                    signed.Add(det.Select((x, i) => x - env[i]).ToArray());
                }
            } else signed.Add(det);
            foreach (List<double[]> list in staged) {
                // An empty nested result, from a cycle or cases with no records, adds nothing
                // instead of wiping the rows.
                if (list.Count == 0) continue;
                // Up to 64 rows, each signed row is paired with each nested row. Beyond that, both
                // sets are reduced to per-component ranges, so 8×8=64 rows are kept exactly but
                // 8×9=72 collapse to a box. The long cast keeps the product from overflowing.
                if ((long)signed.Count * list.Count <= 64) {
                    var cross = new List<double[]>(signed.Count * list.Count);
                    foreach (var a in signed) foreach (var b in list) cross.Add(a.Select((x, i) => x + b[i]).ToArray());
                    signed = cross;
                } else {
                    double[] lo = new double[dim], hi = new double[dim], lob = new double[dim], hib = new double[dim];
                    for (int m = 0; m < dim; m++) { lo[m] = double.MaxValue; hi[m] = double.MinValue; lob[m] = double.MaxValue; hib[m] = double.MinValue; }
                    foreach (var a in signed) for (int m = 0; m < dim; m++) { if (a[m] < lo[m]) lo[m] = a[m]; if (a[m] > hi[m]) hi[m] = a[m]; }
                    foreach (var b in list) for (int m = 0; m < dim; m++) { if (b[m] < lob[m]) lob[m] = b[m]; if (b[m] > hib[m]) hib[m] = b[m]; }
                    double[] ctr = new double[dim], cRad = new double[dim];
                    // The sum of the two ranges is taken per component. For example, signed [-2,4]
                    // plus nested [1,3] gives [-1,7], so ctr=3 and cRad=4.
                    for (int m = 0; m < dim; m++) { ctr[m] = 0.5 * (lo[m] + lob[m] + (hi[m] + hib[m])); cRad[m] = 0.5 * (hi[m] + hib[m] - (lo[m] + lob[m])); }
                    signed = new List<double[]>();
                    if (dim == 6 && AllCorners && corners) for (int sg = 0; sg < 8; sg++) { double sx = (sg & 1) != 0 ? -1 : 1, sy = (sg & 2) != 0 ? -1 : 1, sz = (sg & 4) != 0 ? -1 : 1; double[] s = new double[] { sx, sz, sy, sx, sy, sz }; signed.Add(ctr.Select((x, i) => x + s[i] * cRad[i]).ToArray()); }
                    else { signed.Add(ctr.Select((x, i) => x + cRad[i]).ToArray()); signed.Add(ctr.Select((x, i) => x - cRad[i]).ToArray()); }
                }
            }
            guard.Remove(combo);
            return signed;
        }
    }
}
