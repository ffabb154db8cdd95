/*
 * Holds the data of a structural model: stories, joints with restraints, springs and diaphragm
 * names, and materials in kN and metres. For steel, ApplySteelGradeDefaults picks yield strength,
 * ultimate strength and expected-strength factors from a grade name. It fills only values still
 * unset, so it works both on a material read from input and on the new one SteelPreset creates.
 */
using System;
using System.Linq;

namespace EtabsSolver
{
    public class Story { public string Name; public double Elev; public double Height; public int Index; }

    public class Joint
    {
        public string Name;
        public string Story;
        public double X, Y, Z;
        public bool[] Restraint = new bool[6];
        public double[] Spring;      // joint spring (distrib.) K1..K6, may be null
        public string Diaphragm;     // joint diaphragm assignment
        public int Index;
        public bool Restrained { get { return Restraint.Any(r => r); } }   // any restraint set
    }

    public class Material
    {
        public string Name, Type;
        public bool IsSteel;
        public double E, G, Nu;            // kN/m2
        public double UnitWeight, UnitMass; // kN/m3, t/m3
        /// <summary>
        /// Dividing kN/m2 by 1000 gives MPa; for example, E 2e8 becomes 200000.
        /// </summary>
        public double EMPa { get { return E / 1000.0; } }
        public double GMPa { get { return G / 1000.0; } }

        // Steel grade properties
        public double Fy;       // kN/m2
        public double Fu;       // kN/m2
        public double Fye;      // kN/m2
        public double Fue;      // kN/m2
        public double Ry = 1.0; // Fye/Fy
        public double Rt = 1.0; // Fue/Fu

        public double FyMPa { get { return Fy / 1000.0; } }
        public double FuMPa { get { return Fu / 1000.0; } }

        public static Material SteelPreset(string grade)
        {
            // A null grade names the material ST37, which then selects the ST37 values through
            // ApplySteelGradeDefaults.
            var m = new Material { Name = grade ?? "ST37", Type = "Steel", IsSteel = true, E = 2e8, Nu = 0.3, UnitWeight = 76.982, UnitMass = 7.85 };
            // This is the isotropic relation; with E 2e8 and Nu 0.3, G is about 7.69e7.
            m.G = m.E / (2.0 * (1.0 + m.Nu));
            ApplySteelGradeDefaults(m, grade);
            return m;
        }
        public static void ApplySteelGradeDefaults(Material m, string grade = null)
        {
            if (m == null) return;
            // The grade text, or the name when no grade is given, is upper-cased and stripped of
            // '-', '_' and spaces, so 's-355' matches S355. The first matching branch wins, and
            // unmatched names keep the ST37 values.
            string t = (grade ?? m.Name ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            double fy = 240000.0, fu = 370000.0, ry = 1.20, rt = 1.15;
            if (t.Contains("ST52") || t.Contains("S355") || t.Contains("A572")) { fy = 360000.0; fu = 520000.0; ry = 1.15; rt = 1.10; }
            else if (t.Contains("A992")) { fy = 345000.0; fu = 450000.0; ry = 1.10; rt = 1.10; }
            else if (t.Contains("A36")) { fy = 250000.0; fu = 400000.0; ry = 1.50; rt = 1.20; }
            else if (t.Contains("ST37") || t.Contains("S235")) { fy = 240000.0; fu = 370000.0; ry = 1.20; rt = 1.15; }
            else if (t.Contains("ST44") || t.Contains("S275")) { fy = 275000.0; fu = 430000.0; ry = 1.20; rt = 1.15; }
            m.IsSteel = true;
            if (string.IsNullOrEmpty(m.Type)) m.Type = "Steel";
            if (m.E <= 0) m.E = 2e8;
            if (m.Nu <= 0) m.Nu = 0.3;
            if (m.G <= 0) m.G = m.E / (2.0 * (1.0 + m.Nu));
            if (m.UnitWeight <= 0) m.UnitWeight = 76.982;
            if (m.UnitMass <= 0) m.UnitMass = 7.85;
            if (m.Fy <= 0) m.Fy = fy;
            if (m.Fu <= 0) m.Fu = fu;
            // Keep explicit expected strengths; fall back to the grade defaults.
            if (m.Fye > 0 && m.Fy > 0 && Math.Abs(m.Ry - 1.0) < 1e-9) m.Ry = m.Fye / m.Fy;
            else if (Math.Abs(m.Ry - 1.0) < 1e-9) m.Ry = ry;
            if (m.Fue > 0 && m.Fu > 0 && Math.Abs(m.Rt - 1.0) < 1e-9) m.Rt = m.Fue / m.Fu;
            else if (Math.Abs(m.Rt - 1.0) < 1e-9) m.Rt = rt;
            // Expected strengths are filled last; for ST52 with nothing set, Fye = 360000 * 1.15 =
            // 414000 and Fue = 520000 * 1.10 = 572000.
            if (m.Fye <= 0) m.Fye = m.Fy * m.Ry;
            if (m.Fue <= 0) m.Fue = m.Fu * m.Rt;
        }
        public static bool LooksLikeSteelName(string name)
        {
            // Matches substrings of the trimmed, upper-cased name; '-' and '_' are not removed
            // here, so only the hyphenated forms listed match.
            if (string.IsNullOrWhiteSpace(name)) return false;
            string t = name.Trim().ToUpperInvariant();
            return t.Contains("ST37") || t.Contains("ST-37") || t.Contains("ST52") || t.Contains("ST-52")
                || t.Contains("ST44") || t.Contains("S235") || t.Contains("S275") || t.Contains("S355")
                || t.Contains("A36") || t.Contains("A992") || t.Contains("A572") || t.Contains("STEEL");
        }
    }

}
