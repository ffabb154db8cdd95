using System.Collections.Generic;

namespace EtabsSolver.Design {
    public partial class WallControls {
        // the wall design combos: those of "Shear Wall Design Load Combination Data" when it has
        // rows, else the concrete frame design combos
        List<string> WallCombos() {
            var wt = T["Shear Wall Design Load Combination Data"];
            return wt.Rows.Count == 0 ? new List<string>(Cb.Design) : Combos.StrengthNames(wt);
        }
    }
}
