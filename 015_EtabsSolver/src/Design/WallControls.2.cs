using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design {
    public partial class WallControls {
        // the wall design combos: those of "Shear Wall Design Load Combination Data" when it has
        // rows, else the concrete frame design combos
        List<string> WallCombos() {
            var wt = T["Shear Wall Design Load Combination Data"];
            if (wt.Rows.Count == 0) return new List<string>(Cb.Design);
            string nameCol = new[] { "Combo Name", "ComboName", "Combo" }.FirstOrDefault(wt.Has), typeCol = new[] { "Combo Type", "ComboType" }.FirstOrDefault(wt.Has);
            var list = new List<string>();
            foreach (var r in wt.FilledRows(typeCol ?? nameCol ?? "")) {
                string n = nameCol == null ? "" : wt.S(r, nameCol);
                // Only the strength combos design the walls.
                if (n.Length == 0 || typeCol != null && !wt.S(r, typeCol).StartsWith("Strength", StringComparison.OrdinalIgnoreCase)) continue;
                if (!list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
            }
            return list;
        }
    }
}
