// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// load patterns, load cases and load combinations, from the model's tables; Add and Delete
// change the open model in memory, SetCaseList checks its names.
using System;
using System.Linq;

namespace ETABSv1
{
    public class cLoadPatterns
    {
        readonly cSapModel _sap;
        internal cLoadPatterns(cSapModel sap) { _sap = sap; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _sap.Open.Patterns.Select(p => p.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>A new pattern (an existing name is an error), with a linear static case of the
        /// same name when AddAnalysisCase.</summary>
        public int Add(string Name, eLoadPatternType MyType, double SelfWTMultiplier = 0, bool AddAnalysisCase = true)
        {
            var m = _sap.Open;
            if (string.IsNullOrWhiteSpace(Name) || m.Patterns.Any(p => p.Name == Name)) return 1;
            m.Patterns.Add(new LoadPattern { Name = Name });
            if (AddAnalysisCase && !m.Cases.Any(c => c.Name == Name))
                m.Cases.Add(new LoadCase { Name = Name, Type = eLoadCaseType.LinearStatic, DesignType = MyType });
            return 0;
        }
    }

    public class cLoadCases
    {
        readonly cSapModel _sap;
        internal cLoadCases(cSapModel sap) { _sap = sap; }

        /// <summary>The cases of one type, or all cases for type 0.</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eLoadCaseType CaseType = 0)
        {
            MyName = _sap.Open.Cases.Where(c => CaseType == 0 || c.Type == CaseType).Select(c => c.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetTypeOAPI_1(string Name, ref eLoadCaseType CaseType, ref int SubType, ref eLoadPatternType DesignType, ref int DesignTypeOption, ref int Auto)
        {
            var c = _sap.Open.Cases.FirstOrDefault(x => x.Name == Name);
            if (c == null) return 1;
            CaseType = c.Type; SubType = c.SubType; DesignType = c.DesignType;
            // 0: the design type follows the case's loads, as the model's tables give it
            DesignTypeOption = 0; Auto = 0;
            return 0;
        }
    }

    public class cCombo
    {
        readonly cSapModel _sap;
        internal cCombo(cSapModel sap) { _sap = sap; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _sap.Open.Combos.Select(c => c.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>A new, empty combination; ComboType 0 linear add, 1 envelope, 2 absolute add,
        /// 3 SRSS, 4 range add. A name in use is an error.</summary>
        public int Add(string Name, int ComboType)
        {
            var m = _sap.Open;
            if (string.IsNullOrWhiteSpace(Name) || ComboType < 0 || ComboType > 4 || m.Combos.Any(c => c.Name == Name)) return 1;
            m.Combos.Add(new Combo { Name = Name });
            return 0;
        }

        public int Delete(string Name)
        {
            return _sap.Open.Combos.RemoveAll(c => c.Name == Name) > 0 ? 0 : 1;
        }

        /// <summary>Checks that the combination and the case or combination to add to it are there;
        /// nothing reads a combination's items back.</summary>
        public int SetCaseList(string Name, ref eCNameType CNameType, string CName, double SF)
        {
            var m = _sap.Open;
            var c = m.Combos.FirstOrDefault(x => x.Name == Name);
            if (c == null) return 1;
            // Case names compare without regard to case, as in ETABS ("DEAD" is the case "Dead").
            bool known = CNameType == eCNameType.LoadCase ? m.Cases.Any(x => string.Equals(x.Name, CName, StringComparison.OrdinalIgnoreCase)) : m.Combos.Any(x => x.Name == CName && x.Name != Name);
            return known ? 0 : 1;
        }
    }
}
