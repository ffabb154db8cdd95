// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// the database tables (the model folder's CSV files, each field in the present units by
// units.csv), the output selection, and concrete frame design.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETABSv1
{
    public class cDatabaseTables
    {
        readonly cSapModel _sap;
        internal cDatabaseTables(cSapModel sap) { _sap = sap; }

        /// <summary>The tables that have data now (results tables only after the analysis).</summary>
        public int GetAvailableTables(ref int NumberTables, ref string[] TableKey, ref string[] TableName, ref int[] ImportType)
        {
            if (_sap.Model == null) return 1;
            TableKey = _sap.Model.TableNames().ToArray();
            TableName = (string[])TableKey.Clone();
            // 0: not importable (the stand-in imports nothing)
            ImportType = new int[TableKey.Length];
            NumberTables = TableKey.Length;
            return 0;
        }

        /// <summary>A table's fields (all of them for an empty FieldKeyList) and its records row by
        /// row, numbers in the present units; 1 when the model lacks the table. Rows of load cases
        /// not selected for display are left out.</summary>
        public int GetTableForDisplayArray(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion,
            ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData)
        {
            var m = _sap.Model;
            if (m == null || string.IsNullOrWhiteSpace(TableKey)) return 1;
            var t = m.ReadTable(TableKey);
            if (t == null) return 1;
            var fields = (FieldKeyList == null || FieldKeyList.Length == 0 || (FieldKeyList.Length == 1 && FieldKeyList[0] == ""))
                ? t.Fields.Select(f => f.Trim()).ToArray()
                : FieldKeyList.Where(f => t.Has(f)).ToArray();
            var factors = fields.Select(f => ModelFolder.Factor(m.UnitsOf(TableKey, f), _sap.Force, _sap.Length)).ToArray();
            string caseCol = t.Has("OutputCase") ? "OutputCase" : t.Has("Output Case") ? "Output Case" : null;
            var hidden = HiddenCases(m);
            var data = new List<string>();
            int n = 0;
            foreach (var r in t.Rows)
            {
                if (caseCol != null && hidden.Contains(t.S(r, caseCol))) continue;
                for (int i = 0; i < fields.Length; i++)
                {
                    string s = t.S(r, fields[i]);
                    double v;
                    if (factors[i] != 1.0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        s = (v * factors[i]).ToString("G15", CultureInfo.InvariantCulture);
                    data.Add(s);
                }
                n++;
            }
            TableVersion = 1;
            FieldsKeysIncluded = fields;
            NumberRecords = n;
            TableData = data.ToArray();
            return 0;
        }

        static HashSet<string> HiddenCases(ModelFolder m)
        {
            var hidden = new HashSet<string>();
            if (m.CasesForDisplay == null) return hidden;
            foreach (var c in m.Cases)
                if (!m.CasesForDisplay.Contains(c.Name)) hidden.Add(c.Name);
            return hidden;
        }

        public int SetLoadCasesSelectedForDisplay(ref string[] LoadCaseList)
        {
            var m = _sap.Model;
            if (m == null || LoadCaseList == null) return 1;
            m.CasesForDisplay = LoadCaseList.ToArray();
            return 0;
        }
    }

    public class cAnalysisResults
    {
        internal cAnalysisResults(cSapModel sap) { Setup = new cAnalysisResultsSetup(sap); }
        public cAnalysisResultsSetup Setup { get; private set; }
    }

    public class cAnalysisResultsSetup
    {
        readonly cSapModel _sap;
        internal cAnalysisResultsSetup(cSapModel sap) { _sap = sap; }

        public int DeselectAllCasesAndCombosForOutput()
        {
            return _sap.Model == null ? 1 : 0;
        }

        public int SetComboSelectedForOutput(string Name, bool Selected = true)
        {
            // Results come from the model's tables as they are; the selection is only checked.
            return _sap.Open.Combos.Any(c => c.Name == Name) ? 0 : 1;
        }
    }

    public class cDesignConcrete
    {
        readonly cSapModel _sap;
        internal cDesignConcrete(cSapModel sap) { _sap = sap; }

        /// <summary>Design needs the analysis; its results are the design tables of the folder, as
        /// they are.</summary>
        public int StartDesign()
        {
            return _sap.GetModelIsLocked() ? 0 : 1;
        }

        public int GetCode(ref string CodeName)
        {
            if (_sap.Model == null) return 1;
            CodeName = _sap.Model.DesignCode;
            return 0;
        }

        public int SetCode(string CodeName)
        {
            if (_sap.Model == null || string.IsNullOrWhiteSpace(CodeName)) return 1;
            _sap.Model.DesignCode = CodeName.Trim();
            return 0;
        }
    }
}
