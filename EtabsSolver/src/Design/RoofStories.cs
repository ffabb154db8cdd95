using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EtabsSolver.Design
{
    /// <summary>تشخیصِ تراز بام و خرپشته‌های بالای آن از روی مدلِ باز.
    /// سه نشانه با هم خوانده می‌شوند: نامِ تراز (ROOF یا «بام»)، بارِ بام یا برف روی دال‌های کف،
    /// و وزنِ تراز نسبت به ترازِ زیرینش. اگر هیچ‌یک نبود، بالاترین تراز بام گرفته می‌شود.
    ///
    /// ۲۸۰۰ ویرایش ۵، تبصرهٔ بندِ ۳-۹-۳ (رابطهٔ ۳-۱۳): خرپشته در توزیعِ برش همیشه طبقهٔ مستقل است.
    /// ۲۸۰۰ ویرایش ۴، تبصرهٔ بندِ ۳-۳-۶: خرپشته‌ای که وزنش >۲۵٪ وزنِ بامش باشد طبقهٔ مستقل است
    /// و در ارتفاعِ ساختمان می‌آید؛ سبک‌ترش بخشی از بام است.</summary>
    public class RoofStories
    {
        /// <summary>نسبتِ وزنی که خرپشته را طبقهٔ مستقل می‌کند.</summary>
        public const double PenthouseWeightShare = 0.25;

        /// <summary>حداکثر تعداد تراز بالای بام که خرپشته حساب می‌شود؛ بیش از این یعنی تشخیصِ بام
        /// باید وارسی شود.</summary>
        public const int MaxPenthouseLevels = 2;

        private const double RoofLoadedShare = 0.5;          // تراز بام‌بار است اگر دست‌کم نصفِ سطحِ کفش بارِ بام بخورد

        public bool Read;
        public string Problem;
        public string Roof;          //بامِ تشخیص‌داده‌شده
        public string Source;        //نام / بارِ بام / وزن / بالاترین تراز
        public List<Row> Rows = new List<Row>();
        public List<string> Penthouses = new List<string>();  //ترازهای بالای بام
        public string HeightTop;     //طبقه‌ای که ارتفاعِ ساختمان تا آن سنجیده می‌شود
        public string TopLevel;      //بالاترین تراز
        public double Height;         //ارتفاعِ ساختمان از تراز پایه تا HeightTop
        public int StoriesToRoof;     //شمارِ ترازها تا خودِ بام
        public int StoriesToHeightTop;//شمارِ ترازها تا HeightTop
        public List<string> Warnings = new List<string>();
        public List<string> Changes = new List<string>();

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>آغازِ هشدارهای Top Story؛ پس از اصلاحِ الگوها با همین آغاز حذف می‌شوند.</summary>
        private const string TopStoryWarningPrefix = "⚠ تبصرهٔ بندِ ۳-۹-۳ (رابطهٔ ۳-۱۳): خرپشته در توزیعِ برش همیشه طبقهٔ مستقل است، پس Top Story ِ الگوهای زلزله باید ";
        /// <summary>
        /// Both prefixes must stay the exact starts of the messages built in TopStoryWarnings,
        /// because NoteTopStoryFix removes those warnings by StartsWith.
        /// </summary>
        private const string TopStoryWarningPrefix4 = "⚠ تبصرهٔ بندِ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴: خرپشتهٔ بیش از ۲۵٪ ِ وزنِ بام طبقهٔ مستقل است و سبک‌تر بخشی از بام، پس Top Story ِ الگوهای زلزله باید ";

        public int Edition = 5;
        public bool IsEdition4 { get { return Edition == 4; } }

        /// <summary>خرپشته‌هایی که ۲۸۰۰ ویرایش ۴ طبقه نمی‌شمارد (سبک‌تر از ۲۵٪ ِ بام).</summary>
        public List<string> LightPenthouses = new List<string>();

        /// <summary>ترازهایی که طبقه شمرده می‌شوند.</summary>
        public List<string> CountedStories = new List<string>();

        /// <summary>Top Story ِ لازم برای الگوهای زلزله: آخرین طبقهٔ شمرده‌شده.</summary>
        public string SeismicTopStory;

        /// <summary>ترازِ پایه: ارتفاعِ طبقهٔ زیرِ BaseStory، وگرنه پایین‌ترین تراز.</summary>
        public static double TopOfBase(StructuralModel m, string baseStory)
        {
            Story b = string.IsNullOrEmpty(baseStory) ? null : m.StoryOf(baseStory);
            if (b != null)
            {
                // The base level is the story directly below BaseStory, using a 1e-6 tolerance on
                // elevation. If BaseStory is lowest, unknown or empty, the lowest elevation is
                // used.
                Story below = m.Stories.Where(x => x.Elev < b.Elev - 1e-6).OrderByDescending(x => x.Elev).FirstOrDefault();
                if (below != null) return below.Elev;
            }
            return m.Stories.Min(x => x.Elev);
        }

        /// <summary>نامی که ROOF یا «بام» دارد و PEN ندارد.</summary>
        private static bool LooksRoof(string name)
        {
            // A null name counts as empty. Matching is case-insensitive, and any name containing
            // PEN is rejected even if it also contains ROOF.
            string u = (name ?? "").ToUpperInvariant();
            return (u.Contains("ROOF") || u.Contains("بام")) && !u.Contains("PEN");
        }

        /// <summary>تراز بام و خرپشته‌ها را تعیین می‌کند.</summary>
        public static RoofStories Detect(StructuralModel m, Analysis an, Spec s)
        {
            RoofStories o = new RoofStories { Edition = s.Ed4 ? 4 : 5 };
            try
            {
                if (m.Stories.Count == 0) { o.Problem = "ترازِ طبقه‌ها خوانده نشد"; return o; }

                double baseZ = TopOfBase(m, s.BaseStory);
                // Only levels strictly above the base count; the base level itself gets no row.
                List<Story> levels = m.Stories.Where(x => x.Elev > baseZ + 1e-6).OrderBy(x => x.Elev).ToList();
                if (levels.Count == 0) { o.Problem = "ترازی بالای ترازِ پایه نیست"; return o; }

                foreach (Story t in levels)
                    o.Rows.Add(new Row { Story = t.Name, Elevation = t.Elev - baseZ });
                o.TopLevel = o.Rows.Last().Story;

                //جرمِ هر تراز: جرمِ گره‌های فعال در آن تراز
                bool haveMass = false;
                if (an != null && an.JMass != null)
                {
                    foreach (Row r in o.Rows)
                    {
                        double z = r.Elevation + baseZ;
                        // Joints are matched to a level by absolute elevation within 0.01, and
                        // only active joints add their mass.
                        r.Mass = m.JointList.Where(j => an.Active[j.Index] && Math.Abs(j.Z - z) < 0.01)
                           .Sum(j => an.JMass[j.Index]);
                        haveMass |= r.Mass > 0;
                    }
                }

                //الگوهای بارِ بام یا برف
                HashSet<string> roofPatterns = new HashSet<string>(
                    m.PatternType.Where(kv =>
                    {
                        string t = (kv.Value ?? "").ToLowerInvariant();
                        return t.Contains("roof") || t.Contains("snow");
                    }).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);

                //سطحِ هر کف و آیا رویش بارِ بام می‌آید
                Dictionary<string, Row> byStory = o.Rows.ToDictionary(r => r.Story, StringComparer.OrdinalIgnoreCase);
                Dictionary<string, double> roofArea = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (Area a in m.Areas.Where(x => x.Kind == "Floor" && x.Story != null))
                {
                    Row r;
                    // Floors on levels at or below the base have no row and are skipped.
                    if (!byStory.TryGetValue(a.Story, out r)) continue;
                    double A = PlanArea(a);
                    r.Area += A;
                    // A floor is roof-loaded when a load-set name looks like a roof, or when any
                    // roof or snow pattern puts a nonzero load on it. Base loads take the place of
                    // current loads when present.
                    bool roofLoaded = a.LoadSets.Any(LooksRoof)
                        || (a.BaseLoads ?? a.Loads).Any(l => roofPatterns.Contains(l.Key) && Math.Abs(l.Value) > 0);
                    if (roofLoaded) roofArea[a.Story] = (roofArea.TryGetValue(a.Story, out double x) ? x : 0) + A;
                }
                foreach (Row r in o.Rows)
                    r.RoofLoaded = r.Area > 0 && roofArea.TryGetValue(r.Story, out double ra)
                        && ra >= RoofLoadedShare * r.Area;

                // The roof is searched for only among the top three levels, or fewer when the
                // model has fewer levels; lower levels are never considered.
                int from = Math.Min(o.Rows.Count, 3);                       // بام فقط در سه ترازِ بالایی جست‌وجو می‌شود
                List<Row> top = o.Rows.Skip(o.Rows.Count - from).ToList();
                // The name signal takes the highest roof-named level in that window, while the
                // load signal takes the lowest roof-loaded one, so a roof-loaded slab above the
                // roof does not displace it.
                Row byName = top.LastOrDefault(r => LooksRoof(r.Story));
                string nameRoof = byName == null ? null : byName.Story;
                Row byLoad = top.FirstOrDefault(r => r.RoofLoaded);
                string loadRoof = byLoad == null ? null : byLoad.Story;

                //بام از روی وزن: بالاترین ترازی که وزنش دست‌کم ۲۵٪ ِ ترازِ زیرینش است
                string massRoof = null;
                // Scans downward from the top and stops at the first level weighing at least 25%
                // of the level below. Example: masses 400, 380, 60 t; 60 < 0.25×380 = 95 is
                // skipped, and 380 ≥ 100 makes that level the roof.
                if (haveMass)
                    for (int i = o.Rows.Count - 1; i >= o.Rows.Count - from && i >= 0; i--)
                    {
                        // The lowest level has no level below to compare with, so reaching it
                        // makes it the roof.
                        if (i == 0) { massRoof = o.Rows[0].Story; break; }     //ترازی زیرش نیست
                        Row below = o.Rows[i - 1];
                        if (below.Mass > 0 && o.Rows[i].Mass >= PenthouseWeightShare * below.Mass)
                        { massRoof = o.Rows[i].Story; break; }
                    }

                // Priority is name, then roof load, then mass, then the top level. A
                // lower-priority signal never overrides a higher one; it only warns below.
                if (nameRoof != null) { o.Roof = nameRoof; o.Source = "نامِ تراز"; }
                else if (loadRoof != null) { o.Roof = loadRoof; o.Source = "بارِ بام روی دال‌ها"; }
                else if (massRoof != null) { o.Roof = massRoof; o.Source = "وزن (≥ ۲۵٪ ِ ترازِ زیرین)"; }
                else
                {
                    o.Roof = o.TopLevel; o.Source = "بالاترین تراز (نشانهٔ دیگری نبود)";
                    o.Warnings.Add("⚠ بام از نام، بارِ بام یا وزن شناخته نشد؛ بالاترین تراز بام فرض شد.");
                }
                // The signal that chose the roof equals it and never warns; a missing signal stays
                // silent.
                foreach (Tuple<string, string> t in new[] { Tuple.Create("نام", nameRoof), Tuple.Create("بارِ بام", loadRoof), Tuple.Create("وزن", massRoof) })
                    if (t.Item2 != null && !string.Equals(t.Item2, o.Roof, StringComparison.OrdinalIgnoreCase))
                        o.Warnings.Add("⚠ نشانهٔ «" + t.Item1 + "» بام را " + t.Item2 + " نشان می‌دهد، ولی بام از «" + o.Source + "» " + o.Roof + " شد — وارسی شود.");

                int rIdx = o.Rows.FindIndex(r => string.Equals(r.Story, o.Roof, StringComparison.OrdinalIgnoreCase));
                Row roofRow = o.Rows[rIdx];
                roofRow.Role = "بام";
                o.StoriesToRoof = rIdx + 1;

                //خرپشتهٔ بالای بام فقط اگر وزنش >۲۵٪ وزنِ بام باشد در ارتفاعِ ساختمان می‌آید.
                o.HeightTop = roofRow.Story;                       //بام همواره در ارتفاع می‌آید
                // Every level above the roof is a penthouse. A penthouse counts in the height only
                // when its mass is strictly over 25% of the roof's. Example: with a 200 t roof, 50
                // t gives 0.25 and stays out, while 51 t counts.
                for (int i = rIdx + 1; i < o.Rows.Count; i++)
                {
                    Row pen = o.Rows[i];
                    pen.Role = "خرپشته";
                    o.Penthouses.Add(pen.Story);
                    if (haveMass && roofRow.Mass > 0)
                    {
                        pen.MassToRoof = pen.Mass / roofRow.Mass;
                        pen.InHeight = pen.MassToRoof > PenthouseWeightShare;
                    }
                    // The loop runs upward, so HeightTop ends at the highest heavy penthouse, even
                    // if a light one lies between it and the roof.
                    if (pen.InHeight) o.HeightTop = pen.Story;      //بالاترینِ خرپشته‌های مستقل
                }
                if (o.Penthouses.Count > MaxPenthouseLevels)
                    o.Warnings.Add("⚠ " + o.Penthouses.Count + " تراز بالای بام (" + o.Roof + ") است؛ خرپشته حداکثر " + MaxPenthouseLevels + " تراز است — تشخیصِ بام وارسی شود.");
                // Without mass, InHeight stays false for every penthouse, so H stops at the roof.
                if (!haveMass && o.Penthouses.Count > 0)
                    o.Warnings.Add("⚠ جرمِ طبقه‌ها در دست نبود؛ سهمِ وزنِ خرپشته از بام سنجیده نشد و H تا بام گرفته شد.");

                // HeightTop is always a row story, so this lookup cannot miss.
                Row topRow = byStory[o.HeightTop];
                o.Height = topRow.Elevation;
                o.StoriesToHeightTop = o.Rows.IndexOf(topRow) + 1;
                Classify(o, haveMass);

                FormWarnings(s, o);
                TopStoryWarnings(m, o);
                o.Read = true;
            }
            catch (Exception e)
            {
                // Any failure leaves Read false and the message in Problem. Rows and warnings
                // added before the failure remain.
                o.Problem = "تشخیصِ بام و خرپشته: " + e.Message;
            }
            return o;
        }

        /// <summary>ترازهایی که طبقه شمرده می‌شوند؛ در ویرایش ۴ خرپشتهٔ سبک (وزن ≤ ۲۵٪ ِ بام) جدا
        /// می‌شود و Top Story ِ الگوهای زلزله آخرین طبقهٔ شمرده‌شده است.</summary>
        public static void Classify(RoofStories o, bool haveMass)
        {
            o.LightPenthouses.Clear();
            o.CountedStories.Clear();
            foreach (Row r in o.Rows)
                (o.IsEdition4 && haveMass && r.Role == "خرپشته" && !r.InHeight ? o.LightPenthouses : o.CountedStories).Add(r.Story);
            // Falls back to the top level if nothing was counted.
            o.SeismicTopStory = o.CountedStories.Count > 0 ? o.CountedStories.Last() : o.TopLevel;
            if (!o.IsEdition4 || o.Penthouses.Count == 0) return;

            if (!haveMass)
                o.Warnings.Add("⚠ ۲۸۰۰ ویرایش ۴ (تبصرهٔ ۳-۳-۶): جرمِ طبقه‌ها در دست نبود؛ خرپشته ("
                    + string.Join("، ", o.Penthouses) + ") طبقهٔ مستقل گرفته شد (سمتِ اطمینان).");
            else if (o.LightPenthouses.Count > 0)
                o.Warnings.Add("⚠ ۲۸۰۰ ویرایش ۴ (تبصرهٔ ۳-۳-۶): خرپشتهٔ سبک ("
                    + string.Join("، ", o.LightPenthouses) + "، وزن ≤ ۲۵٪ ِ بام) بخشی از بام است: Top Story ِ الگوهای زلزله "
                    + o.SeismicTopStory + " است و وزنِ خرپشتهٔ سبک در W نیامده؛ در شمارشِ طبقه، دریفت، نرمی، پیچش، ρ و Aj طبقه حساب نمی‌شود.");
        }

        private static double PlanArea(Area a)
        {
            // Shoelace formula on plan X and Y only. The unit square (0,0),(1,0),(1,1),(0,1) sums
            // to 2, giving area 1. Abs makes vertex order irrelevant, and fewer than three points
            // give 0.
            double s = 0, n = a.Points.Count;
            for (int i = 0; i < n; i++)
            {
                Joint p = a.Points[i], q = a.Points[(i + 1) % (int)n];
                s += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(s) / 2;
        }

        /// <summary>ورودی‌های فرم را با تشخیص مقایسه می‌کند و فقط هشدار می‌دهد؛ ورودی عوض نمی‌شود.</summary>
        private static void FormWarnings(Spec s, RoofStories o)
        {
            HashSet<string> found = new HashSet<string>(o.Penthouses, StringComparer.OrdinalIgnoreCase);
            string foundStr = o.Penthouses.Count == 0 ? "بی‌خرپشته" : string.Join("، ", o.Penthouses);
            HashSet<string> listed = new HashSet<string>(s.IgnoreList(), StringComparer.OrdinalIgnoreCase);
            // Warns only when the form names an ignore story, at least one of the two lists is
            // non-empty, and the sets differ in any order.
            if (!string.IsNullOrWhiteSpace(s.IgnoreStory) && (listed.Count > 0 || found.Count > 0) && !listed.SetEquals(found))
                o.Warnings.Add("⚠ «طبقه ایگنور» ِ ورودی «" + s.IgnoreStory + "» است، ولی مدل خرپشته را " + foundStr + " نشان می‌دهد — مقدارِ ورودی عوض نشد.");
            // Differences up to 0.05 m are tolerated; a height of zero or less on the form is not
            // checked.
            if (s.BuildingHeight > 0 && Math.Abs(s.BuildingHeight - o.Height) > 0.05)
                o.Warnings.Add(string.Format(C,
                    "⚠ «ارتفاعِ ساختمان» ِ ورودی {0:0.00} m است (همین در Temp به کار رفت)، ولی طبقِ تعریفِ ۲۸۰۰ (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام) H = {1:0.00} m تا {2} است.", s.BuildingHeight, o.Height, o.HeightTop));
            if (o.IsEdition4)
            {
                // Edition 4 compares the form with the counted stories, while edition 5 compares
                // it with the levels up to the roof.
                if (s.FloorCount > 0 && s.FloorCount != o.CountedStories.Count)
                    o.Warnings.Add("⚠ «تعداد طبقات» ِ ورودی " + s.FloorCount + " است، ولی طبقِ ۲۸۰۰ ویرایش ۴ از ترازِ پایه تا " + o.SeismicTopStory + " " + o.CountedStories.Count + " طبقه است (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام طبقه است).");
            }
            else if (s.FloorCount > 0 && s.FloorCount != o.StoriesToRoof)
                o.Warnings.Add("⚠ «تعداد طبقات» ِ ورودی " + s.FloorCount + " است، ولی از ترازِ پایه تا بام (" + o.Roof + ") " + o.StoriesToRoof + " طبقه است" + (o.Penthouses.Count > 0 ? " (به‌اضافهٔ " + o.Penthouses.Count + " ترازِ خرپشته)" : "") + ".");
        }

        /// <summary>هشدار برای الگوهای زلزله‌ای که Top Story شان با ترازِ لازم نمی‌خواند.</summary>
        private static void TopStoryWarnings(StructuralModel m, RoofStories o)
        {
            // Under edition 5 the penthouse is always a story, so patterns must reach the top
            // level. Under edition 4 they must reach the last counted story. Patterns with no Top
            // Story are not checked.
            string want = o.IsEdition4 ? o.SeismicTopStory : o.TopLevel;
            List<string> off = m.Seismic.Where(a => !string.IsNullOrEmpty(a.TopStory) && !string.Equals(a.TopStory, want, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Pattern + " تا " + a.TopStory).ToList();
            if (off.Count > 0)
                o.Warnings.Add((o.IsEdition4 ? TopStoryWarningPrefix4 : TopStoryWarningPrefix) + want + " باشد؛ این‌ها " + (o.IsEdition4 ? "جای دیگری‌اند" : "پایین‌ترند") + ": " + string.Join("، ", off) + ".");
        }

        /// <summary>Top Story ِ الگوهای زلزله را به بالاترین تراز (در ویرایش ۴ به SeismicTopStory)
        /// می‌برد و فهرستِ تغییرها را برمی‌گرداند.</summary>
        public static List<string> FixTopStory(StructuralModel m, Spec s, RoofStories roof = null)
        {
            List<string> changed = new List<string>();
            double baseZ = TopOfBase(m, s.BaseStory);
            // The target is recomputed from the model, not taken from the roof result. Under
            // edition 4 it is replaced only when detection succeeded and the story name resolves;
            // otherwise the highest level above base is kept.
            Story top = m.Stories.Where(x => x.Elev > baseZ + 1e-6).OrderBy(x => x.Elev).LastOrDefault();
            //ویرایش ۴: تا آخرین طبقهٔ شمرده‌شده، نه تا خرپشتهٔ سبک
            if (s.Ed4 && roof != null && roof.Read && !string.IsNullOrEmpty(roof.SeismicTopStory))
                top = m.StoryOf(roof.SeismicTopStory) ?? top;
            // With no level above base, nothing is changed.
            if (top == null) return changed;
            foreach (AutoSeismic a in m.Seismic)
                if (!string.IsNullOrEmpty(a.TopStory) && !string.Equals(a.TopStory, top.Name, StringComparison.OrdinalIgnoreCase))
                {
                    changed.Add(a.Pattern + ": " + a.TopStory + " ← " + top.Name);
                    a.TopStory = top.Name;
                }
            return changed;
        }

        /// <summary>پس از اصلاحِ Top Story هشدارهای آن حذف و تغییر ثبت می‌شود.</summary>
        public void NoteTopStoryFix(List<string> changed)
        {
            if (changed == null || changed.Count == 0) return;
            // Warnings are removed only when something actually changed.
            Warnings.RemoveAll(w => w.StartsWith(TopStoryWarningPrefix) || w.StartsWith(TopStoryWarningPrefix4));
            if (IsEdition4)
                Changes.Add("✔ Top Story ِ الگوهای زلزله " + SeismicTopStory + " شد — تبصرهٔ بندِ ۳-۳-۶ ِ ۲۸۰۰ ویرایش ۴ (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام طبقهٔ مستقل): " + string.Join("، ", changed) + ".");
            else
                Changes.Add("✔ Top Story ِ الگوهای زلزله به بالاترین تراز (" + TopLevel + ") برده شد — تبصرهٔ بندِ ۳-۹-۳ ِ ۲۸۰۰ ویرایش ۵ (خرپشته در توزیعِ برش همیشه طبقهٔ مستقل): " + string.Join("، ", changed) + ".");
        }

        public string Summary()
        {
            if (!Read) return "🏠 بام و خرپشته: " + (Problem ?? "بررسی نشد");
            return "🏠 بام " + Roof + " (از " + Source + ")"
                + (Penthouses.Count > 0 ? "؛ خرپشته: " + string.Join("، ", Penthouses) : "؛ بی‌خرپشته")
                + string.Format(C, "؛ ارتفاعِ ساختمان H = {0:0.00} m تا {1}", Height, HeightTop)
                + (IsEdition4
                    ? "؛ " + CountedStories.Count + " طبقه تا " + SeismicTopStory + " (۲۸۰۰ ویرایش ۴: خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام در H می‌آید و طبقهٔ مستقل است"
                        + (LightPenthouses.Count > 0 ? "؛ " + string.Join("، ", LightPenthouses) + " بخشی از بام، بی دریفت و نرمی" : "") + ")."
                    : " (خرپشته فقط با وزنِ بیش از ۲۵٪ ِ بام در H می‌آید؛ در توزیعِ برش همیشه طبقهٔ مستقل؛ دریفتش هم کنترل می‌شود).");
        }

        public string Markdown()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(IsEdition4
                ? "### بام و خرپشته — تعریفِ ارتفاعِ ساختمان و تبصرهٔ بندِ ۳-۳-۶ (۲۸۰۰ ویرایش ۴)"
                : "### بام و خرپشته — تعریفِ ارتفاعِ ساختمان و تبصرهٔ رابطهٔ ۳-۱۳ (۲۸۰۰ ویرایش ۵)");
            sb.AppendLine();
            sb.AppendLine(Summary());
            if (Read)
            {
                sb.AppendLine();
                sb.AppendLine("| تراز | ارتفاع از پایه (m) | سطحِ کف (m²) | جرم (t) | بارِ بام | نقش | وزن ÷ بام | در H |");
                sb.AppendLine("|---|---|---|---|---|---|---|---|");
                // The table lists the top level first.
                for (int i = Rows.Count - 1; i >= 0; i--)
                {
                    Row r = Rows[i];
                    sb.AppendLine("| " + r.Story + " | " + r.Elevation.ToString("0.00", C)
                        + " | " + (r.Area > 0 ? r.Area.ToString("0.0", C) : "—")
                        + " | " + (r.Mass > 0 ? r.Mass.ToString("0.0", C) : "—")
                        + " | " + (r.RoofLoaded ? "دارد" : "—")
                        + " | " + (r.Role.Length == 0 ? "—" : r.Role)
                        + " | " + (double.IsNaN(r.MassToRoof) ? "—" : (r.MassToRoof * 100).ToString("0.0", C) + "٪")
                        + " | " + (r.Role == "خرپشته" ? (r.InHeight ? "می‌آید" : "نمی‌آید") : "—") + " |");
                }
            }
            foreach (string s in Changes) { sb.AppendLine(); sb.AppendLine(s); }
            foreach (string s in Warnings) { sb.AppendLine(); sb.AppendLine(s); }
            return sb.ToString();
        }

        public class Row
        {
            public string Story;
            public double Elevation;
            public double Mass;
            public double Area;
            public bool RoofLoaded;
            public bool InHeight;
            public string Role = "";
            public double MassToRoof = double.NaN;
        }
    }
}
