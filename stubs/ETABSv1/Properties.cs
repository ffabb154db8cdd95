// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// frame sections and materials from the model's tables, in the present units; SetMaterial and
// SetOConcrete change the open model in memory, the other setters check their arguments.
using System;
using System.Linq;

namespace ETABSv1
{
    public class cPropFrame
    {
        readonly cSapModel _sap;
        internal cPropFrame(cSapModel sap) { _sap = sap; }
        FrameProp Find(string name) { return _sap.Open.FrameProps.FirstOrDefault(p => p.Name == name); }

        public int GetNameList(ref int NumberNames, ref string[] MyName, eFramePropType PropType = 0)
        {
            MyName = _sap.Open.FrameProps.Where(p => PropType == 0 || Type(p) == PropType).Select(p => p.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        static eFramePropType Type(FrameProp p)
        {
            if (p.Shape.EndsWith("Rectangular", StringComparison.OrdinalIgnoreCase)) return eFramePropType.Rectangular;
            if (p.Shape.EndsWith("Circle", StringComparison.OrdinalIgnoreCase)) return eFramePropType.Circle;
            return 0;
        }

        public int GetRectangle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref int Color, ref string Notes, ref string GUID)
        {
            var p = Find(Name);
            if (p == null || Type(p) != eFramePropType.Rectangular) return 1;
            // FileName, Color, Notes and GUID come back empty or 0 here, whatever the section
            // holds. ETABS returns the values stored with the property.
            FileName = ""; MatProp = p.Material; T3 = p.Depth * _sap.Length; T2 = p.Width * _sap.Length; Color = 0; Notes = ""; GUID = "";
            return 0;
        }

        public int GetCircle(string Name, ref string FileName, ref string MatProp, ref double T3, ref int Color, ref string Notes, ref string GUID)
        {
            var p = Find(Name);
            if (p == null || Type(p) != eFramePropType.Circle) return 1;
            // As in GetRectangle, the colour, notes and GUID are fixed blanks here rather than the
            // stored values ETABS returns.
            FileName = ""; MatProp = p.Material; T3 = p.Depth * _sap.Length; Color = 0; Notes = ""; GUID = "";
            return 0;
        }
    }

    public class cPropMaterial
    {
        readonly cSapModel _sap;
        internal cPropMaterial(cSapModel sap) { _sap = sap; }
        MaterialProp Find(string name) { return _sap.Open.Material(name); }

        public int GetNameList(ref int NumberNames, ref string[] MyName, eMatType MatType = 0)
        {
            MyName = _sap.Open.Materials.Where(m => MatType == 0 || m.Type == MatType).Select(m => m.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetOConcrete(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType,
            ref double StrainAtFc, ref double StrainUltimate, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0)
        {
            double finalSlope = 0;
            return GetOConcrete_1(Name, ref Fc, ref IsLightweight, ref FcsFactor, ref SSType, ref SSHysType, ref StrainAtFc, ref StrainUltimate,
                ref finalSlope, ref FrictionAngle, ref DilatationalAngle, Temp);
        }

        public int GetOConcrete_1(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType,
            ref double StrainAtFc, ref double StrainUltimate, ref double FinalSlope, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0)
        {
            var m = Find(Name);
            if (m == null || m.Type != eMatType.Concrete) return 1;
            // Temp is ignored here, and each material has one set of values. ETABS returns the
            // data at the given temperature, which must be defined for the material.
            Fc = m.Fc * _sap.Stress; IsLightweight = m.Lightweight; FcsFactor = m.FcsFactor; SSType = m.SSType; SSHysType = m.SSHysType;
            StrainAtFc = m.StrainAtFc; StrainUltimate = m.StrainUltimate; FinalSlope = m.FinalSlope;
            FrictionAngle = m.FrictionAngle; DilatationalAngle = m.DilatationalAngle;
            return 0;
        }

        /// <summary>Adds a material, or changes the type of one there is.</summary>
        public int SetMaterial(string Name, eMatType MatType, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            var m = Find(Name);
            if (m == null) _sap.Open.Materials.Add(m = new MaterialProp { Name = Name });
            // Color, Notes and GUID are ignored here, where ETABS stores them with the material.
            m.Type = MatType;
            return 0;
        }

        // The setters below check their arguments only: no call reads back what they set.
        public int SetMPIsotropic(string Name, double E, double U, double A, double Temp = 0)
        {
            return Find(Name) == null ? 1 : 0;
        }

        /// <summary>MyOption 1 sets the weight per unit volume, 2 the mass per unit volume.</summary>
        public int SetWeightAndMass(string Name, int MyOption, double Value, double Temp = 0)
        {
            return Find(Name) == null || (MyOption != 1 && MyOption != 2) ? 1 : 0;
        }

        public int SetOConcrete(string Name, double Fc, bool IsLightweight, double FcsFactor, int SSType, int SSHysType, double StrainAtFc,
            double StrainUltimate, double FrictionAngle = 0, double DilatationalAngle = 0, double Temp = 0)
        {
            var m = Find(Name);
            if (m == null || m.Type != eMatType.Concrete) return 1;
            // Temp is ignored here too, so the values replace the single set kept per material
            // rather than the data at one temperature, as ETABS would set it.
            m.Fc = Fc / _sap.Stress; m.Lightweight = IsLightweight; m.FcsFactor = FcsFactor; m.SSType = SSType; m.SSHysType = SSHysType;
            m.StrainAtFc = StrainAtFc; m.StrainUltimate = StrainUltimate; m.FrictionAngle = FrictionAngle; m.DilatationalAngle = DilatationalAngle;
            return 0;
        }

        public int SetORebar(string Name, double Fy, double Fu, double EFy, double EFu, int SSType, int SSHysType, double StrainAtHardening,
            double StrainUltimate, bool UseCaltransSSDefaults = false, double Temp = 0)
        {
            var m = Find(Name);
            return m == null || m.Type != eMatType.Rebar ? 1 : 0;
        }

        /// <summary>The mass source: element self mass, added mass, and the given load patterns with
        /// their factors; the patterns must be there.</summary>
        public int SetMassSource_1(ref bool IncludeElements, ref bool IncludeAddedMass, ref bool IncludeLoads, int NumberLoads, ref string[] LoadPat, ref double[] sf)
        {
            var m = _sap.Open;
            int n = IncludeLoads ? NumberLoads : 0;
            if (n > 0 && (LoadPat == null || sf == null || LoadPat.Length < n || sf.Length < n)) return 1;
            // Names compare as ETABS compares them, without regard to case ("DEAD" is the pattern "Dead").
            return n > 0 && LoadPat.Take(n).Any(p => !m.Patterns.Any(x => string.Equals(x.Name, p, StringComparison.OrdinalIgnoreCase))) ? 1 : 0;
        }
    }
}
