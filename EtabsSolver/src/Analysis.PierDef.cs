using System.Collections.Generic;

namespace EtabsSolver
{
    public partial class Analysis
    {
        public partial class PierDef
        {
            public List<ShellElement> Els = new List<ShellElement>();   // the pier's wall panels
            public HashSet<Joint> Bot = new HashSet<Joint>(), Top = new HashSet<Joint>();   // joints at the bottom and top
        }
    }
}
