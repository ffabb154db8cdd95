/*
 * Builds a StructuralModel from an exported structural model, either from a directory of database
 * tables or, when the path names a file, from .e2k text. The table reader fills the model in
 * stages that depend on each other: stories, joints, springs and diaphragms; materials and
 * sections; frames and null lines with their assignments and span loads; areas with their
 * properties, FE mesh joints and area loads; and last patterns, cases, spectra, mass source and
 * P-delta settings. Each stage finds earlier objects by name. The .e2k reader splits each line
 * into tokens and applies materials, sections, patterns and cases at once, but holds stories,
 * per-story joints, frames, restraints and line loads until the whole file is read. Input that is
 * skipped or simplified is recorded in m.Notes, and both readers drop frames left without a
 * section. SOLVER_NOFRAMEMESH set to "1" switches off frame mesh joints, and SOLVER_INWALL_NONE
 * set to "0" switches off the in-wall beam conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    /// <summary>
    /// Holds no state apart from InWallBeamsNone, which is read once from the environment when the
    /// type initializes; each reader builds and returns a new StructuralModel.
    /// </summary>
    public static class ModelReader
    {
        /// <summary>
        /// Reads a model from tableDir: a path naming an existing file is parsed as .e2k text, and
        /// any other path is opened as a table directory. The blocks run strictly top-down because
        /// each one resolves names against dictionaries filled earlier (m.Joints, m.Materials,
        /// m.Sections, seenF, seenA). Moving a block above the one that fills its lookup makes its
        /// rows silently fall through the TryGetValue guards.
        /// </summary>
        public static StructuralModel Read(string tableDir)
        {
            // The file test comes first, so a file path never reaches the table reader.
            if (System.IO.File.Exists(tableDir)) return ReadE2k(tableDir);
            var tb = new Tables(tableDir);
            var m = new StructuralModel();

            // ---------------- storeys -------------------------------------
            var sd = tb["Story Definitions"];
            var ts = tb["Tower and Base Story Definitions"];
            // Base elevation and name come from the first tower/base row; with no rows the base
            // sits at 0 and is named "Base".
            double baseElev = ts.Rows.Count > 0 ? ts.D(ts.Rows[0], "BSElev", 0) : 0;
            string baseName = ts.Rows.Count > 0 ? ts.S(ts.Rows[0], "BSName") : "Base";
            // Story rows are listed from the top down, so they are reversed to walk upwards and
            // add up elevations. E.g. base 0 with rows Roof (3.0) then L2 (3.5) gives L2 at 3.5
            // with Index 1 and Roof at 6.5 with Index 2.
            var ordered = sd.Rows.Select(r => new { Name = sd.S(r, "Name"), H = sd.D(r, "Height", 0) }).Reverse().ToList();
            // The base story is Index 0 with zero height, and each listed story's Index is its
            // position in m.Stories.
            m.Stories.Add(new Story { Name = baseName, Elev = baseElev, Height = 0, Index = 0 });
            double z = baseElev;
            foreach (var st in ordered)
            {
                z += st.H;
                m.Stories.Add(new Story { Name = st.Name, Elev = z, Height = st.H, Index = m.Stories.Count });
            }

            // ---------------- joints --------------------------------------
            var conn = tb["Point Object Connectivity"];
            foreach (var r in conn.Rows)
            {
                var j = new Joint { Name = conn.S(r, "UniqueName"), Story = conn.S(r, "Story"),
                    X = conn.D(r, "X", 0), Y = conn.D(r, "Y", 0), Z = conn.D(r, "Z", 0) };
                // Index is the joint's position in JointList. Mesh joints added later append and
                // take the next index, so the dictionary and the list must be grown together.
                j.Index = m.JointList.Count;
                m.Joints[j.Name] = j;
                m.JointList.Add(j);
            }
            // joint restraints
            var res = tb["Joint Assignments - Restraints"];
            foreach (var r in res.Rows)
            {
                // Restraint rows for joints not in the connectivity table are dropped.
                if (!m.Joints.TryGetValue(res.S(r, "UniqueName"), out var j)) continue;
                string[] dof = { "UX", "UY", "UZ", "RX", "RY", "RZ" };
                // Restraint slots 0..5 follow UX, UY, UZ, RX, RY, RZ; the .e2k reader fills the
                // same slots in the same order.
                for (int k = 0; k < 6; k++) j.Restraint[k] = res.B(r, dof[k]);
            }

            // ---------------- discrete springs ----------------------------
            ReadSprings(tb, m);

            // ---------------- diaphragms ----------------------------------
            var diaDef = tb["Diaphragm Definitions"];
            // Case-insensitive set of defined diaphragm names; a joint assignment naming anything
            // else leaves the joint without a diaphragm.
            var dias = new HashSet<string>(diaDef.Rows.Select(r => diaDef.S(r, "Name")), StringComparer.OrdinalIgnoreCase);
            // rigidity: only "Rigid" diaphragms get a constraint. A "Semi Rigid" diaphragm is a
            // real deck — the floor meshes belonging to it are modelled as membranes.
            foreach (var r in diaDef.Rows)
                if (!diaDef.S(r, "Rigidity Type").Equals("Rigid", StringComparison.OrdinalIgnoreCase))
                { m.SemiRigid.Add(diaDef.S(r, "Name")); m.Notes.Add("diaphragm " + diaDef.S(r, "Name") + " is semi-rigid: floor membranes on the ETABS floor mesh, no constraint"); }
            // A joint keeps a diaphragm only if that name is defined, so a blank or undefined
            // label is ignored.
            var jad = tb["Joint Assignments - Diaphragms"];
            foreach (var r in jad.Rows)
            {
                if (!m.Joints.TryGetValue(jad.S(r, "UniqueName"), out var j)) continue;
                string dia = jad.S(r, "Diaphragm");
                if (dias.Contains(dia)) j.Diaphragm = dia;
            }

            // ---------------- materials -----------------------------------
            var matGen = tb["Material Properties - General"];
            // Material type keyed by name, case-insensitively, so the basic-properties pass can
            // attach it; rows with a blank material name are skipped.
            var matType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in matGen.Rows)
            {
                string nm = matGen.S(r, "Material");
                if (nm.Length > 0) matType[nm] = matGen.S(r, "Type");
            }
            var matBasic = tb["Material Properties - Basic Mechanical Properties"];
            foreach (var r in matBasic.Rows)
            {
                string nm = matBasic.S(r, "Material");
                // mt stays null when the material is absent from the general table; steel can then
                // still be detected from the name or from E and UnitMass.
                matType.TryGetValue(nm, out string mt);
                var mat = new Material
                {
                    Name = nm, Type = mt,
                    E = matBasic.D(r, "E1", 0), Nu = matBasic.D(r, "U12", 0),
                    UnitWeight = matBasic.D(r, "UnitWeight", 0), UnitMass = matBasic.D(r, "UnitMass", 0)
                };
                // If G12 yields a non-positive G, G falls back to E/(2(1+Nu)); e.g. E = 200000 and
                // Nu = 0.3 give G ≈ 76923.
                mat.G = matBasic.D(r, "G12", mat.E / (2 * (1 + mat.Nu)));
                if (mat.G <= 0) mat.G = mat.E / (2 * (1 + mat.Nu));
                // A material counts as steel when its Type is "Steel", its name passes
                // LooksLikeSteelName, or E ≥ 1.8e8 together with UnitMass ≥ 7.0; any one test is
                // enough.
                if (string.Equals(mat.Type, "Steel", StringComparison.OrdinalIgnoreCase) ||
                    Material.LooksLikeSteelName(mat.Name) || (mat.E >= 1.8e8 && mat.UnitMass >= 7.0))
                    mat.IsSteel = true;
                m.Materials[mat.Name] = mat;
            }
            var matSteel = tb["Material Properties - Steel Data"];
            foreach (var r in matSteel.Rows)
            {
                string nm = matSteel.S(r, "Material");
                // A steel-data row for a material with no basic properties creates one from
                // SteelPreset, so the row's values have a material to land on.
                if (!m.Materials.TryGetValue(nm, out var mat)) { mat = Material.SteelPreset(nm); m.Materials[nm] = mat; }
                mat.IsSteel = true;
                mat.Type = "Steel";
                double fy = matSteel.D(r, "Fy", 0), fu = matSteel.D(r, "Fu", 0);
                // Strengths and factors replace existing values only when positive, so a blank or
                // zero cell keeps whatever SteelPreset or the earlier tables supplied.
                if (fy > 0) mat.Fy = fy;
                if (fu > 0) mat.Fu = fu;
                // ETABS column names differ: "Fye" or "EffFy"
                double fye = matSteel.Has("EffFy") ? matSteel.D(r, "EffFy", 0) : matSteel.D(r, "Fye", 0);
                double fue = matSteel.Has("EffFu") ? matSteel.D(r, "EffFu", 0) : matSteel.D(r, "Fue", 0);
                if (fye > 0) mat.Fye = fye;
                if (fue > 0) mat.Fue = fue;
                double ry = matSteel.D(r, "Ry", 0), rt = matSteel.D(r, "Rt", 0);
                if (ry > 0) mat.Ry = ry;
                if (rt > 0) mat.Rt = rt;
            }
            // Grade defaults run once, after all three material tables, on each material flagged
            // steel by any of them.
            foreach (var mat in m.Materials.Values)
                if (mat.IsSteel) Material.ApplySteelGradeDefaults(mat);

            // ---------------- frame sections (summary: EA, EI, JG, mass) ---
            var secSum = tb["Frame Section Property Definitions - Summary"];
            foreach (var r in secSum.Rows)
            {
                string matName = secSum.S(r, "Material");
                string shapeRaw = secSum.S(r, "Shape");
                // A section is steel when either its shape string or its material says so; only
                // then is NormalizeSteelShape applied, and other shapes keep their raw text.
                bool isSteel = FrameSection.IsSteelShape(shapeRaw) ||
                               (m.Materials.TryGetValue(matName, out var matR) && matR.IsSteel);
                var sec = new FrameSection
                {
                    Name = secSum.S(r, "Name"), Mat = matName,
                    Shape = isSteel ? FrameSection.NormalizeSteelShape(shapeRaw) : shapeRaw,
                    IsSteel = isSteel,
                    A = secSum.D(r, "Area", 0), J = secSum.D(r, "J", 0),
                    I33 = secSum.D(r, "I33", 0), I22 = secSum.D(r, "I22", 0),
                    As2 = secSum.D(r, "As2", 0), As3 = secSum.D(r, "As3", 0),
                    Z33 = secSum.D(r, "Z33", 0), Z22 = secSum.D(r, "Z22", 0),
                    S33 = secSum.D(r, "S33", 0), S22 = secSum.D(r, "S22", 0),
                    rx = secSum.Has("R33") ? secSum.D(r, "R33", 0) : secSum.D(r, "rx", 0),
                    ry = secSum.Has("R22") ? secSum.D(r, "R22", 0) : secSum.D(r, "ry", 0),
                    d = secSum.Has("Depth") ? secSum.D(r, "Depth", 0) : secSum.D(r, "t3", 0),
                    bf = secSum.Has("Width") ? secSum.D(r, "Width", 0) : secSum.D(r, "t2", 0),
                    tf = secSum.Has("Flange Thickness") ? secSum.D(r, "Flange Thickness", 0) : secSum.D(r, "tf", 0),
                    tw = secSum.Has("Web Thickness") ? secSum.D(r, "Web Thickness", 0) : secSum.D(r, "tw", 0)
                };
                // Depth and Width mirror the dimensions only when positive, so the concrete tables
                // below can still supply them.
                if (sec.d > 0) sec.Depth = sec.d;
                if (sec.bf > 0) sec.Width = sec.bf;
                // Modifier slots 0..7 are Area, As2, As3, J, I22, I33, Mass, Weight; the frame
                // modifier assignments below fill Frame.Mod in the same order.
                string[] mods = { "Area Modifier", "As2 Modifier", "As3 Modifier", "J Modifier",
                    "I22 Modifier", "I33 Modifier", "Mass Modifier", "Weight Modifier" };
                for (int k = 0; k < 8; k++) sec.Mod[k] = secSum.D(r, mods[k], 1.0);
                m.Sections[sec.Name] = sec;
            }
            foreach (var tname in new[] { "Frame Section Property Definitions - Concrete Rectangular",
                                          "Frame Section Property Definitions - Concrete Circle" })
            {
                // Concrete rectangle and circle rows only update sections already created from the
                // summary. A circle table has no Width column, so its Width equals the diameter.
                var t = tb[tname];
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, "Name");
                    if (!m.Sections.TryGetValue(nm, out var sec)) continue;
                    sec.Depth = t.Has("Depth") ? t.D(r, "Depth", 0) : t.D(r, "Diameter", 0);
                    sec.Width = t.Has("Width") ? t.D(r, "Width", 0) : sec.Depth;
                    sec.d  = sec.Depth;
                    sec.bf = sec.Width;
                }
            }

            // Each steel detail table is paired with the shape name it imposes, overriding the
            // summary's shape; the Tube and Box tables both map to "Box/Tube".
            foreach (var tname in new[] {
                 Tuple.Create("Frame Section Property Definitions - Steel I/Wide Flange", "I/Wide Flange"),
                 Tuple.Create("Frame Section Property Definitions - Steel Tube", "Box/Tube"),
                 Tuple.Create("Frame Section Property Definitions - Steel Box", "Box/Tube"),
                 Tuple.Create("Frame Section Property Definitions - Steel Channel", "Channel"),
                 Tuple.Create("Frame Section Property Definitions - Steel Double Channel", "DoubleChannel"),
                 Tuple.Create("Frame Section Property Definitions - Steel Pipe", "Pipe"),
                 Tuple.Create("Frame Section Property Definitions - Steel Angle", "Angle") })
            {
                var t = tb[tname.Item1];
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, "Name");
                    // Rows without a name are skipped.
                    if (nm.Length == 0) continue;
                    // A detail row for a section absent from the summary creates a bare steel
                    // section with zero A and I33, which then takes the ComputeSteelProperties
                    // branch below.
                    if (!m.Sections.TryGetValue(nm, out var sec))
                    {
                        sec = new FrameSection { Name = nm, Mat = t.S(r, "Material"), Shape = tname.Item2, IsSteel = true };
                        m.Sections[nm] = sec;
                    }

                    sec.IsSteel = true;
                    sec.Shape = tname.Item2;
                    // Dimension headers differ by shape, so each value tries the shape-specific
                    // headers in turn and ends at the short t3/t2/tf/tw names; spacing uses
                    // "Back-to-Back Distance" or dis.
                    double depth = t.Has("Total Depth") ? t.D(r, "Total Depth", 0)
                        : (t.Has("Depth") ? t.D(r, "Depth", 0)
                        : (t.Has("Outside Diameter") ? t.D(r, "Outside Diameter", 0) : t.D(r, "t3", 0)));
                    double topW = t.Has("Top Flange Width") ? t.D(r, "Top Flange Width", 0)
                        : (t.Has("Width") ? t.D(r, "Width", 0)
                        : (t.Has("Outside Width") ? t.D(r, "Outside Width", 0) : t.D(r, "t2", 0)));
                    double topF = t.Has("Top Flange Thickness") ? t.D(r, "Top Flange Thickness", 0)
                        : (t.Has("Flange Thickness") ? t.D(r, "Flange Thickness", 0)
                        : (t.Has("Horizontal Leg Thickness") ? t.D(r, "Horizontal Leg Thickness", 0) : t.D(r, "tf", 0)));
                    double web = t.Has("Web Thickness") ? t.D(r, "Web Thickness", 0)
                        : (t.Has("Wall Thickness") ? t.D(r, "Wall Thickness", 0)
                        : (t.Has("Vertical Leg Thickness") ? t.D(r, "Vertical Leg Thickness", 0) : t.D(r, "tw", 0)));
                    double spacing = t.Has("Back-to-Back Distance") ? t.D(r, "Back-to-Back Distance", 0) : t.D(r, "dis", 0);

                    // A zero from every candidate column keeps the summary's dimension instead of
                    // overwriting it.
                    if (depth > 0) { sec.d = depth; sec.Depth = depth; }
                    if (topW > 0) { sec.bf = topW; sec.Width = topW; }
                    if (topF > 0) sec.tf = topF;
                    if (web > 0) sec.tw = web;
                    if (spacing > 0) sec.Spacing = spacing;

                    // When the summary already gave A and I33, those values are kept, and
                    // CreateSteel's result only fills Z33, Z22, S33, S22, Cw, As2 and As3 where
                    // they are still non-positive. Otherwise the whole property set is computed
                    // from the dimensions.
                    if (sec.A > 0 && sec.I33 > 0)
                    {
                        var fill = FrameSection.CreateSteel(sec.Name, sec.Mat, sec.Shape, sec.d, sec.bf, sec.tf, sec.tw, sec.Spacing);
                        if (sec.Z33 <= 0) sec.Z33 = fill.Z33;
                        if (sec.Z22 <= 0) sec.Z22 = fill.Z22;
                        if (sec.S33 <= 0) sec.S33 = fill.S33;
                        if (sec.S22 <= 0) sec.S22 = fill.S22;
                        if (sec.Cw <= 0) sec.Cw = fill.Cw;
                        if (sec.As2 <= 0) sec.As2 = fill.As2;
                        if (sec.As3 <= 0) sec.As3 = fill.As3;
                        // FillDerivedProperties then runs on the merged values.
                        sec.FillDerivedProperties();
                    }
                    else
                    {
                        FrameSection.ComputeSteelProperties(sec);
                    }
                }
            }

            // FillDerivedProperties runs on every steel section, including summary-only ones no
            // detail table touched; sections from the detail loop get it a second time.
            foreach (var sec in m.Sections.Values)
                if (sec.IsSteel)
                {
                    sec.FillDerivedProperties();
                }

            // ---------------- frames --------------------------------------
            string[] fcons = { "Column Object Connectivity", "Beam Object Connectivity", "Brace Object Connectivity" };
            foreach (var tname in fcons)
            {
                var t = tb[tname];
                // The table name sets the member role and picks the bay column that becomes the
                // frame's Label.
                bool isCol = tname.StartsWith("Column");
                bool isBrace = tname.StartsWith("Brace");
                string bayCol = isCol ? "ColumnBay" : (tname.StartsWith("Beam") ? "BeamBay" : "BraceBay");
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, "Unique Name");
                    if (string.IsNullOrEmpty(nm)) continue;
                    // Frames with a blank name or an unknown end joint are dropped.
                    if (!m.Joints.TryGetValue(t.S(r, "UniquePtI"), out var I)) continue;
                    if (!m.Joints.TryGetValue(t.S(r, "UniquePtJ"), out var J)) continue;
                    m.Frames.Add(new Frame { Name = nm, Story = t.S(r, "Story"),
                        Label = t.S(r, bayCol), I = I, J = J, IsColumn = isCol, IsBrace = isBrace });
                }
            }
            // The same frame may appear more than once in Object Connectivity.
            // Keeping a duplicate makes every load in that span double. Keep the
            // first occurrence of a name; its loads are matched by name as well.
            var seenF = new Dictionary<string, Frame>();
            // seenF maps each name to the instance kept in m.Frames. All later frame assignments
            // resolve through it, so properties and loads land on the frame that stays.
            var uniqF = new List<Frame>(m.Frames.Count);
            foreach (var f in m.Frames)
                if (!seenF.ContainsKey(f.Name)) { seenF[f.Name] = f; uniqF.Add(f); }
            m.Frames = uniqF;
            // Null lines: no stiffness, and their gravity load goes to the floor they lie in.
            var nl = tb["Null Line Object Connectivity"];
            foreach (var r in nl.Rows)
            {
                string nm = nl.S(r, "Unique Name");
                if (string.IsNullOrEmpty(nm)) continue;
                if (!m.Joints.TryGetValue(nl.S(r, "UniquePtI"), out var I)) continue;
                if (!m.Joints.TryGetValue(nl.S(r, "UniquePtJ"), out var J)) continue;
                m.NullLines.Add(new Frame { Name = nm, Story = nl.S(r, "Story"), Label = nl.S(r, "LineBay"), I = I, J = J });
            }
            // Null lines are deduplicated the same way; seenN lets the span loads below find them.
            var seenN = new Dictionary<string, Frame>(); var uniqN = new List<Frame>(m.NullLines.Count);
            foreach (var f in m.NullLines) if (!seenN.ContainsKey(f.Name)) { seenN[f.Name] = f; uniqN.Add(f); }
            m.NullLines = uniqN;
            if (m.NullLines.Count > 0) m.Notes.Add(m.NullLines.Count + " null lines: no stiffness; their loads go to the floor they lie in");
            var fSec = tb["Frame Assignments - Section Properties"];
            foreach (var r in fSec.Rows)
            {
                // Rows naming an unknown frame or section are ignored; such frames keep Sec null
                // and are removed near the end of Read.
                if (!seenF.TryGetValue(fSec.S(r, "UniqueName"), out var f)) continue;
                if (!m.Sections.TryGetValue(fSec.S(r, "Section Property"), out var sec)) continue;
                f.Sec = sec;
            }
            var fMod = tb["Frame Assignments - Property Modifiers"];
            foreach (var r in fMod.Rows)
            {
                if (!seenF.TryGetValue(fMod.S(r, "UniqueName"), out var f)) continue;
                string[] mods = { "Area Modifier", "As2 Modifier", "As3 Modifier", "J Modifier",
                    "I22 Modifier", "I33 Modifier", "Mass Modifier", "Weight Modifier" };
                // Assigned modifiers overwrite each frame slot, with 1.0 passed for an absent
                // column; the section's own modifiers stay in sec.Mod.
                for (int k = 0; k < 8; k++) f.Mod[k] = fMod.D(r, mods[k], 1.0);
            }
            var fAng = tb["Frame Assignments - Local Axes"];
            foreach (var r in fAng.Rows)
                if (seenF.TryGetValue(fAng.S(r, "UniqueName"), out var f)) f.Angle = fAng.D(r, "Angle", 0);
            var fOff = tb["Frame Assignments - End Length Offsets"];
            foreach (var r in fOff.Rows)
                if (seenF.TryGetValue(fOff.S(r, "UniqueName"), out var f))
                { f.OffI = fOff.D(r, "Offset I", 0); f.OffJ = fOff.D(r, "Offset J", 0); f.RigidFactor = fOff.D(r, "Rigid Factor", 0); }
            // Frame Assignments - Output Stations: maximum spacing or minimum number of stations
            if (tb.Has("Frame Assignments - Output Stations"))
            {
                var fos = tb["Frame Assignments - Output Stations"];
                // An option starting with "Max" fills StaMax, and any other option fills StaMin,
                // so each row sets only one of the two.
                foreach (var r in fos.Rows)
                    if (seenF.TryGetValue(fos.S(r, "UniqueName"), out var f))
                    { if (fos.S(r, "Station Option").StartsWith("Max", StringComparison.OrdinalIgnoreCase)) f.StaMax = fos.D(r, "Max Spacing", 0); else f.StaMin = fos.D(r, "Min Stations", 0); }
            }
            var fIns = tb["Frame Assignments - Insertion Point"];
            foreach (var r in fIns.Rows)
            {
                if (!seenF.TryGetValue(fIns.S(r, "UniqueName"), out var f)) continue;
                string cp = fIns.S(r, "Cardinal Point");
                // Cardinal point text leads with its number, so only the first space-separated
                // token is parsed; e.g. "8 (Top Center)" gives 8, and unparsable text leaves
                // Cardinal unchanged.
                if (int.TryParse(cp.Split(' ')[0], out int v)) f.Cardinal = v;
                f.NoTransform = fIns.B(r, "No Transform Stiffness");
                // Joint offsets are read only when the table has an XI column. Offsets in a local
                // csys are stored as given, and a note records that they are used as global.
                if (fIns.Has("XI"))
                {
                    f.JointOffI = new[] { fIns.D(r, "XI", 0), fIns.D(r, "YI", 0), fIns.D(r, "ZI", 0) };
                    f.JointOffJ = new[] { fIns.D(r, "XJ", 0), fIns.D(r, "YJ", 0), fIns.D(r, "ZJ", 0) };
                    if (fIns.S(r, "Offset CSys").Equals("Local", StringComparison.OrdinalIgnoreCase)
                        && (f.JointOffI.Any(x => x != 0) || f.JointOffJ.Any(x => x != 0)))
                        m.Notes.Add("frame " + f.Name + ": joint offsets in local csys treated as global");
                }
            }
            var fRel = tb["Frame Assignments - Releases and Partial Fixity"];
            // release tables: ETABS has two flavours; accept whichever has rows
            if (fRel.Rows.Count == 0) fRel = tb["Frame Assignments - Releases"];
            // Each DOF at an end is released if either the joined ("M3I") or spaced ("M3 I")
            // column is true; the order P, V2, V3, T, M2, M3 matches ApplyReleaseToken.
            foreach (var r in fRel.Rows)
            {
                if (!seenF.TryGetValue(fRel.S(r, "UniqueName"), out var f)) continue;
                string[] cols = { "P", "V2", "V3", "T", "M2", "M3" };
                for (int k = 0; k < 6; k++)
                {
                    // Accept both "PI" and "P I" column styles.
                    f.RelI[k] = fRel.B(r, cols[k] + "I") || fRel.B(r, cols[k] + " I");
                    f.RelJ[k] = fRel.B(r, cols[k] + "J") || fRel.B(r, cols[k] + " J");
                }
            }

            var ldist = tb["Frame Loads Assignments - Distributed"];
            foreach (var r in ldist.Rows)
            {
                // A load may target a kept frame or a null line; it is attached to whichever
                // instance seenF or seenN holds.
                if (!seenF.TryGetValue(ldist.S(r, "UniqueName"), out var f) && !seenN.TryGetValue(ldist.S(r, "UniqueName"), out f)) continue;
                // Only force loads are kept; moment loads get a note and are skipped.
                if (!ldist.S(r, "Load Type").Equals("Force", StringComparison.OrdinalIgnoreCase))
                { m.Notes.Add("distributed moment load ignored on " + f.Name); continue; }
                double[] dir = Direction(ldist.S(r, "Direction"));
                if (dir == null) { m.Notes.Add("frame load direction '" + ldist.S(r, "Direction") + "' ignored on " + f.Name); continue; }
                // Kind stays 0 for these distributed rows, while point rows use LoadKind.Point. A
                // and B are absolute distances along the span, with Fa and Fb the forces at them.
                f.Loads.Add(new SpanLoad
                {
                    Pattern = ldist.S(r, "Load Pattern"), Kind = 0, Dir = dir,
                    A = ldist.D(r, "Absolute Distance A", 0), B = ldist.D(r, "Absolute Distance B", 0),
                    Fa = ldist.D(r, "Force A", 0), Fb = ldist.D(r, "Force B", 0)
                });
            }
            var lpoint = tb["Frame Loads Assignments - Point Loads"];
            foreach (var r in lpoint.Rows)
            {
                if (!seenF.TryGetValue(lpoint.S(r, "UniqueName"), out var f) && !seenN.TryGetValue(lpoint.S(r, "UniqueName"), out f)) continue;
                double[] dir = Direction(lpoint.S(r, "Direction"));
                // A point load with an unmapped direction or a non-force type gets a note and is
                // skipped.
                if (dir == null || !lpoint.S(r, "Load Type").Equals("Force", StringComparison.OrdinalIgnoreCase))
                { m.Notes.Add("frame point load ignored on " + f.Name); continue; }
                f.Loads.Add(new SpanLoad
                {
                    Pattern = lpoint.S(r, "Load Pattern"), Kind = LoadKind.Point, Dir = dir,
                    A = lpoint.D(r, "Absolute Distance", 0), Fa = lpoint.D(r, "Force", 0)
                });
            }

            // ---------------- slab and wall areas + loads -----------------
            var slTbl = tb["Slab Property Definitions"];
            foreach (var r in slTbl.Rows)
            {
                var ap = new AreaProp
                {
                    Name = slTbl.S(r, "Name"), Type = slTbl.S(r, "Property Type"),
                    Modeling = slTbl.S(r, "Modeling Type"), Mat = slTbl.S(r, "Material"),
                    OneWay = slTbl.B(r, "One Way Load Distribution?")
                };
                double t = slTbl.D(r, "Slab Thickness", 0);
                double H = slTbl.D(r, "Overall Depth", 0);
                // Type is compared case-sensitively against "Waffle" and "Ribbed"; any other type
                // takes the plain slab thickness.
                if (ap.Type == "Waffle" || ap.Type == "Ribbed")
                {
                    // Ribbed/waffle slabs are modelled as an equivalent solid slab:
                    // the slab plus the rib volume spread over the bay. For a waffle
                    // slab the rib volume per unit area is
                    //   hr*wr*(1/s1 + 1/s2) - hr*wr^2/(s1*s2),
                    // for a ribbed slab hr*wr/s1.
                    double wTop = slTbl.D(r, "Rib Width at Top", 0);
                    double wBot = slTbl.D(r, "Rib Width at Bottom", 0);
                    double sp1 = slTbl.D(r, "Rib Spacing 1", 0);
                    double sp2 = slTbl.D(r, "Rib Spacing 2", sp1);
                    // E.g. slab 0.1 and depth 0.4 give hr 0.3. Rib widths 0.15/0.10 give wr 0.125.
                    // With spacings 0.9 both ways, the waffle adds 0.0833 − 0.0058 ≈ 0.0776, for a
                    // Thickness ≈ 0.178; the ribbed form adds 0.0375/0.9 ≈ 0.042.
                    double hr = H - t;
                    double wr = (wTop + wBot) / 2.0;
                    double extra = 0;
                    // The waffle formula needs both spacings above 1e-6. Otherwise a positive
                    // first spacing falls back to the one-way rib term, and with no valid spacing
                    // nothing is added.
                    if (ap.Type == "Waffle" && sp1 > 1e-6 && sp2 > 1e-6)
                        extra = hr * wr * (1 / sp1 + 1 / sp2) - hr * wr * wr / (sp1 * sp2);
                    else if (sp1 > 1e-6)
                        extra = hr * wr / sp1;
                    ap.Thickness = t + extra;
                }
                else ap.Thickness = t;
                // MembraneThickness keeps the topping slab only, while Thickness carries the
                // smeared ribs.
                ap.MembraneThickness = t;
                string[] mods = { "f11 Modifier", "f22 Modifier", "f12 Modifier",
                    "m11 Modifier", "m22 Modifier", "m12 Modifier", "v13 Modifier", "v23 Modifier",
                    "Mass Modifier", "Weight Modifier" };
                // Area modifier slots 0..9 are f11, f22, f12, m11, m22, m12, v13, v23, Mass,
                // Weight; walls and the area stiffness assignments below use the same order.
                for (int k = 0; k < 10; k++) ap.Mod[k] = slTbl.D(r, mods[k], 1.0);
                m.AreaProps[ap.Name] = ap;
            }
            // Deck properties count as slab properties for mass and weight; only the
            // slab depth takes part in the in-plane membrane.
            var dcTbl = tb["Deck Property Definitions"];
            foreach (var r in dcTbl.Rows)
            {
                var ap = new AreaProp { Name = dcTbl.S(r, "Name"), Type = "Deck", Modeling = "Membrane",
                    Mat = dcTbl.S(r, "Slab Material"), OneWay = true };
                double slabT = dcTbl.D(r, "Slab Depth", 0), ribD = dcTbl.D(r, "Rib Depth", 0);
                double ribW = (dcTbl.D(r, "Rib Width Top", 0) + dcTbl.D(r, "Rib Width Bottom", 0)) / 2.0;
                double ribSp = dcTbl.D(r, "Rib Spacing", 0);
                // E.g. slab 0.065, rib depth 0.075, rib widths 0.15/0.11 (mean 0.13) and spacing
                // 0.3 add 0.075·0.13/0.3 = 0.0325, giving Thickness 0.0975 with MembraneThickness
                // 0.065.
                ap.Thickness = slabT + (ribSp > 0 ? ribD * ribW / ribSp : 0.0);   // smeared rib depth: weight+mass only
                ap.MembraneThickness = slabT;
                // Only the Mass (slot 8) and Weight (slot 9) modifiers come from the deck table;
                // the stiffness slots keep whatever AreaProp starts with.
                ap.Mod[9] = dcTbl.D(r, "Weight Modifier", 1.0); ap.Mod[8] = dcTbl.D(r, "Mass Modifier", 1.0);
                m.AreaProps[ap.Name] = ap;
                double uw = dcTbl.D(r, "Deck Unit Weight", 0);
                if (uw > 0) m.Notes.Add("deck " + ap.Name + " unit weight " + uw + " ignored");
            }

            var wlTbl = tb["Wall Property Definitions - Specified"];
            foreach (var r in wlTbl.Rows)
            {
                var ap = new AreaProp
                {
                    Name = wlTbl.S(r, "Name"), Type = "Wall",
                    Modeling = wlTbl.S(r, "Modeling Type"), Mat = wlTbl.S(r, "Material"),
                    Thickness = wlTbl.D(r, "Wall Thickness", 0)
                };
                ap.MembraneThickness = ap.Thickness;
                string[] mods = { "f11 Modifier", "f22 Modifier", "f12 Modifier",
                    "m11 Modifier", "m22 Modifier", "m12 Modifier", "v13 Modifier", "v23 Modifier",
                    "Mass Modifier", "Weight Modifier" };
                for (int k = 0; k < 10; k++) ap.Mod[k] = wlTbl.D(r, mods[k], 1.0);
                m.AreaProps[ap.Name] = ap;
            }

            string[] cons2 = { "Floor Object Connectivity", "Wall Object Connectivity", "Null Area Object Connectivity" };
            foreach (var tname in cons2)
            {
                var t = tb[tname];
                string kind = tname.StartsWith("Floor") ? "Floor" : (tname.StartsWith("Wall") ? "Wall" : "Null");
                string bayCol = kind == "Floor" ? "FloorBay" : (kind == "Wall" ? "WallBay" : "AreaBay");
                // The name column appears with or without a space, so the header is checked per
                // table.
                string nmCol = t.Has("Unique Name") ? "Unique Name" : "UniqueName";
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, nmCol);
                    if (string.IsNullOrEmpty(nm)) continue;
                    var ar = new Area { Name = nm, Story = t.S(r, "Story"), Label = t.S(r, bayCol), Kind = kind };
                    // Corner joints are read from UniquePt1 upward until a column is absent.
                    // Unknown joint names are skipped but the scan goes on, and areas left with
                    // fewer than three joints are dropped.
                    for (int k = 1; k <= 64; k++)
                    {
                        string col = "UniquePt" + k;
                        if (!t.Has(col)) break;
                        if (m.Joints.TryGetValue(t.S(r, col), out var j)) ar.Points.Add(j);
                    }
                    if (ar.Points.Count >= 3) m.Areas.Add(ar);
                }
            }
            // same area may appear twice in Object Connectivity
            var seenA = new Dictionary<string, Area>();
            // seenA maps each name to the first occurrence, which stays in m.Areas; every area
            // assignment below resolves through it.
            var uniqA = new List<Area>(m.Areas.Count);
            foreach (var a in m.Areas)
                if (!seenA.ContainsKey(a.Name)) { seenA[a.Name] = a; uniqA.Add(a); }
            m.Areas = uniqA;

            // The in-plane FE mesh written by ETABS ("Objects and Elements - ..."):
            // mesh joints of each floor object and its mesh elements.
            var cmesh = new List<Tuple<Area, Joint[]>>();
            var objJ = tb["Objects and Elements - Joints"];
            var objA = tb["Objects and Elements - Areas"];
            // The FE mesh is read only when both element tables have rows; otherwise cmesh stays
            // empty.
            if (objJ.Rows.Count > 0 && objA.Rows.Count > 0)
            {
                // Maps each element joint name to a Joint. Element joints on a joint object reuse
                // the existing instance. Names starting with "~" get a new, unregistered Joint
                // whose Index is provisional and is reset when it is added.
                var allJ = new Dictionary<string, Joint>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in objJ.Rows)
                {
                    string en = objJ.S(r, "Element Name");
                    if (m.Joints.TryGetValue(objJ.S(r, "Object Name"), out var o) && objJ.S(r, "Object Type") == "Joint")
                        allJ[en] = o;
                    else if (en.StartsWith("~"))
                    {
                        var jm = new Joint { Name = en, X = objJ.D(r, "Global X", 0), Y = objJ.D(r, "Global Y", 0), Z = objJ.D(r, "Global Z", 0),
                                             Story = objJ.S(r, "Story"), Index = m.JointList.Count };
                        allJ[en] = jm;
                    }
                }
                foreach (var r in objA.Rows)
                {
                    if (objA.S(r, "Object Type") != "Floor") continue;
                    // An element row counts only when its object name resolves through seenA to an
                    // area in m.Areas; an unknown name yields null, which Contains rejects.
                    if (!m.Areas.Contains(seenA.TryGetValue(objA.S(r, "Object Name"), out var ar) ? ar : null)) continue;
                    var pts = new List<Joint>();
                    // Up to four element joints are read. Triangles pass with three, and shorter
                    // rings are dropped.
                    for (int j = 1; j <= 4; j++)
                    {
                        string el = objA.S(r, "Elm Jt" + j);
                        if (el.Length > 0 && allJ.TryGetValue(el, out var jo)) pts.Add(jo);
                    }
                    // cmesh holds one entry per element, pairing the owning area with its joint
                    // ring.
                    if (pts.Count >= 3) cmesh.Add(Tuple.Create(ar, pts.ToArray()));
                }
            }
            var acTbl = tb["Area Assignments - Section Properties"];
            foreach (var r in acTbl.Rows)
            {
                if (!seenA.TryGetValue(acTbl.S(r, "UniqueName"), out var ar)) continue;
                // An unknown property name leaves Prop null. When the row marks an Opening, Kind
                // becomes "Opening", which keeps the area out of every Floor-only step below.
                if (m.AreaProps.TryGetValue(acTbl.S(r, "Section Property"), out var ap)) ar.Prop = ap;
                else if (acTbl.S(r, "Property Type") == "Opening") ar.Kind = "Opening";
            }
            // The in-plane FE mesh is built for floors on SemiRigid diaphragms and for
            // shell floors; other floors keep their corner joints.
            var semiRigidAreas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acDia = tb["Area Assignments - Diaphragms"];
            // Areas on any diaphragm listed in m.SemiRigid are collected by name for the mesh
            // choice below.
            foreach (var r in acDia.Rows)
                if (m.SemiRigid.Contains(acDia.S(r, "Diaphragm"))) semiRigidAreas.Add(acDia.S(r, "UniqueName"));
            int ncm = 0;
            foreach (var cm in cmesh)
            {
                var a = cm.Item1;
                // Mesh joints are registered only for floors with a property that either sit on a
                // semi-rigid diaphragm or use a Shell modeling type. Other meshed floors still get
                // an EdgeMesh below but add no joints here.
                if ((semiRigidAreas.Contains(a.Name) && a.Kind == "Floor" && a.Prop != null) ||
                    (a.Kind == "Floor" && a.Prop != null && a.Prop.Modeling != null && a.Prop.Modeling.StartsWith("Shell", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var o in cm.Item2)
                        if (!m.Joints.ContainsKey(o.Name)) { o.Index = m.JointList.Count; m.Joints[o.Name] = o; m.JointList.Add(o); ncm++; }
                    (a.Mesh ?? (a.Mesh = new List<Joint[]>())).Add(cm.Item2);
                }
            }

            // Frame mesh joints: frames are cut at their mesh joints, so a floor
            // mesh line landing on a beam hits a joint of that beam.
            if (System.Environment.GetEnvironmentVariable("SOLVER_NOFRAMEMESH") != "1" && objJ.Rows.Count > 0)
            {
                // Runs unless SOLVER_NOFRAMEMESH is "1", and only when element joints were
                // exported. New Joint objects are built here, separate from those in allJ, so a
                // "~" joint used by a frame but not by a registered floor mesh is added as its own
                // instance.
                var objF = tb["Objects and Elements - Frames"];
                var meshPts = new Dictionary<string, Joint>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in objJ.Rows)
                {
                    string en = objJ.S(r, "Element Name");
                    if (en.StartsWith("~"))
                        meshPts[en] = new Joint { Name = en, X = objJ.D(r, "Global X", 0), Y = objJ.D(r, "Global Y", 0), Z = objJ.D(r, "Global Z", 0), Story = objJ.S(r, "Story") };
                }
                int nf = 0;
                foreach (var r in objF.Rows)
                {
                    if (objF.S(r, "Object Type") != "Frame") continue;
                    foreach (string col in new[] { "Elm JtI", "Elm JtJ" })
                    {
                        string en = objF.S(r, col);
                        // Only "~" element ends not yet registered are added; ends already
                        // present, such as floor mesh joints registered above, are left alone.
                        if (!en.StartsWith("~") || m.Joints.ContainsKey(en)) continue;
                        if (meshPts.TryGetValue(en, out var jo)) { jo.Index = m.JointList.Count; m.Joints[en] = jo; m.JointList.Add(jo); nf++; }
                    }
                }
                if (nf > 0) m.Notes.Add("frame mesh: " + nf + " ETABS frame mesh joints added (the deck mesh cuts the beams there)");
            }
            // EdgeMesh is built for every meshed floor, including floors whose mesh joints were
            // not registered above.
            foreach (var cm in cmesh)
            {
                if (cm.Item1.Kind != "Floor") continue;
                // Each ring joint is looked up by name in m.Joints. It points at the registered
                // instance (floor mesh or frame mesh), or is null when that joint was never
                // registered, so EdgeMesh can hold null entries.
                var ring = cm.Item2.Select(j => m.Joints.TryGetValue(j.Name, out var jj) ? jj : null).ToArray();
                (cm.Item1.EdgeMesh ?? (cm.Item1.EdgeMesh = new List<Joint[]>())).Add(ring);
            }
            if (ncm > 0) m.Notes.Add("floor mesh: " + ncm + " ETABS mesh joints of plate slabs added (they get stiffness only with --shells)");
            // A slab with no mesh has no analysis element in ETABS: its load and
            // its mass are left out of the analysis, so it stays out of ours too.
            if (objA.Rows.Count > 0)
            {
                // Applies only when element rows exist at all; an export without them leaves
                // NotMeshed unset on every floor.
                var meshed = new HashSet<string>(cmesh.Select(x => x.Item1.Name));
                foreach (var a in m.Areas.Where(x => x.Kind == "Floor" && x.Prop != null && !meshed.Contains(x.Name)))
                {
                    a.NotMeshed = true;
                    m.Notes.Add("floor " + a.Label + " (" + a.Story + ") has no ETABS analysis element (Check meshing): its load and mass are left out as in ETABS");
                }
            }
            var diaA = tb["Area Assignments - Diaphragms"];
            foreach (var r in diaA.Rows)
            {
                if (!seenA.TryGetValue(diaA.S(r, "UniqueName"), out var ar)) continue;
                string dia = diaA.S(r, "Diaphragm");
                // A blank or "None" diaphragm leaves the area without one.
                if (dia.Length > 0 && !dia.Equals("None", StringComparison.OrdinalIgnoreCase)) ar.Diaphragm = dia;
            }
            // pier labels
            var pierT = tb["Area Assignments - Pier Labels"];
            foreach (var r in pierT.Rows)
                if (seenA.TryGetValue(pierT.S(r, "UniqueName"), out var parp)) parp.Pier = pierT.S(r, "Pier Name");
            // per-wall auto mesh options
            var wmesh = tb["Area Assignments - Wall Auto Mesh Options"];
            foreach (var r in wmesh.Rows)
            {
                if (!seenA.TryGetValue(wmesh.S(r, "UniqueName"), out var par)) continue;
                // AddRestraints is true when the table has no such column.
                par.MeshOption = wmesh.S(r, "Mesh Option"); par.AddRestraints = !wmesh.Has("Add Restraints") || wmesh.B(r, "Add Restraints");
            }
            var wmTbl = tb["Analysis Options - Automatic Rectangular Mesh Options for Walls"];
            // A single wall mesh size for the model, taken from the first row only.
            if (wmTbl.Rows.Count > 0) m.WallMeshMax = wmTbl.D(wmTbl.Rows[0], "Maximum Mesh Size", 0);
            var arTbl = tb["Area Assignments - Local Axes"];
            foreach (var r in arTbl.Rows)
                if (seenA.TryGetValue(arTbl.S(r, "UniqueName"), out var ar2)) ar2.Angle = arTbl.D(r, "Angle", 0);
            var arMod = tb["Area Assignments - Stiffness Modifiers"];
            foreach (var r in arMod.Rows)
            {
                if (!seenA.TryGetValue(arMod.S(r, "UniqueName"), out var a)) continue;
                string[] keys = { "f11 Modifier", "f22 Modifier", "f12 Modifier",
                    "m11 Modifier", "m22 Modifier", "m12 Modifier", "v13 Modifier", "v23 Modifier", "Mass Modifier", "Weight Modifier" };
                // Replaces the area's modifier array with ten values in the AreaProp.Mod slot
                // order.
                a.Mod = keys.Select(k => arMod.D(r, k, 1.0)).ToArray();
            }
            var unif = tb["Area Load Assignments - Uniform"];
            foreach (var r in unif.Rows)
            {
                if (!seenA.TryGetValue(unif.S(r, "UniqueName"), out var ar)) continue;
                string dir = unif.S(r, "Direction");
                double load = unif.D(r, "Load", 0);
                // Downward loads are stored as positive: Gravity values go in unchanged and Global
                // Z values are negated, so Z = −2 and Gravity = 2 give the same entry. Local-3 is
                // kept only on walls, as NormalLoads; every other direction is noted and dropped.
                if (dir.Equals("Gravity", StringComparison.OrdinalIgnoreCase))
                    ar.Loads.Add(new KeyValuePair<string, double>(unif.S(r, "Load Pattern"), load));
                else if (dir.Equals("Z", StringComparison.OrdinalIgnoreCase) || dir.Equals("Global Z", StringComparison.OrdinalIgnoreCase))
                    ar.Loads.Add(new KeyValuePair<string, double>(unif.S(r, "Load Pattern"), -load));
                else if (dir.Equals("Local-3", StringComparison.OrdinalIgnoreCase) && ar.Kind == "Wall")
                    ar.NormalLoads.Add(new KeyValuePair<string, double>(unif.S(r, "Load Pattern"), load));
                else m.Notes.Add("area load direction " + dir + " ignored on " + ar.Name);
            }
            var setDef = new Dictionary<string, List<KeyValuePair<string, double>>>(StringComparer.OrdinalIgnoreCase);
            var sdUni = tb["Shell Uniform Load Sets"];
            foreach (var r in sdUni.FilledRows("Name"))
            {
                string nm = sdUni.S(r, "Name");
                // Load sets are grouped by name, case-insensitively, and each row adds one
                // pattern/value pair to its set.
                if (!setDef.TryGetValue(nm, out var lst)) setDef[nm] = lst = new List<KeyValuePair<string, double>>();
                lst.Add(new KeyValuePair<string, double>(sdUni.S(r, "Load Pattern"), sdUni.D(r, "Load Value", 0)));
            }
            var sdAssign = tb["Area Load Assignments - Uniform Load Sets"];
            foreach (var r in sdAssign.Rows)
            {
                string nm = sdAssign.S(r, "UniqueName");
                // An assignment copies every entry of the named set into the area's Loads and
                // records the set name; assignments to unknown areas or sets are skipped.
                if (seenA.TryGetValue(nm, out var ar) && setDef.TryGetValue(sdAssign.S(r, "Load Set"), out var lst))
                { ar.Loads.AddRange(lst); ar.LoadSets.Add(sdAssign.S(r, "Load Set")); }
            }

            // ---------------- load patterns and cases ---------------------
            var lpTbl = tb["Load Pattern Definitions"];
            foreach (var r in lpTbl.Rows)
            {
                // A repeated pattern name overwrites the earlier multiplier and type.
                m.SelfWeight[lpTbl.S(r, "Name")] = lpTbl.D(r, "Self Weight Multiplier", 0);
                m.PatternType[lpTbl.S(r, "Name")] = lpTbl.S(r, "Type");
            }
            // Auto seismic patterns with user coefficients; other codes are reported as unsupported.
            var seisT = tb["Load Pattern Definitions - Auto Seismic - User Coefficient"];
            foreach (var r in seisT.Rows)
            {
                var a = new AutoSeismic { Pattern = seisT.S(r, "Name"), EccRatio = seisT.D(r, "Ecc Ratio", 0),
                    C = seisT.D(r, "C", 0), K = seisT.D(r, "K", 0),
                    TopStory = seisT.S(r, "Top Story"), BottomStory = seisT.S(r, "Bottom Story") };
                bool xd = seisT.B(r, "X Dir?"), xp = seisT.B(r, "X Dir Plus Ecc?"), xm = seisT.B(r, "X Dir Minus Ecc?");
                bool yd = seisT.B(r, "Y Dir?"), yp = seisT.B(r, "Y Dir Plus Ecc?"), ym = seisT.B(r, "Y Dir Minus Ecc?");
                // cnt counts the ticked direction flags, and more than one marks MultiDir. Dir and
                // EccSign come from the first ticked flag in the order X, X+ecc, X−ecc, Y, Y+ecc,
                // Y−ecc (Dir 0 for X and 1 for Y; EccSign 0, +1 or −1).
                int cnt = (xd ? 1 : 0) + (xp ? 1 : 0) + (xm ? 1 : 0) + (yd ? 1 : 0) + (yp ? 1 : 0) + (ym ? 1 : 0);
                a.MultiDir = cnt > 1;
                if (xd) { a.Dir = 0; a.EccSign = 0; }
                else if (xp) { a.Dir = 0; a.EccSign = +1; }
                else if (xm) { a.Dir = 0; a.EccSign = -1; }
                else if (yd) { a.Dir = 1; a.EccSign = 0; }
                else if (yp) { a.Dir = 1; a.EccSign = +1; }
                else if (ym) { a.Dir = 1; a.EccSign = -1; }
                // When X and Y flags are both set, a pattern whose name contains Y but no X is
                // switched to Y. E.g. "EQY" with X Dir and Y Dir ticked ends with Dir 1, while
                // "EQXY" stays 0.
                if (a.MultiDir && (xd || xp || xm) && (yd || yp || ym)
                    && a.Pattern.IndexOf("Y", StringComparison.OrdinalIgnoreCase) >= 0
                    && a.Pattern.IndexOf("X", StringComparison.OrdinalIgnoreCase) < 0) a.Dir = 1;
                m.Seismic.Add(a);
            }
            // These code-based auto-seismic tables are not converted; any rows only produce a
            // note.
            foreach (var bad in new[] { "Load Pattern Definitions - Auto Seismic - IBC 2006",
                                        "Load Pattern Definitions - Auto Seismic - ASCE 7-16",
                                        "Load Pattern Definitions - Auto Seismic - Iranian 2800" })
                if (tb[bad].Rows.Count > 0) m.Notes.Add(bad + " is NOT supported");

            var lcTbl = tb["Load Case Definitions - Linear Static"];
            foreach (var r in lcTbl.FilledRows("Name", "Stiffness Type"))
            {
                string nm = lcTbl.S(r, "Name");
                // A case is created on its first row, and only that row sets PDelta; later rows
                // with the same name only add loads.
                if (!m.Cases.TryGetValue(nm, out var lc)) m.Cases[nm] = lc = new LoadCase { Name = nm, Type = "Linear Static", PDelta = lcTbl.S(r, "Stiffness Type").StartsWith("P-Delta") };
                // Rows with a non-blank load type other than "Load" are noted and skipped; a blank
                // load type is treated as a load.
                if (!lcTbl.S(r, "Load Type").Equals("Load", StringComparison.OrdinalIgnoreCase) && lcTbl.S(r, "Load Type").Length > 0)
                    m.Notes.Add("case " + nm + ": load type " + lcTbl.S(r, "Load Type") + " ignored");
                else
                    lc.Loads.Add(new KeyValuePair<string, double>(lcTbl.S(r, "Load Name"), lcTbl.D(r, "Load SF", 1.0)));
            }
            var mdTbl = tb["Modal Case Definitions - Eigen"];
            // Each modal row replaces any case of the same name, including a linear static one;
            // MaxModes is truncated to an int.
            foreach (var r in mdTbl.Rows)
                m.Cases[mdTbl.S(r, "Name")] = new LoadCase { Name = mdTbl.S(r, "Name"), Type = "Modal - Eigen",
                    MaxModes = (int)mdTbl.D(r, "Max Modes", 12), PDelta = mdTbl.S(r, "Stiffness Type").StartsWith("P-Delta") };
            // Ritz vectors from modal load cases
            var ritzT = tb["Modal Case Definitions - Ritz"];
            {
                LoadCase curR = null;
                foreach (var r in ritzT.Rows)
                {
                    string nm = ritzT.S(r, "Name");
                    // Ritz rows are grouped: a non-blank name that differs from the current case
                    // starts a new case, and blank-name rows continue the current one. Rows before
                    // any named row are skipped.
                    if (nm.Length > 0 && (curR == null || curR.Name != nm))
                        m.Cases[nm] = curR = new LoadCase { Name = nm, Type = "Modal - Eigen", Ritz = true,
                            MaxModes = (int)ritzT.D(r, "Max Modes", 12), PDelta = ritzT.S(r, "Stiffness Type").StartsWith("P-Delta") };
                    if (curR == null) continue;
                    string ltype = ritzT.S(r, "Load Type"), lname = ritzT.S(r, "Load Name");
                    if (lname.Length == 0) continue;
                    bool acc = ltype.StartsWith("Acc", StringComparison.OrdinalIgnoreCase);
                    // An acceleration load named "Accel UX" becomes "Accel:UX"; other loads become
                    // "Load:" plus the name.
                    if (acc && lname.StartsWith("Accel ", StringComparison.OrdinalIgnoreCase)) lname = lname.Substring(6).Trim();
                    curR.RitzLoads.Add((acc ? "Accel:" : "Load:") + lname);
                    // Max Cycles keeps the largest value seen across the case's rows.
                    if (ritzT.Has("Max Cycles")) curR.RitzMaxCycles = Math.Max(curR.RitzMaxCycles, (int)ritzT.D(r, "Max Cycles", 0));
                }
            }
            var rsT = tb["Load Case Definitions - Response Spectrum"];
            foreach (var r in rsT.FilledRows("Name", "Modal Case", "Modal Combo Method", "Directional Combo Type", "Eccentricity Ratio"))
            {
                string nm = rsT.S(r, "Name");
                if (!m.Cases.TryGetValue(nm, out var lc))
                    m.Cases[nm] = lc = new LoadCase { Name = nm, Type = "Response Spectrum",
                        ModalCase = rsT.S(r, "Modal Case"), ModalCombo = rsT.S(r, "Modal Combo Method"),
                        DirCombo = rsT.S(r, "Directional Combo Type"), EccRatio = rsT.D(r, "Eccentricity Ratio", 0) };
                string rlName = rsT.S(r, "Load Name");
                // U1 maps to direction 0, U2 to 1, and every other name, including a blank one, to
                // 2.
                lc.RsLoads.Add(new RsLoad { Dir = rlName == "U1" ? 0 : (rlName == "U2" ? 1 : 2),
                    Function = rsT.S(r, "Function"), SF = rsT.D(r, "Trans Accel SF", 0) });
                if (Math.Abs(rsT.D(r, "Angle", 0)) > 1e-9) m.Notes.Add("RS case " + nm + " angle ignored");
                // rigid response: frequencies f1, f2 and the rigid combination
                if (rsT.S(r, "Modal Case").Length > 0 && rsT.B(r, "Rigid Response?"))
                {
                    // Rigid response is read only for rows that name a modal case.
                    lc.RigidF1 = rsT.D(r, "f1", 0);
                    lc.RigidF2 = rsT.D(r, "f2", 0);
                    if (rsT.S(r, "Rigid Combo").Length > 0) lc.RigidCombo = rsT.S(r, "Rigid Combo");
                    // the rigid part applies only when f2 > f1 > 0
                    lc.RigidResponse = lc.RigidF2 > lc.RigidF1 && lc.RigidF1 > 0;
                    if (!lc.RigidResponse) m.Notes.Add("RS case " + nm + ": rigid response with f1 = " + lc.RigidF1 + ", f2 = " + lc.RigidF2 + " (f2 ≤ f1): no rigid part, as ETABS");
                }
            }
            var damT = tb["Load Case Definitions - Damping - Modal"];
            // Damping is set only on cases already defined above; names without a case are
            // ignored.
            foreach (var r in damT.Rows)
                if (m.Cases.TryGetValue(damT.S(r, "Name"), out var lc))
                    lc.Damping = damT.D(r, "Constant Damping", 0.05);
            var spTbl = tb["Functions - Response Spectrum - User Defined"];
            // Spectrum points are appended in row order; no sorting is done here.
            foreach (var r in spTbl.FilledRows("Name"))
            {
                string nm = spTbl.S(r, "Name");
                if (!m.Spectra.TryGetValue(nm, out var sp)) m.Spectra[nm] = sp = new Spectrum { Name = nm };
                sp.T.Add(spTbl.D(r, "Period", 0));
                sp.V.Add(spTbl.D(r, "Value", 0));
            }
            var msTbl = tb["Mass Source Definition"];
            bool massSrcFound = false;
            foreach (var r in msTbl.Rows)
            {
                string nm = msTbl.S(r, "Name");
                // A row with a name and a filled Is Default starts a mass source block, and
                // massSrcFound then says whether that block is the default. Continuation rows add
                // patterns only while the current block is the default. E.g. MS1 (No) with DEAD,
                // then MS2 (Yes) with DEAD and LIVE, keeps only MS2's two patterns.
                if (nm.Length > 0 && msTbl.S(r, "Is Default").Length > 0)
                {
                    massSrcFound = msTbl.B(r, "Is Default");
                    if (massSrcFound) { m.MassFromSelf = msTbl.B(r, "Source Self Mass?"); m.MassFromAdded = msTbl.B(r, "Source Added Mass?"); }
                    if (massSrcFound && !msTbl.B(r, "Lump Mass?")) m.Notes.Add("mass not lumped at stories in ETABS");
                    if (massSrcFound && msTbl.B(r, "Include Vertical Mass?")) m.Notes.Add("vertical mass ignored");
                }
                if (massSrcFound && msTbl.S(r, "Load Pattern").Length > 0)
                    m.MassSource.Add(new KeyValuePair<string, double>(msTbl.S(r, "Load Pattern"), msTbl.D(r, "Multiplier", 1.0)));
            }
            var pdTbl = tb["P-Delta Option Definition"];
            foreach (var r in pdTbl.Rows)
            {
                if (pdTbl.S(r, "Automation Method").Length > 0)
                {
                    // Tolerance and method come from rows naming an automation method, and any row
                    // with a pattern adds that scaled pattern to m.PDelta.
                    m.PDeltaTol = pdTbl.D(r, "Convergence Tolearnce", 1e-3);
                    if (!pdTbl.S(r, "Automation Method").StartsWith("Iterative Based on Loads"))
                        m.Notes.Add("P-delta method '" + pdTbl.S(r, "Automation Method") + "' treated as iterative on loads");
                }
                if (pdTbl.S(r, "Load Pattern").Length > 0)
                    m.PDelta.Add(new KeyValuePair<string, double>(pdTbl.S(r, "Load Pattern"), pdTbl.D(r, "ScaleFactor", 1.0)));
            }

            // Frames without a section are removed only now, after assignments and loads were
            // attached, so m.Frames ends with sectioned frames. seenF still refers to them.
            foreach (var f in m.Frames.Where(f => f.Sec == null).ToList())
            {
                m.Notes.Add("frame " + f.Name + " without section skipped");
                m.Frames.Remove(f);
            }
            if (InWallBeamsNone)
            {
                // Beams inside a shear wall are read as null lines.
                // Default on; SOLVER_INWALL_NONE=0 reverts.
                var inWall = InWallBeams(m);
                // Moved frames leave m.Frames and join m.NullLines, keeping their loads and
                // properties.
                foreach (var f in inWall) { m.Frames.Remove(f); m.NullLines.Add(f); }
                if (inWall.Count > 0)
                    m.Notes.Add(inWall.Count + " beams inside shear walls read as null lines (section None): "
                        + string.Join(" ", inWall.Select(f => f.Label + "/" + f.Story).Take(12)) + (inWall.Count > 12 ? " …" : ""));
            }
            return m;
        }

        // Beams coincident with a shear wall in plan
        public static System.Collections.Generic.List<Frame> InWallBeams(StructuralModel m)
        {
            // Picks beams that lie along a shear wall in plan. Each wall becomes a plan segment
            // between its two farthest-apart corner points, together with its Z range. A level,
            // non-column frame is selected when the length it shares with parallel wall segments,
            // within 5° and 0.15 of the wall line, reaches half its length minus 0.05.
            var res = new System.Collections.Generic.List<Frame>();
            var bars = new System.Collections.Generic.List<double[]>();
            // Walls whose pier label starts with "RW" (after trimming, any case) are excluded, as
            // are walls with fewer than three points.
            foreach (var a in m.Areas.Where(a => a.Kind == "Wall" && a.Points.Count >= 3 && !(a.Pier ?? "").Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)))
            {
                Joint p0 = null, p1 = null; double best = -1;
                // Squared plan distance over all point pairs; the farthest pair defines the wall's
                // axis.
                foreach (var a2 in a.Points) foreach (var b2 in a.Points)
                { double d = (a2.X - b2.X) * (a2.X - b2.X) + (a2.Y - b2.Y) * (a2.Y - b2.Y); if (d > best) { best = d; p0 = a2; p1 = b2; } }
                // Walls shorter than 0.1 in plan (squared length below 0.01) have no usable axis
                // and are skipped.
                if (best < 0.01) continue;
                // Bar layout is x0, y0, x1, y1, lowest Z, highest Z.
                bars.Add(new[] { p0.X, p0.Y, p1.X, p1.Y, a.Points.Min(p => p.Z), a.Points.Max(p => p.Z) });
            }
            // cos 5° ≈ 0.9962; a frame more than 5° off the wall axis is not aligned with it.
            double cosTol = Math.Cos(5 * Math.PI / 180);
            // Only non-column frames whose ends differ in Z by less than 0.05 are tested; fz is
            // the elevation of I.
            foreach (var f in m.Frames.Where(x => !x.IsColumn && Math.Abs(x.I.Z - x.J.Z) < 0.05))
            {
                double fx = f.J.X - f.I.X, fy = f.J.Y - f.I.Y, fl = Math.Sqrt(fx * fx + fy * fy), fz = f.I.Z;
                if (fl < 1e-6) continue;
                double on = 0;
                foreach (var b in bars)
                {
                    // E.g. with a beam at 6.0, a wall from 3.0 to 6.0 qualifies, while a wall from
                    // 6.0 to 9.0 does not (bottom 6.0 ≥ 5.95).
                    if (b[5] < fz - 0.05 || b[4] >= fz - 0.05) continue;   // the wall spans the beam's level
                    double bx = b[2] - b[0], by = b[3] - b[1], bl = Math.Sqrt(bx * bx + by * by), ux = bx / bl, uy = by / bl;
                    // The absolute cosine of the plan angle is used, so a frame running opposite
                    // to the wall axis also counts.
                    if (Math.Abs((fx * bx + fy * by) / (fl * bl)) < cosTol) continue;
                    Func<double,double,double> dist = (px, py) => Math.Abs((px - b[0]) * uy - (py - b[1]) * ux);
                    // Both ends must lie within 0.15 of the infinite wall line, measured
                    // perpendicular to it through the unit axis (ux, uy).
                    if (dist(f.I.X, f.I.Y) > 0.15 || dist(f.J.X, f.J.Y) > 0.15) continue;
                    double s1 = (f.I.X - b[0]) * ux + (f.I.Y - b[1]) * uy, s2 = (f.J.X - b[0]) * ux + (f.J.Y - b[1]) * uy;
                    // s1 and s2 project the ends onto the wall axis, and the overlap is the part
                    // of [min, max] inside [0, bl]. E.g. bl 6 with s1 −1 and s2 3 gives 3 − 0 = 3;
                    // ends at 7 and 9 give max(0, 6 − 7) = 0.
                    on += Math.Max(0, Math.Min(bl, Math.Max(s1, s2)) - Math.Max(0, Math.Min(s1, s2)));
                }
                // Overlaps from several walls add up; e.g. a beam 4 long is selected once on ≥
                // 1.95.
                if (on >= 0.5 * fl - 0.05) res.Add(f);
            }
            return res;
        }
        // Discrete spring supports: spring properties joined to joints by name, with
        // the joint-spring API table as the fallback.
        private static void ReadSprings(Tables tb, StructuralModel m)
        {
            // With both the assignment and API tables empty the method returns at once, without a
            // note.
            var jas = tb["Joint Assignments - Springs"];
            var api = tb["Joint Springs API"];
            if (jas.Rows.Count == 0 && api.Rows.Count == 0) return;
            string[] dof = { "U1", "U2", "U3", "R1", "R2", "R3" };
            var defs = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // Definitions from the three property tables merge into one case-insensitive
            // dictionary, with a later row or table overwriting an earlier one of the same name.
            foreach (var tname in new[] { "Spring Property Definitions - Point Springs",
                                          "Point Spring Property Definitions",
                                          "Spring Property Definitions - Point Springs - User Specified" })
            {
                var pt = tb[tname];
                foreach (var r in pt.Rows)
                {
                    string nm = pt.S(r, "Name");
                    if (nm.Length == 0) continue;
                    string[] keys = { "UX", "UY", "UZ", "RX", "RY", "RZ" };
                    // Each of the six stiffnesses comes from its "Stiffness UX"-style column when
                    // the table has one, otherwise from the U1..R3 column.
                    defs[nm] = Enumerable.Range(0, 6).Select(i =>
                        pt.Has("Stiffness " + keys[i]) ? pt.D(r, "Stiffness " + keys[i], 0) : pt.D(r, dof[i], 0)).ToArray();
                    if (pt.Has("Stiffness Option") && !pt.S(r, "Stiffness Option").StartsWith("User", StringComparison.OrdinalIgnoreCase))
                        m.Notes.Add("point spring " + nm + ": stiffness option " + pt.S(r, "Stiffness Option") + " (soil profile / footing) — values read as given");
                }
            }
            var apiSpr = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in api.Rows)
            {
                // API springs are keyed by joint name. Coupled ones are noted because only the six
                // diagonal terms are read.
                apiSpr[api.S(r, "UniqueName")] = dof.Select(d => api.D(r, d, 0)).ToArray();
                if (api.B(r, "Coupled")) m.Notes.Add("joint " + api.S(r, "UniqueName") + ": coupled spring — only its diagonal is modelled");
            }
            int n = 0, unknown = 0;
            foreach (var r in jas.Rows)
            {
                if (!m.Joints.TryGetValue(jas.S(r, "UniqueName"), out var j)) continue;
                string sp = jas.S(r, "SpringProp");
                double[] val;
                // A named property wins; otherwise the API values for the same joint are used;
                // with neither, the joint is counted as unknown and gets no spring. Arrays are
                // cloned so joints never share a stiffness array.
                if (sp.Length > 0 && defs.TryGetValue(sp, out val)) j.Spring = (double[])val.Clone();
                else if (apiSpr.TryGetValue(j.Name, out val)) j.Spring = (double[])val.Clone();
                else { unknown++; continue; }
                n++;
            }
            // Joints listed only in the API table get their spring here; the null check keeps an
            // already assigned spring.
            foreach (var kv in apiSpr)   // API springs carry no SpringProp link — join them by joint
                if (m.Joints.TryGetValue(kv.Key, out var jj) && jj.Spring == null) { jj.Spring = (double[])kv.Value.Clone(); n++; }
            m.Notes.Add("joint springs: " + n + " joints" + (unknown > 0 ? "; " + unknown + " joints with a spring of unknown values (dump with the current etabsdump) NOT modelled" : ""));
        }

        private static double[] Direction(string d)
        {
            // The label is lower-cased. Gravity points to −Z, "Z" to +Z, and X and Y along their
            // axes. Anything else, including local axes, returns null, and the callers skip the
            // load.
            switch (d.ToLowerInvariant())
            {
                case "gravity": case "grav": return new[] { 0.0, 0.0, -1.0 };
                case "global z": case "z":   return new[] { 0.0, 0.0,  1.0 };
                case "global x": case "x":   return new[] { 1.0, 0.0,  0.0 };
                case "global y": case "y":   return new[] { 0.0, 1.0,  0.0 };
                default: return null;
            }
        }

        // ----------------------------------------------------------------
        // Plain .e2k text export: UNITS, STORY, MATERIAL, FRAMESECTION, POINT
        // and LINE entities, followed by point/line assigns, line loads,
        // load patterns and load cases.
        public static StructuralModel ReadE2k(string e2kPath)
        {
            // Reads the whole file into memory and parses it in one call.
            return ParseE2kText(System.IO.File.ReadAllText(e2kPath));
        }

        /// <summary>
        /// Works in two phases: a single pass over the lines, then building from stored records.
        /// Materials, sections, points and patterns use the UNITS in force at their own line, but
        /// line loads are scaled with the last UNITS read, since they are converted after the pass.
        /// Factors convert to kN and m.
        /// </summary>
        public static StructuralModel ParseE2kText(string text)
        {
            var m = new StructuralModel();
            // Blank text returns an empty model, with no stories.
            if (string.IsNullOrWhiteSpace(text)) return m;

            double fUnit = 1.0, lUnit = 1.0;
            var rawStories = new System.Collections.Generic.List<System.Tuple<string, double, double>>();
            var rawPoints = new System.Collections.Generic.Dictionary<string, System.Tuple<double, double>>(StringComparer.OrdinalIgnoreCase);
            // Per-story joints keyed "point@story", filled by StoryMap.
            var pointStories = new System.Collections.Generic.Dictionary<string, Joint>(StringComparer.OrdinalIgnoreCase);
            // Line name mapped to type, point I, point J and layer count.
            var lines = new System.Collections.Generic.Dictionary<string, System.Tuple<string, string, string, int>>(StringComparer.OrdinalIgnoreCase);
            var rawPointAssign = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            var rawLineAssign = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            var rawLineLoad = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            var rawPointLoad = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

            using (var reader = new System.IO.StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    // Comment lines (";") and section headers ("$") carry no data and are skipped.
                    if (line.StartsWith(";")) continue;
                    if (line.StartsWith("$")) { line.ToUpperInvariant(); continue; }
                    var tok = TokenizeE2kLine(line);
                    if (tok.Count == 0) continue;
                    string key = tok[0].ToUpperInvariant();

                    if (key == "UNITS" && tok.Count >= 3)
                    {
                        // Unrecognised unit names give a factor of 1.
                        fUnit = ForceToKN(tok[1]);
                        lUnit = LengthToM(tok[2]);
                        continue;
                    }

                    if (key == "STORY" && tok.Count >= 2)
                    {
                        string nm = tok[1];
                        double ht = GetE2kDouble(tok, "HEIGHT", 0);
                        // ELEV stays NaN when absent, so the story builder starts at 0 unless the
                        // lowest story gives one.
                        double el = GetE2kDouble(tok, "ELEV", double.NaN);
                        rawStories.Add(System.Tuple.Create(nm, ht, el));
                        continue;
                    }

                    if (key == "MATERIAL" && tok.Count >= 2)
                    {
                        string nm = tok[1];
                        Material mat;
                        if (!m.Materials.TryGetValue(nm, out mat)) { mat = new Material { Name = nm }; m.Materials[nm] = mat; }
                        // lenf2 scales E, G and the strengths, and dens3 scales WEIGHTPERVOLUME
                        // and MASS. E.g. kip and in give lenf2 = 4.448221615/0.0254² ≈ 6894.76, so
                        // E = 29000 becomes ≈ 1.9995e8.
                        double lenf2 = fUnit / (lUnit * lUnit);
                        double dens3 = fUnit / (lUnit * lUnit * lUnit);
                        string mt = GetE2kString(tok, "TYPE");
                        if (!string.IsNullOrEmpty(mt))
                        {
                            mat.Type = mt;
                            if (mt.Equals("Steel", StringComparison.OrdinalIgnoreCase)) mat.IsSteel = true;
                        }
                        double e = GetE2kDouble(tok, "E", -1); if (e > 0) mat.E = e * lenf2;
                        // U is looked up first, then NU. Only positive values are kept, so a zero
                        // or absent entry leaves the current value.
                        double nu = GetE2kDouble(tok, "U", GetE2kDouble(tok, "NU", -1)); if (nu > 0) mat.Nu = nu;
                        double g = GetE2kDouble(tok, "G", -1); if (g > 0) mat.G = g * lenf2;
                        double w = GetE2kDouble(tok, "WEIGHTPERVOLUME", -1); if (w > 0) mat.UnitWeight = w * dens3;
                        double ms = GetE2kDouble(tok, "MASS", -1); if (ms > 0) mat.UnitMass = ms * dens3;
                        // Any positive strength or R factor marks the material as steel, whatever
                        // its TYPE.
                        double fyy = GetE2kDouble(tok, "FY", -1); if (fyy > 0) { mat.Fy = fyy * lenf2; mat.IsSteel = true; }
                        double fuu = GetE2kDouble(tok, "FU", -1); if (fuu > 0) { mat.Fu = fuu * lenf2; mat.IsSteel = true; }
                        double fye = GetE2kDouble(tok, "FYE", -1); if (fye > 0) { mat.Fye = fye * lenf2; mat.IsSteel = true; }
                        double fue = GetE2kDouble(tok, "FUE", -1); if (fue > 0) { mat.Fue = fue * lenf2; mat.IsSteel = true; }
                        double ry = GetE2kDouble(tok, "RY", -1); if (ry > 0) { mat.Ry = ry; mat.IsSteel = true; }
                        double rt = GetE2kDouble(tok, "RT", -1); if (rt > 0) { mat.Rt = rt; mat.IsSteel = true; }
                        if (Material.LooksLikeSteelName(nm)) mat.IsSteel = true;
                        continue;
                    }

                    if (key == "FRAMESECTION" && tok.Count >= 2)
                    {
                        string nm = tok[1];
                        FrameSection fsec;
                        if (!m.Sections.TryGetValue(nm, out fsec)) { fsec = new FrameSection { Name = nm }; m.Sections[nm] = fsec; }
                        string mat = GetE2kString(tok, "MATERIAL");
                        if (!string.IsNullOrEmpty(mat)) fsec.Mat = mat;
                        string sh = GetE2kString(tok, "SHAPE");
                        if (!string.IsNullOrEmpty(sh)) fsec.Shape = sh;
                        // −1 marks absence. Depth falls back D → T3 → OD, width B → BF → T2, web
                        // TW → T, and spacing DIS → SPACING.
                        double dpth = GetE2kDouble(tok, "D", GetE2kDouble(tok, "T3", GetE2kDouble(tok, "OD", -1)));
                        double b2   = GetE2kDouble(tok, "B", GetE2kDouble(tok, "BF", GetE2kDouble(tok, "T2", -1)));
                        double tf   = GetE2kDouble(tok, "TF", -1);
                        double tw   = GetE2kDouble(tok, "TW", GetE2kDouble(tok, "T", -1));
                        double dis  = GetE2kDouble(tok, "DIS", GetE2kDouble(tok, "SPACING", -1));
                        if (dpth > 0) { fsec.d = dpth * lUnit; fsec.Depth = fsec.d; }
                        if (b2 > 0) { fsec.bf = b2 * lUnit; fsec.Width = fsec.bf; }
                        if (tf > 0) fsec.tf = tf * lUnit;
                        if (tw > 0) fsec.tw = tw * lUnit;
                        // Spacing is set for any non-negative value, so an explicit 0 is stored,
                        // unlike the other dimensions.
                        if (dis >= 0) fsec.Spacing = dis * lUnit;
                        double ar = GetE2kDouble(tok, "AREA", -1); if (ar > 0) fsec.A = ar * lUnit * lUnit;
                        double i3 = GetE2kDouble(tok, "I33", -1); if (i3 > 0) fsec.I33 = i3 * Math.Pow(lUnit, 4);
                        double i2 = GetE2kDouble(tok, "I22", -1); if (i2 > 0) fsec.I22 = i2 * Math.Pow(lUnit, 4);
                        double jj = GetE2kDouble(tok, "J", -1);   if (jj > 0) fsec.J = jj * Math.Pow(lUnit, 4);
                        continue;
                    }

                    if (key == "POINT" && tok.Count >= 4)
                    {
                        // Unparsable coordinates become 0 through ParseDouble, and a repeated
                        // point name replaces the earlier coordinates.
                        double bx = ParseDouble(tok[2]) * lUnit;
                        double by = ParseDouble(tok[3]) * lUnit;
                        // plan coordinates only; joints are created per story on first use
                        rawPoints[tok[1]] = System.Tuple.Create(bx, by);
                        continue;
                    }

                    if (key == "LINE" && tok.Count >= 5)
                    {
                        string nm = tok[1];
                        string ty = tok[2].ToUpperInvariant();
                        string pi = tok[3];
                        string pj = tok[4];
                        // The layer count is the sixth token, rounded, when present; otherwise it
                        // is 1 for columns and braces and 0 for every other type. It is the number
                        // of stories the line reaches below its assigned story.
                        int layer = (tok.Count >= 6) ? (int)Math.Round(ParseDouble(tok[5])) : ((ty == "COLUMN" || ty == "BRACE") ? 1 : 0);
                        lines[nm] = System.Tuple.Create(ty, pi, pj, layer);
                        continue;
                    }

                    // ---------------- assigns, loads, patterns, cases -------
                    if (key == "POINTASSIGN")
                    { rawPointAssign.Add(tok); continue; }
                    // Assign and load lines are only stored here. They are applied after every
                    // story, point and line is known, because they refer to them by name.
                    if (key == "LINEASSIGN")
                    { rawLineAssign.Add(tok); continue; }
                    if (key == "LINELOAD")
                    { rawLineLoad.Add(tok); continue; }
                    if (key == "POINTLOAD")
                    { rawPointLoad.Add(tok); continue; }
                    if (key == "LOADPATTERN" && tok.Count >= 2)
                    {
                        string nm = tok[1];
                        string tt = GetE2kString(tok, "TYPE"); if (!string.IsNullOrEmpty(tt)) m.PatternType[nm] = tt;
                        // SELFWEIGHT is stored for every pattern line, with 0 when absent.
                        m.SelfWeight[nm] = GetE2kDouble(tok, "SELFWEIGHT", 0);
                        continue;
                    }
                    if (key == "LOADCASE" && tok.Count >= 2)
                    {
                        string nm = tok[1];
                        LoadCase lc;
                        // Repeated LOADCASE lines for one name add their LOADPAT/SF pairs to the
                        // same case; SF defaults to 1.
                        if (!m.Cases.TryGetValue(nm, out lc)) { lc = new LoadCase { Name = nm, Type = "Linear Static" }; m.Cases[nm] = lc; }
                        string tt = GetE2kString(tok, "TYPE"); if (!string.IsNullOrEmpty(tt)) lc.Type = tt;
                        string pat = GetE2kString(tok, "LOADPAT");
                        if (!string.IsNullOrEmpty(pat)) lc.Loads.Add(new KeyValuePair<string, double>(pat, GetE2kDouble(tok, "SF", 1.0)));
                        continue;
                    }
                }
            }

            // ---------------- defaults and derived material values --------
            foreach (var mat in m.Materials.Values)
            {
                if (mat.IsSteel) Material.ApplySteelGradeDefaults(mat);
                else
                {
                    // For non-steel materials, a missing G is derived from E with Nu, or with 0.2
                    // when Nu is not positive; e.g. E = 30e6 with no Nu gives G = 12.5e6. A
                    // missing UnitMass is UnitWeight divided by Analysis.g.
                    if (mat.G <= 0 && mat.E > 0) mat.G = mat.E / (2 * (1 + (mat.Nu > 0 ? mat.Nu : 0.2)));
                    if (mat.UnitMass <= 0 && mat.UnitWeight > 0) mat.UnitMass = mat.UnitWeight / Analysis.g;
                }
            }

            foreach (var fsec in m.Sections.Values)
            {
                // Sections are steel when the shape or the material says so; non-steel sections
                // get geometry only when they have no area but a positive depth.
                bool steel = FrameSection.IsSteelShape(fsec.Shape) || (fsec.Mat != null && m.Materials.TryGetValue(fsec.Mat, out var secMat) && secMat.IsSteel);
                if (steel)
                {
                    fsec.IsSteel = true;
                    // Steel sections are computed from their dimensions if any of A, I33 or Z33 is
                    // not positive; otherwise only the derived values are filled.
                    if (fsec.A <= 0 || fsec.I33 <= 0 || fsec.Z33 <= 0) FrameSection.ComputeSteelProperties(fsec);
                    else fsec.FillDerivedProperties();
                }
                else if (fsec.A <= 0 && fsec.Depth > 0)
                {
                    // Width defaults to the depth, giving a square section.
                    double hh = fsec.Depth, ww = fsec.Width > 0 ? fsec.Width : hh;
                    // A shape containing "Circle" uses solid-circle values with the depth as
                    // diameter: A = πD²/4, I33 = I22 = πD⁴/64, J = 2·I33, and shear areas 0.9·A.
                    if ((fsec.Shape ?? "").IndexOf("Circle", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        fsec.A = Math.PI * hh * hh / 4;
                        fsec.I33 = fsec.I22 = Math.PI * Math.Pow(hh, 4) / 64;
                        fsec.J = 2 * fsec.I33;
                        fsec.As2 = fsec.As3 = 0.9 * fsec.A;
                    }
                    else
                    {
                        // a is the longer side and b the shorter. E.g. 0.3 wide by 0.6 deep gives
                        // A 0.18, I33 0.0054, I22 0.00135, shear areas 0.15 and J = 0.0162·(1/3 −
                        // 0.21·0.5·0.9948) ≈ 0.00371.
                        double a = Math.Max(ww, hh), b = Math.Min(ww, hh);
                        fsec.A  = ww * hh;
                        fsec.I33 = ww * hh * hh * hh / 12;
                        fsec.I22 = hh * ww * ww * ww / 12;
                        fsec.J = a * b * b * b * (1.0/3 - 0.21 * b / a * (1 - Math.Pow(b, 4) / (12 * Math.Pow(a, 4))));
                        fsec.As2 = 5.0 / 6 * ww * hh;
                        fsec.As3 = 5.0 / 6 * ww * hh;
                    }
                }
            }

            // ---------------- stories -------------------------------------
            if (rawStories.Count == 0)
            {
                // With no STORY lines, a two-level model is used: Base at 0 and Story1 at 3.2.
                m.Stories.Add(new Story { Name = "Base", Elev = 0, Height = 0, Index = 0 });
                m.Stories.Add(new Story { Name = "Story1", Elev = 3.2, Height = 3.2, Index = 1 });
            }
            else
            {
                var ordered = rawStories.AsEnumerable().Reverse().ToList();
                // ETABS lists the roof story first, so walk from the base upwards.
                double baseElev = !double.IsNaN(ordered[0].Item3) ? ordered[0].Item3 * lUnit : 0.0;
                // The lowest story is the base when it is named "Base" or has zero height;
                // otherwise a separate Base is inserted at baseElev. E.g. STORY S2 HEIGHT 3, STORY
                // S1 HEIGHT 4, STORY Base ELEV 0 give Base 0, S1 4 and S2 7.
                bool explicitBase = ordered[0].Item1.Equals("Base", StringComparison.OrdinalIgnoreCase) || Math.Abs(ordered[0].Item2) < 1e-9;
                if (!explicitBase) m.Stories.Add(new Story { Name = "Base", Elev = baseElev, Height = 0, Index = 0 });
                for (int i = 0; i < ordered.Count; i++)
                {
                    double ht = ordered[i].Item2 * lUnit;
                    // Each story's Index equals its position in m.Stories, which the layer
                    // arithmetic for frames relies on.
                    if (i == 0 && explicitBase) m.Stories.Add(new Story { Name = ordered[i].Item1, Elev = baseElev, Height = 0, Index = 0 });
                    else { baseElev += ht; m.Stories.Add(new Story { Name = ordered[i].Item1, Elev = baseElev, Height = ht, Index = m.Stories.Count }); }
                }
            }

            // ---------------- joints --------------------------------------
            Func<string, Story, Joint> StoryMap = (ptName, st) =>
            {
                // Joints are created on demand, for the first assign that needs a point at a
                // story, with the point's plan coordinates and the story elevation; an unknown
                // point gives null.
                string key = ptName + "@" + st.Name;
                if (pointStories.TryGetValue(key, out var jj)) return jj;
                if (!rawPoints.TryGetValue(ptName, out var xy)) return null;
                jj = new Joint { Name = key, Story = st.Name, X = xy.Item1, Y = xy.Item2, Z = st.Elev, Index = m.JointList.Count };
                pointStories[key] = jj;
                m.Joints[jj.Name] = jj;
                m.JointList.Add(jj);
                return jj;
            };

            var frameBy = new System.Collections.Generic.Dictionary<string, Frame>(StringComparer.OrdinalIgnoreCase);

            // ---------------- frames from LINEASSIGN ----------------------
            // The assigned story is the upper end of the frame; the layer count
            // gives the story of its lower end.
            foreach (var tok in rawLineAssign)
            {
                if (tok.Count < 3) continue;
                string lineName = tok[1];
                string story = tok[2];
                var ln = m.StoryOf(story);
                if (ln == null) continue;
                if (!lines.TryGetValue(lineName, out var ti)) continue;

                // Frames are keyed "line@story", so a LINE assigned on several stories yields one
                // frame per story. Later LINEASSIGNs for the same key only update section, angle
                // and releases.
                string fkey = lineName + "@" + ln.Name;
                if (!frameBy.TryGetValue(fkey, out var fr))
                {
                    // The lower end sits layer-count stories below the assigned story, clamped at
                    // the base. E.g. a column at story Index 3 with layer 1 runs from story 2 (I)
                    // to story 3 (J); a beam with layer 0 has both ends on story 3.
                    int li = Math.Max(0, ln.Index - ti.Item4);
                    Story botS = m.Stories[li], topS = ln;
                    var jI = StoryMap(ti.Item2, botS);
                    var jJ = StoryMap(ti.Item3, topS);
                    // If either end point is unknown, no frame is created and the assign is
                    // dropped.
                    if (jI == null || jJ == null) continue;
                    fr = new Frame { Name = fkey, Label = lineName, Story = ln.Name, I = jI, J = jJ,
                        IsColumn = ti.Item1 == "COLUMN", IsBrace = ti.Item1 == "BRACE" };
                    frameBy[fkey] = fr;
                    m.Frames.Add(fr);
                }
                string sec = GetE2kString(tok, "SECTION");
                // An unknown section name leaves Sec as it was; frames still without a section are
                // removed at the end.
                if (!string.IsNullOrEmpty(sec) && m.Sections.TryGetValue(sec, out var fsec)) fr.Sec = fsec;
                double ang = GetE2kDouble(tok, "ANG", double.NaN);
                if (!double.IsNaN(ang)) fr.Angle = ang;
                string rel = GetE2kString(tok, "RELEASE");
                if (!string.IsNullOrEmpty(rel)) ApplyReleaseString(fr, rel);
                // Besides RELEASE, every token from the fourth onward is tried as a bare release
                // token; tokens that are not release names have no effect.
                for (int k = 3; k < tok.Count; k++) ApplyReleaseToken(fr, tok[k]);
            }

            // ---------------- joint restraints from POINTASSIGN -----------
            foreach (var tok in rawPointAssign)
            {
                if (tok.Count < 3) continue;
                string pt = tok[1];
                string story = tok[2];
                var ln = m.StoryOf(story);
                if (ln == null) continue;
                var j = StoryMap(pt, ln);
                if (j == null) continue;
                // GetE2kString returns only the next token, so several restraints must be quoted
                // or joined by commas or semicolons, e.g. RESTRAINT "UX UY UZ" or UX,UY,UZ. Flags
                // are only ever set, never cleared.
                string rst = GetE2kString(tok, "RESTRAINT");
                if (!string.IsNullOrEmpty(rst))
                {
                    foreach (var t in rst.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string u = t.ToUpperInvariant();
                        switch (u)
                        {
                            case "UX": j.Restraint[0] = true; break;
                            case "UY": j.Restraint[1] = true; break;
                            case "UZ": j.Restraint[2] = true; break;
                            case "RX": j.Restraint[3] = true; break;
                            case "RY": j.Restraint[4] = true; break;
                            case "RZ": j.Restraint[5] = true; break;
                            case "FIXED": for (int k2 = 0; k2 < 6; k2++) j.Restraint[k2] = true; break;
                            case "PINNED": j.Restraint[0] = j.Restraint[1] = j.Restraint[2] = true; break;
                        }
                    }
                }
                string dia = GetE2kString(tok, "DIAPHRAGM");
                if (!string.IsNullOrEmpty(dia)) j.Diaphragm = dia;
            }

            // ---------------- distributed loads from LINELOAD -------------
            double fScale = fUnit / lUnit;
            // fScale converts force per length using the units in force at the end of the file;
            // e.g. kip and ft give 4.448221615/0.3048 ≈ 14.594.
            foreach (var tok in rawLineLoad)
            {
                if (tok.Count < 3) continue;
                string lineName = tok[1];
                string story = tok[2];
                // The frame is looked up by line name and the story as written, matching the key
                // built from LINEASSIGN.
                if (!frameBy.TryGetValue(lineName + "@" + story, out var fr)) continue;
                string ty = GetE2kString(tok, "TYPE").ToUpperInvariant();
                string pat = GetE2kString(tok, "LC");
                if (string.IsNullOrEmpty(pat)) pat = GetE2kString(tok, "LOADPAT");
                string dirs = GetE2kString(tok, "DIR");
                double[] dir = Direction(string.IsNullOrEmpty(dirs) ? "GRAV" : dirs);
                // A load with no pattern (LC, then LOADPAT) or with an unmapped DIR is skipped
                // without a note; DIR defaults to gravity.
                if (dir == null || string.IsNullOrEmpty(pat)) continue;
                double f0 = GetE2kDouble(tok, "FVAL", 0.0);
                if (ty == "UNIFF" || ty == "TRAPF")
                {
                    double len = fr.Length;
                    // UNIFF and TRAPF take relative distances RDISTA/RDISTB (default 0 and 1, the
                    // whole span) times fr.Length, and FVALA/FVALB default to FVAL.
                    double a0 = GetE2kDouble(tok, "RDISTA", 0.0), b0 = GetE2kDouble(tok, "RDISTB", 1.0);
                    double fa = GetE2kDouble(tok, "FVALA", f0) * fScale, fb = GetE2kDouble(tok, "FVALB", f0) * fScale;
                    fr.Loads.Add(new SpanLoad { Pattern = pat, Kind = 0, Dir = dir, A = a0 * len, B = b0 * len, Fa = fa, Fb = fb });
                }
                else if (ty == "POINTF")
                {
                    double len = fr.Length;
                    double r0 = GetE2kDouble(tok, "RDIST", -1.0);
                    // A POINTF position is RDIST times the length when RDIST is given; otherwise
                    // it is DIST in file units converted by lUnit, defaulting to mid-span.
                    double dd = r0 >= 0 ? r0 * len : GetE2kDouble(tok, "DIST", 0.5 * len / lUnit) * lUnit;
                    fr.Loads.Add(new SpanLoad { Pattern = pat, Kind = LoadKind.Point, Dir = dir, A = dd, Fa = f0 * fUnit });
                }
            }

            // Frames without a section assignment cannot be modelled.
            foreach (var fr in m.Frames.Where(f => f.Sec == null).ToList())
            {
                m.Notes.Add("frame " + fr.Name + " without section skipped");
                m.Frames.Remove(fr);
            }
            return m;
        }

        // Applies a list of release tokens separated by spaces, commas, semicolons or bars.
        public static void ApplyReleaseString(Frame f, string relStr)
        {
            // A null frame or a blank string does nothing.
            if (f == null || string.IsNullOrWhiteSpace(relStr)) return;
            foreach (var t in relStr.Split(new[] { ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                ApplyReleaseToken(f, t);
        }

        public static void ApplyReleaseToken(Frame f, string token)
        {
            if (f == null || string.IsNullOrWhiteSpace(token)) return;
            // Tokens are trimmed and upper-cased, so "m3i" also works. Slots 0..5 are P, V2, V3,
            // T, M2, M3 at each end, and PIN/PINNED release M2 and M3 at both ends. Unknown tokens
            // are ignored, and flags are never cleared.
            string normalized = token.Trim().ToUpperInvariant();
            switch (normalized)
            {
                case "PI":  f.RelI[0] = true; break;
                case "V2I": f.RelI[1] = true; break;
                case "V3I": f.RelI[2] = true; break;
                case "TI":  f.RelI[3] = true; break;
                case "M2I": f.RelI[4] = true; break;
                case "M3I": f.RelI[5] = true; break;
                case "PJ":  f.RelJ[0] = true; break;
                case "V2J": f.RelJ[1] = true; break;
                case "V3J": f.RelJ[2] = true; break;
                case "TJ":  f.RelJ[3] = true; break;
                case "M2J": f.RelJ[4] = true; break;
                case "M3J": f.RelJ[5] = true; break;
                case "PIN": case "PINNED":
                    f.RelI[4] = f.RelI[5] = f.RelJ[4] = f.RelJ[5] = true;
                    break;
            }
        }

        // ------------- helpers for the text .e2k reader ----------------------
        private static System.Collections.Generic.List<string> TokenizeE2kLine(string line)
        {
            // Splits on whitespace outside double quotes. Quotes toggle the mode and are dropped,
            // so LINE "B 1" BEAM gives LINE, B 1, BEAM. An empty quoted string produces no token.
            var res = new System.Collections.Generic.List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQ = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { inQ = !inQ; continue; }
                if (char.IsWhiteSpace(c) && !inQ)
                {
                    if (sb.Length > 0) { res.Add(sb.ToString()); sb.Clear(); }
                    continue;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) res.Add(sb.ToString());
            return res;
        }

        private static string GetE2kString(System.Collections.Generic.List<string> tok, string key)
        {
            // Returns the token after the first case-insensitive match of key, or "" when key is
            // absent or is the last token.
            for (int i = 0; i + 1 < tok.Count; i++)
                if (tok[i].Equals(key, StringComparison.OrdinalIgnoreCase)) return tok[i + 1];
            return "";
        }

        private static double GetE2kDouble(System.Collections.Generic.List<string> tok, string key, double dflt)
        {
            // A key whose next token does not parse with the invariant culture is passed over and
            // the search goes on; dflt is returned only when no occurrence parses.
            for (int i = 0; i + 1 < tok.Count; i++)
            {
                double v;
                if (tok[i].Equals(key, StringComparison.OrdinalIgnoreCase) &&
                    double.TryParse(tok[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            return dflt;
        }

        private static double ParseDouble(string s)
        {
            // Unparsable text yields 0 rather than failing.
            double v;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)) return 0;
            return v;
        }

        // Unit conversion factors to kN and m
        private static double ForceToKN(string u)
        {
            // Matching ignores case and surrounding spaces; a null or unknown name gives 1, the
            // same as kN.
            switch ((u ?? "").Trim().ToUpperInvariant())
            {
                case "KN":  return 1.0;
                case "N":   return 1e-3;
                case "TON": case "TONF": return Analysis.g;
                case "KG":  case "KGF":  return 9.80665e-3;
                case "KIP": return 4.448221615;
                case "LB":  case "LBF":  return 4.448221615e-3;
                default: return 1.0;
            }
        }

        private static double LengthToM(string u)
        {
            // Matching ignores case and surrounding spaces; a null or unknown name gives 1, the
            // same as metres.
            switch ((u ?? "").Trim().ToUpperInvariant())
            {
                case "M":  return 1.0;
                case "MM": return 1e-3;
                case "CM": return 1e-2;
                case "IN": return 0.0254;
                case "FT": return 0.3048;
                default:   return 1.0;
            }
        }
        // If set, beams lying inside a shear wall in plan are modelled as
        // null lines; SOLVER_INWALL_NONE=0 turns this off.
        public static bool InWallBeamsNone = System.Environment.GetEnvironmentVariable("SOLVER_INWALL_NONE") != "0";
    }
}
