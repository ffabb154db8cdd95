/*
 * Checks torsion in horizontal rectangular concrete beams against an equivalent-shear and
 * equivalent-moment scheme, and reports pass, warning or fail for each beam. Run first reads its
 * settings and can optionally run the analysis. It then switches the model to N-mm units to
 * collect section sizes, concrete strengths and beam metadata, and switches to kN-m before
 * selecting every load combination and reading the beam force table. The original units are
 * restored in a finally block. Each force row is matched to a beam and its section, its derived
 * values are computed, and only the governing row per beam is kept. Those records feed the overall
 * status, a summary table and a table of at most 50 rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public class InTorsion : IControl
{
    /// <summary>
    /// Section data from ReadSections in N-mm units: width from t2, depth from t3, and fck from the
    /// section's concrete material or the default.
    /// </summary>
    private sealed class SectionProps
    {
        public string Name;
        public double WidthMm;
        public double DepthMm;
        public double FckMpa;
    }

    /// <summary>
    /// ReadBeams stores each instance under two keys, its unique name and "story|label", so force
    /// rows can match on either.
    /// </summary>
    private sealed class BeamMeta
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
    }

    /// <summary>
    /// Holds the governing force row for one beam along with the derived shear, stress and moment
    /// values. StatusText stays empty until the classification loop fills it.
    /// </summary>
    private sealed class BeamTorsionRec
    {
        public string Story;
        public string Beam;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double FckMpa;
        public double TuKnM;
        public double VuKn;
        public double MuKnM;
        public string GovCombo;
        public double VeKn;
        public double TauVeMpa;
        public double TauCMaxMpa;
        public double MtKnM;
        public double Me1KnM;
        public double Me2KnM;
        public bool TauFail;
        public bool NeedsReverseSteel;
        public string StatusText;
    }

    public ControlResult Run(ControlContext ctx)
    {
        var ci = CultureInfo.InvariantCulture;
        try
        {
            // Settings are clamped before use. Default fck is never below 20 MPa, and the torsion
            // threshold is never negative.
            double defaultFck = Math.Max(20.0, ctx.GetNumber("DefaultFckMpa", 30.0));
            double dOverDRatio = ctx.GetNumber("EffectiveDepthRatio", 0.90);
            // A d/D ratio outside 0.70–0.96 is replaced with 0.90, not clamped to the nearest
            // bound.
            if (dOverDRatio < 0.70 || dOverDRatio > 0.96) dOverDRatio = 0.90;
            double minTuKnM = Math.Max(0.0, ctx.GetNumber("MinTorsionKnM", 1.0));
            bool analyzeIfNeeded = ctx.GetBool("RunAnalysisIfNeeded", false);

            cSapModel sap = ctx.Etabs.SapModel;
            // Kept so the finally block can put the user's units back even when reading fails.
            var prevUnits = sap.GetPresentUnits();

            var sections = new Dictionary<string, SectionProps>(StringComparer.OrdinalIgnoreCase);
            var beamsByKey = new Dictionary<string, BeamMeta>(StringComparer.OrdinalIgnoreCase);
            Table bf = null;

            try
            {
                if (analyzeIfNeeded && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // In N-mm units, GetRectangle returns mm dimensions and GetOConcrete returns fc in
                // N/mm², which equals MPa, matching the fields of SectionProps.
                sap.SetPresentUnits(eUnits.N_mm_C);
                ReadSections(sap, defaultFck, sections);
                ReadBeams(sap, beamsByKey);

                // The switch to kN-m comes before the table read, so that forces and moments line
                // up with the kN and kNm units used by the formulas below.
                sap.SetPresentUnits(eUnits.kN_m_C);
                SelectAllForOutput(sap);
                bf = SafeGetTable(ctx, "Element Forces - Beams");
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }

            // A missing table and an empty table are reported the same way.
            if (bf == null || bf.RowCount == 0)
                return ControlResult.Failed("ETABS 'Element Forces - Beams' table not found or empty. Run analysis first.");

            // Each FindColumn call tries several header spellings. Only T is required; a missing
            // V2 or M3 column makes that force 0, and a missing story, name or combo column gives
            // an empty string.
            string story = FindColumn(bf, "Story");
            string label = FindColumn(bf, "Beam", "Label", "Frame");
            string uniqueName = FindColumn(bf, "UniqueName", "Unique Name");
            string combo = FindColumn(bf, "OutputCase", "Load Case/Combo", "Case");
            string v2Col = FindColumn(bf, "V2");
            string tCol = FindColumn(bf, "T");
            string m3Col = FindColumn(bf, "M3");
            if (tCol == null)
                return ControlResult.Failed("Torsion column 'T' not found in 'Element Forces - Beams'.");

            var governingByBeam = new Dictionary<string, BeamTorsionRec>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < bf.RowCount; i++)
            {
                string storyCur = story != null ? bf.Get(i, story).Trim() : "";
                string uniqueCur = uniqueName != null ? bf.Get(i, uniqueName).Trim() : "";
                string labelCur = label != null ? bf.Get(i, label).Trim() : "";
                // Rows are grouped under story plus unique name, falling back to the label. A row
                // with neither story nor any name produces "|" and is skipped.
                string labelKey = storyCur + "|" + (uniqueCur.Length > 0 ? uniqueCur : labelCur);
                if (labelKey == "|") continue;

                BeamMeta bm = null;
                // The unique name is tried first, then "story|label". Both keys were written into
                // the same map by ReadBeams.
                if (uniqueCur.Length > 0) beamsByKey.TryGetValue(uniqueCur, out bm);
                if (bm == null) beamsByKey.TryGetValue(storyCur + "|" + labelCur, out bm);

                SectionProps sp;
                // Rows for frames that ReadBeams dropped (not horizontal), or whose section is not
                // a rectangle read by ReadSections, are skipped here.
                if (bm == null || !sections.TryGetValue(bm.SectionName, out sp)) continue;

                // Only magnitudes are used, so the sign convention of the table does not affect
                // the check. Text that cannot be parsed counts as 0.
                double tUu = Math.Abs(ParseDouble(bf.Get(i, tCol), 0.0));
                double vuu = v2Col != null ? Math.Abs(ParseDouble(bf.Get(i, v2Col), 0.0)) : 0.0;
                double muu = m3Col != null ? Math.Abs(ParseDouble(bf.Get(i, m3Col), 0.0)) : 0.0;
                string combop = combo != null ? bf.Get(i, combo).Trim() : "";

                // Width is converted to metres so that Tu/b, in kNm/m, comes out in kN. Widths
                // under 50 mm are treated as 50 mm in that term.
                double widthM = sp.WidthMm / 1000.0;
                // Effective depth is approximated as D times the ratio. For example, 600 × 0.90 =
                // 540 mm.
                double d = sp.DepthMm * dOverDRatio;
                // SectionProps always gets a positive fck from ReadSections, but any non-positive
                // value would still fall back to the default here.
                double fck = sp.FckMpa > 0 ? sp.FckMpa : defaultFck;

                // IS 456:2000 Clause 41.3 - Equivalent Shear (Ve) & Shear Strength (tau_ve)
                double ve = vuu + 1.6 * (tUu / Math.Max(0.05, widthM)); // Ve = Vu + 1.6 * (Tu / b) [Cl. 41.3.1]
                // Worked case with b = 300, D = 600, d = 540, Vu = 80 kN and Tu = 20 kNm. Ve = 80
                // + 1.6·20/0.3 ≈ 186.7 kN, so tau_ve = 186700/(300·540) ≈ 1.15 MPa.
                double tauVe = ve * 1000.0 / (sp.WidthMm * d); // tau_ve = Ve * 1000 / (b * d) [Cl. 41.3.1]
                double tauMax = TauCMaxMpa(fck); // tau_c,max [Cl. 41.3.1 Table 20]

                // IS 456:2000 Clause 41.4 - Equivalent Moment (Me1) & Reverse Moment (Me2)
                double mt = tUu * ((1.0 + sp.DepthMm / sp.WidthMm) / 1.7); // Mt = Tu * (1 + D/b) / 1.7 [Cl. 41.4.2]
                double me1 = muu + mt; // Me1 = Mu + Mt [Cl. 41.4.2]
                // Continuing the same case with Mu = 30 kNm: Mt = 20·(1 + 2)/1.7 ≈ 35.3 kNm, Me1 ≈
                // 65.3 kNm and Me2 ≈ 5.3 kNm. Since Me2 exceeds 0.1, that beam is flagged for
                // reverse steel.
                double me2 = mt > muu ? (mt - muu) : 0.0; // Me2 = Mt - Mu (steel below compression face) [Cl. 41.4.2.1]

                // rec is null the first time a beam key is seen. Otherwise it holds the record
                // that was governing before this row, and it is read again below even after being
                // replaced.
                BeamTorsionRec rec;
                // Keeps one row per beam: the combo with the strictly largest tau_ve, and on ties
                // the first row read. Mt and Me1 come from that same row, while Tu and Me2 keep
                // their maxima across all rows of the beam.
                if (!governingByBeam.TryGetValue(labelKey, out rec) || tauVe > rec.TauVeMpa)
                {
                    governingByBeam[labelKey] = new BeamTorsionRec
                    {
                        Story = storyCur,
                        Beam = bm.Label,
                        SectionName = bm.SectionName,
                        WidthMm = sp.WidthMm,
                        DepthMm = sp.DepthMm,
                        FckMpa = fck,
                        TuKnM = tUu,
                        VuKn = vuu,
                        MuKnM = muu,
                        GovCombo = combop,
                        VeKn = ve,
                        TauVeMpa = tauVe,
                        TauCMaxMpa = tauMax,
                        MtKnM = mt,
                        Me1KnM = me1,
                        Me2KnM = me2,
                        TauFail = tauVe > tauMax + 0.0001,
                        NeedsReverseSteel = me2 > 0.1
                    };
                }
                var cur = governingByBeam[labelKey];
                // When the record was just replaced, rec still points at the old one, so its
                // earlier maxima carry over into the new one. When it was not replaced, cur and
                // rec are the same object. The reverse-steel flag is recomputed from the folded
                // Me2, while TauFail stays tied to the governing row.
                cur.Me2KnM = Math.Max(cur.Me2KnM, Math.Max(me2, rec != null ? rec.Me2KnM : 0.0));
                cur.TuKnM = Math.Max(cur.TuKnM, Math.Max(tUu, rec != null ? rec.TuKnM : 0.0));
                cur.NeedsReverseSteel = cur.Me2KnM > 0.1;
            }

            var recs = governingByBeam.Values.ToList();
            // Reached when no force row matched a known horizontal rectangular beam.
            if (recs.Count == 0)
                return ControlResult.Failed("No rectangular concrete beams matched with 'Element Forces - Beams'.");

            // The worst values start at 0, which is safe because every stored value is built from
            // absolute forces.
            int fails = 0, warns = 0;
            double worstTauVe = 0, worstTu = 0;
            foreach (var r in recs)
            {
                if (r.TauVeMpa > worstTauVe) worstTauVe = r.TauVeMpa;
                if (r.TuKnM > worstTu) worstTu = r.TuKnM;
                // A shear failure takes precedence over a reverse-steel warning, so a beam that
                // has both is counted only in fails.
                if (r.TauFail) { fails++; r.StatusText = "FAIL" + string.Format(ci, " (tau_ve > {0:0.00} MPa — resize section)", r.TauCMaxMpa); }
                else if (r.NeedsReverseSteel) { warns++; r.StatusText = "WARNING" + string.Format(ci, " (Me2={0:0.0} kNm comp-face steel)", r.Me2KnM); }
                else r.StatusText = "PASS";
            }

            // Beams below the torsion threshold are still listed when they fail tau_ve.
            var torsionList = recs.Where(r => r.TuKnM >= minTuKnM || r.TauFail).ToList();
            var r0 = ControlResult.Ok(string.Format(ci,
                "IS 456:2000 Cl. 41 Beam Torsion Check: {0} beams checked ({1} with Tu >= {2:0.0} kNm), {3} failed tau_ve <= tau_c,max, {4} require reverse flexural steel Me2. Max Tu = {5:0.0} kNm, max tau_ve = {6:0.00} MPa.",
                recs.Count, torsionList.Count, minTuKnM, fails, warns, worstTu, worstTauVe));
            // The overall status is fail if any beam fails, otherwise warning if any beam needs
            // reverse steel, otherwise pass.
            r0.Set("Status", fails > 0 ? "fail" : (warns > 0 ? "warning" : "pass"));

            var sum = new ResultTable("Summary — IS 456:2000 Cl. 41 Equivalent Shear & Moment Torsion Check",
                new[] { "Criterion", "IS 456:2000 Cl. 41 Formula / Limit", "Result" });
            sum.AddRow("Beams Evaluated", "-", string.Format(ci, "{0} ({1} with Tu >= {2:0.0} kNm)", recs.Count, torsionList.Count, minTuKnM));
            sum.AddRow("Equivalent Shear Ve (Cl. 41.3.1)", "Ve = Vu + 1.6 * (Tu / b); tau_ve <= tau_c,max (Table 20)", string.Format(ci, "Max tau_ve = {0:0.00} MPa ({1} failed)", worstTauVe, fails));
            sum.AddRow("Equivalent Moment Me1 (Cl. 41.4.2)", "Me1 = Mu + Tu * (1 + D/b) / 1.7", string.Format(ci, "Max Tu = {0:0.0} kNm", worstTu));
            sum.AddRow("Reverse Moment Me2 (Cl. 41.4.2.1)", "If Mt > Mu, design compression face for Me2 = Mt - Mu", string.Format(ci, "{0} beams require Me2 steel", warns));
            r0.AddTable(sum);

            // If no beam reaches the threshold, all records are shown instead. Failing beams come
            // first, then the rest in descending tau_ve order, capped at 50 rows.
            var show = (torsionList.Count > 0 ? torsionList : recs).OrderByDescending(r => r.TauFail ? 1 : 0).ThenByDescending(r => r.TauVeMpa).Take(50).ToList();
            var torTbl = new ResultTable("Beam Torsion Summary (IS 456:2000 Cl. 41)",
                new[] { "Story", "Beam", "b x D (mm)", "Tu (kNm)", "Vu (kN)", "Ve (kN)", "tau_ve (MPa)", "Me1 (kNm)", "Status" });
            foreach (var r in show)
            {
                torTbl.AddRow(r.Story, r.Beam, string.Format(ci, "{0:0}x{1:0}", r.WidthMm, r.DepthMm), r.TuKnM.ToString("0.0", ci), r.VuKn.ToString("0.0", ci), r.VeKn.ToString("0.0", ci), r.TauVeMpa.ToString("0.00", ci), r.Me1KnM.ToString("0.0", ci), r.StatusText);
            }
            r0.AddTable(torTbl);
            r0.AddMessage("IS 456:2000 Cl. 41.4.3 & Cl. 26.5.1.7: Provide closed stirrups with 135-deg hooks spaced <= min(x1, (x1+y1)/4, 300 mm), and side-face reinforcement (0.1% of web area) whenever beam depth D > 450 mm under torsion.");
            r0.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
            // These numeric keys are the machine-readable counterpart of the message, rounded to 3
            // and 2 decimals.
            r0.Set("inTorsionTotal", recs.Count);
            r0.Set("inTorsionFail", fails);
            r0.Set("inTorsionMaxTauVeMpa", Math.Round(worstTauVe, 3));
            r0.Set("inTorsionMaxTuKnM", Math.Round(worstTu, 2));
            return r0;
        }
        catch (Exception ex)
        {
            // Any exception, including ETABS API errors, is logged and turned into a failed result
            // instead of being thrown further.
            ctx.Log("Error in in.torsion: " + ex.Message);
            return ControlResult.Failed("Torsion check failed: " + ex.Message);
        }
    }

    // ---------------- ETABS API & Helper Methods ----------------
    private static double TauCMaxMpa(double fckMpa)
    {
        // Step table for the tau_ve ceiling, checked from the highest grade down. fck = 32 gets
        // 3.5, and anything below 25 gets 2.8.
        if (fckMpa >= 40) return 4.0;
        if (fckMpa >= 35) return 3.7;
        if (fckMpa >= 30) return 3.5;
        if (fckMpa >= 25) return 3.1;
        return 2.8;
    }

    private static void ReadSections(cSapModel sap, double defaultFck, Dictionary<string, SectionProps> map)
    {
        // Maps material name to fc for every material where GetOConcrete succeeds with a positive
        // fc. If this pass throws, the map stays partly filled and affected sections fall back to
        // defaultFck.
        var matFck = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0; string[] names = null;
            if (sap.PropMaterial.GetNameList(ref n, ref names, default(eMatType)) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    double fc = 0, strainAtFc = 0, fcsFactor = 0;
                    bool light = false; int ssType = 0, ssHysType = 0;
                    double strainUlt = 0, a1 = 0, a2 = 0;
                    if (sap.PropMaterial.GetOConcrete(names[i], ref fc, ref light, ref fcsFactor, ref ssType, ref ssHysType,
                        ref strainAtFc, ref strainUlt, ref a1, ref a2, 0.0) == 0 && fc > 0)
                    {
                        matFck[names[i]] = fc;
                    }
                }
            }
        }
        catch { }

        try
        {
            int n = 0; string[] names = null;
            if (sap.PropFrame.GetNameList(ref n, ref names, default(eFramePropType)) != 0 || names == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                string fileName = "", matProp = "";
                double t3 = 0, t2 = 0;
                int color = 0;
                string notes = "", guid = "";
                // Only frame properties that GetRectangle reads with return code 0 and positive t2
                // and t3 are kept, so other section shapes never reach the check.
                if (sap.PropFrame.GetRectangle(nm, ref fileName, ref matProp, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                {
                    double fck = defaultFck;
                    // The concrete strength comes from the section's material when that material
                    // was read above, and from defaultFck otherwise.
                    if (!string.IsNullOrEmpty(matProp) && matFck.TryGetValue(matProp, out double mfck)) fck = mfck;
                    map[nm] = new SectionProps { Name = nm, WidthMm = t2, DepthMm = t3, FckMpa = fck };
                }
            }
        }
        catch { }
    }

    private static void ReadBeams(cSapModel sap, Dictionary<string, BeamMeta> map)
    {
        try
        {
            int n = 0; string[] names = null;
            // A failed name-list call or a thrown exception leaves the map empty or partly filled.
            // Run then reports that no beams matched.
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                string pI = "", pJ = "";
                if (sap.FrameObj.GetPoints(nm, ref pI, ref pJ) != 0) continue;
                double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
                if (sap.PointObj.GetCoordCartesian(pI, ref xi, ref yi, ref zi, "Global") != 0) continue;
                if (sap.PointObj.GetCoordCartesian(pJ, ref xj, ref yj, ref zj, "Global") != 0) continue;
                double length = Math.Sqrt((xj - xi) * (xj - xi) + (yj - yi) * (yj - yi));
                // Keeps frames whose rise is under a quarter of their plan length. A 4000 mm plan
                // run rising 500 mm is kept (500 < 1000). A vertical column has zero plan length
                // and is always dropped.
                if (Math.Abs(zj - zi) >= 0.25 * length) continue; // horizontal beams only

                string prop = "", sa = "";
                // The return codes of GetSection and GetLabelFromName are not checked. An empty
                // section name later finds no section in Run, so that beam's rows are skipped.
                sap.FrameObj.GetSection(nm, ref prop, ref sa);
                string lbl = "", st = "";
                sap.FrameObj.GetLabelFromName(nm, ref lbl, ref st);

                // The label falls back to the unique name when ETABS returns none, so the
                // "story|label" key is never built from an empty label.
                var bm = new BeamMeta { UniqueName = nm, Label = string.IsNullOrEmpty(lbl) ? nm : lbl, Story = st ?? "", SectionName = prop ?? "" };
                map[nm] = bm;
                map[bm.Story + "|" + bm.Label] = bm;
            }
        }
        catch { }
    }

    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        // Any exception becomes null, which Run reports as a missing or empty table.
        try { return ctx.Etabs.GetTable(name); } catch { return null; }
    }

    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            // Everything is cleared first, and then only the response combinations are selected,
            // so single load cases are not re-selected for output.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int n = 0; string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
                for (int i = 0; i < names.Length; i++) sap.Results.Setup.SetComboSelectedForOutput(names[i], true);
        }
        catch { }
    }

    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        // Uses invariant culture with NumberStyles.Any, so "1,234.5" parses as 1234.5. Blank or
        // unparsable text returns the fallback.
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // Exact header matches are tried for all candidates before any substring match, so an
        // exact name always wins.
        foreach (var c in candidates) if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            // Falls back to the first column whose header contains a candidate, ignoring case,
            // trying the candidates in the order given. It returns null when nothing matches.
            var hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
