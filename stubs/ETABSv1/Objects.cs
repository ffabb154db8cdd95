// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// frame, point and area objects and the stories, from the model's tables, lengths in the
// present units.
using System;
using System.Linq;

namespace ETABSv1
{
    public class cFrameObj
    {
        readonly cSapModel _sap;
        internal cFrameObj(cSapModel sap) { _sap = sap; }
        FrameObject Find(string name) { return _sap.Open.Frames.FirstOrDefault(f => f.Name == name); }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _sap.Open.Frames.Select(f => f.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetLabelFromName(string Name, ref string Label, ref string Story)
        {
            var f = Find(Name);
            if (f == null) return 1;
            Label = f.Label; Story = f.Story;
            return 0;
        }

        public int GetSection(string Name, ref string PropName, ref string SAuto)
        {
            var f = Find(Name);
            if (f == null) return 1;
            PropName = f.Section; SAuto = f.AutoSelect;
            return 0;
        }

        public int GetPoints(string Name, ref string Point1, ref string Point2)
        {
            var f = Find(Name);
            if (f == null) return 1;
            Point1 = f.PtI; Point2 = f.PtJ;
            return 0;
        }

        public int GetDesignOrientation(string Name, ref eFrameDesignOrientation DesignOrientation)
        {
            var f = Find(Name);
            if (f == null) return 1;
            DesignOrientation = f.Orientation;
            return 0;
        }

        public int GetModifiers(string Name, ref double[] Value)
        {
            var f = Find(Name);
            if (f == null) return 1;
            Value = (double[])f.Mods.Clone();
            return 0;
        }

        /// <summary>
        /// ItemType is ignored here and Name is always looked up as a single frame. ETABS, given
        /// Group or SelectedObjects, applies the modifiers to that group or to the selected objects
        /// instead.
        /// </summary>
        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            var f = Find(Name);
            if (f == null || Value == null || Value.Length < 8) return 1;
            f.Mods = Value.Take(8).ToArray();
            return 0;
        }
    }

    public class cPointObj
    {
        readonly cSapModel _sap;
        internal cPointObj(cSapModel sap) { _sap = sap; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _sap.Open.PointOrder.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetCoordCartesian(string Name, ref double X, ref double Y, ref double Z, string CSys = "Global")
        {
            double[] p;
            // Only the Global system is served here, and any other CSys returns 1. ETABS gives the
            // coordinates in the named coordinate system.
            if (CSys != "Global" || !_sap.Open.Points.TryGetValue(Name ?? "", out p)) return 1;
            X = p[0] * _sap.Length; Y = p[1] * _sap.Length; Z = p[2] * _sap.Length;
            return 0;
        }
    }

    public class cAreaObj
    {
        readonly cSapModel _sap;
        internal cAreaObj(cSapModel sap) { _sap = sap; }
        AreaObject Find(string name) { return _sap.Open.Areas.FirstOrDefault(a => a.Name == name); }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = _sap.Open.Areas.Select(a => a.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetDesignOrientation(string Name, ref eAreaDesignOrientation DesignOrientation)
        {
            var a = Find(Name);
            if (a == null) return 1;
            DesignOrientation = a.Orientation;
            return 0;
        }

        public int GetModifiers(string Name, ref double[] Value)
        {
            var a = Find(Name);
            if (a == null) return 1;
            Value = (double[])a.Mods.Clone();
            return 0;
        }

        /// <summary>
        /// As for frames, ItemType is ignored here, unlike ETABS.
        /// </summary>
        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            var a = Find(Name);
            if (a == null || Value == null || Value.Length < 10) return 1;
            a.Mods = Value.Take(10).ToArray();
            return 0;
        }
    }

    public class cStory
    {
        readonly cSapModel _sap;
        internal cStory(cSapModel sap) { _sap = sap; }

        /// <summary>The stories above the base, bottom up.</summary>
        public int GetStories_2(ref double BaseElevation, ref int NumberStories, ref string[] StoryNames, ref double[] StoryElevations,
            ref double[] StoryHeights, ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove,
            ref double[] SpliceHeight, ref int[] color)
        {
            var m = _sap.Open;
            double L = _sap.Length;
            BaseElevation = m.BaseElevation * L;
            NumberStories = m.Stories.Count;
            StoryNames = m.Stories.Select(s => s.Name).ToArray();
            StoryElevations = m.Stories.Select(s => s.Elevation * L).ToArray();
            StoryHeights = m.Stories.Select(s => s.Height * L).ToArray();
            IsMasterStory = m.Stories.Select(s => s.IsMaster).ToArray();
            SimilarToStory = m.Stories.Select(s => s.SimilarTo).ToArray();
            SpliceAbove = m.Stories.Select(s => s.SpliceAbove).ToArray();
            SpliceHeight = m.Stories.Select(s => s.SpliceHeight * L).ToArray();
            // Every story colour comes back as 0 here, where ETABS returns each story's display
            // colour.
            color = new int[NumberStories];
            return 0;
        }
    }
}
