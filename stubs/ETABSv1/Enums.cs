// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// the enumerations the India controls and Etabs.Sdk use, with the API's numbers.
namespace ETABSv1
{
    public enum eUnits { kN_m_C = 6, N_mm_C = 9 }

    public enum eItemType { Objects = 0 }

    public enum eLoadPatternType { Dead = 1, SuperDead = 2, Live = 3, Quake = 5, Wind = 6, Other = 8 }

    public enum eLoadCaseType { LinearStatic = 1, Modal = 3, ResponseSpectrum = 4 }

    public enum eFrameDesignOrientation { Column = 1, Beam = 2, Brace = 3, Other = 5 }

    public enum eAreaDesignOrientation { Wall = 1, Floor = 2, Null = 4, Other = 5 }

    public enum eMatType { Steel = 1, Concrete = 2, Rebar = 6 }

    public enum eCNameType { LoadCase = 0, LoadCombo = 1 }

    public enum eFramePropType { Rectangular = 8, Circle = 9 }
}
