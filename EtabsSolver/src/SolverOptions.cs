namespace EtabsSolver
{
    /// <summary>
    /// Analysis switches. The defaults are what `run` uses without flags: P-delta, rigid zones,
    /// modifiers, lumping and transforms on, wall elements meshed, accidental torsion with sign +1.
    /// </summary>
    public class SolverOptions
    {
        public bool PDelta = true;                // --nopdelta
        public bool SelfWeightClear = true;       // beam self weight on the clear length; --swfull: full length
        public double EccSignX = 1, EccSignY = 1; // --eccx / --eccy: sign of the accidental torsion (0 removes it)
        public bool RigidZones = true;            // --rigid0
        public bool LumpToStories = true;         // --nolump
        public bool DiaphragmInterior = false;    // --diaphint: only joints strictly inside a floor join its diaphragm
        public bool ObjectMass = true;            // --elemmass
        public bool AreaMassToNodes = true;       // --pathmass
        public bool LumpToPoint = true;           // --nolumppoint
        public bool Modifiers = true;             // --nomod
        public bool MembraneFloorsRigid = false;  // --membrane
        public bool Transform = true;             // --notransform
        public bool Shells = false;               // --shells: walls and plate floors as shell elements
        public bool WallMesh = true;              // walls cut into their mesh (shell mode)
        public bool EdgeTies = true;              // joints on shell edges tied to the edge
    }
}
