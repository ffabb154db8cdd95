// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// the helper that starts the program, the program object and cSapModel, which opens a model
// folder (File.OpenFile), holds the present units and the lock, and runs the analysis.
using System;
using System.IO;

namespace ETABSv1
{
    public interface cHelper
    {
        cOAPI CreateObjectProgID(string progID);
    }

    public class Helper : cHelper
    {
        public cOAPI CreateObjectProgID(string progID)
        {
            if (progID != "CSI.ETABS.API.ETABSObject") throw new ArgumentException("no program registered as " + progID);
            return new cOAPI();
        }
    }

    public class cOAPI
    {
        public cSapModel SapModel { get; private set; }
        public int ApplicationStart() { SapModel = new cSapModel(); return 0; }
        public int ApplicationExit(bool FileSave) { SapModel = null; return 0; }
    }

    public class cSapModel
    {
        internal ModelFolder Model;
        eUnits _units = eUnits.kN_m_C;

        public cSapModel()
        {
            File = new cFile(this); Analyze = new cAnalyze(this);
            FrameObj = new cFrameObj(this); PointObj = new cPointObj(this); AreaObj = new cAreaObj(this);
            PropFrame = new cPropFrame(this); PropMaterial = new cPropMaterial(this);
            LoadPatterns = new cLoadPatterns(this); LoadCases = new cLoadCases(this); RespCombo = new cCombo(this);
            Results = new cAnalysisResults(this); DatabaseTables = new cDatabaseTables(this);
            DesignConcrete = new cDesignConcrete(this); Story = new cStory(this);
        }

        public cFile File { get; private set; }
        public cAnalyze Analyze { get; private set; }
        public cFrameObj FrameObj { get; private set; }
        public cPointObj PointObj { get; private set; }
        public cAreaObj AreaObj { get; private set; }
        public cPropFrame PropFrame { get; private set; }
        public cPropMaterial PropMaterial { get; private set; }
        public cLoadPatterns LoadPatterns { get; private set; }
        public cLoadCases LoadCases { get; private set; }
        public cCombo RespCombo { get; private set; }
        public cAnalysisResults Results { get; private set; }
        public cDatabaseTables DatabaseTables { get; private set; }
        public cDesignConcrete DesignConcrete { get; private set; }
        public cStory Story { get; private set; }

        public eUnits GetPresentUnits() { return _units; }
        public int SetPresentUnits(eUnits Units)
        {
            if (!Enum.IsDefined(typeof(eUnits), Units)) return 1;
            _units = Units;
            return 0;
        }

        /// <summary>kN to the present force unit.</summary>
        internal double Force { get { return _units == eUnits.N_mm_C ? 1000.0 : 1.0; } }
        /// <summary>m to the present length unit.</summary>
        internal double Length { get { return _units == eUnits.N_mm_C ? 1000.0 : 1.0; } }
        /// <summary>kN/m2 to the present stress unit.</summary>
        internal double Stress { get { return Force / (Length * Length); } }

        public bool GetModelIsLocked() { return Model != null && Model.Locked; }
        public int SetModelIsLocked(bool Locked)
        {
            if (Model == null) return 1;
            Model.Locked = Locked;
            return 0;
        }

        public int GetVersion(ref string Version, ref double MyVersionNumber)
        {
            // The stand-in's own version, not a program's.
            Version = "stand-in 1.0";
            MyVersionNumber = 1.0;
            return 0;
        }

        internal ModelFolder Open { get { if (Model == null) throw new InvalidOperationException("no model is open"); return Model; } }
    }

    public class cFile
    {
        readonly cSapModel _sap;
        internal cFile(cSapModel sap) { _sap = sap; }

        /// <summary>Opens a model folder (stubs/model's layout) or a file inside one.</summary>
        public int OpenFile(string FileName)
        {
            if (string.IsNullOrWhiteSpace(FileName) || !(Directory.Exists(FileName) || System.IO.File.Exists(FileName))) return 1;
            _sap.Model = new ModelFolder(FileName);
            return 0;
        }
    }

    public class cAnalyze
    {
        readonly cSapModel _sap;
        internal cAnalyze(cSapModel sap) { _sap = sap; }

        /// <summary>The analysis: the model locks and its results tables, the folder's, are there.</summary>
        public int RunAnalysis()
        {
            if (_sap.Model == null) return 1;
            _sap.Model.Locked = true;
            return 0;
        }
    }
}
