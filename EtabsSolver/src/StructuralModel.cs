/*
 * Holds an in-memory structural model in plain mutable objects: section and area properties,
 * frames, areas, load cases, response spectra and seismic settings, all gathered in
 * StructuralModel's lists and dictionaries. Frames and areas hold direct references to Joint,
 * FrameSection and AreaProp objects. Name lookups for materials, sections, area properties, cases
 * and spectra ignore case. FrameSection fills in missing numbers in two ways:
 * ComputeSteelProperties overwrites the analysis and design properties from the steel plate
 * dimensions, while FillDerivedProperties only fills fields that are still zero or negative.
 */
using System;
using System.Collections.Generic;

namespace EtabsSolver
{
    // ---- frame sections ----
    public class FrameSection
    {
        public string Name;
        public string Mat;             // material name
        public string Shape;           // "General", "Rectangular", "Circle", I/Wide flange, ...
        public double[] Mod = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 }; // property modifiers
        public double A, J, I33, I22, As2, As3;   // analysis section properties
        public double Depth, Width;               // dims
        public bool IsSteel;         // has converted steel properties
        /// <summary>
        /// A value of zero means "not supplied". FillDerivedProperties and ComputeSteelProperties
        /// both test these fields with &lt;= 0.
        /// </summary>
        public double Z33, Z22, S33, S22, rx, ry, Cw, d, bf, tf, tw, Spacing, UnitWeightKgPerM;

        /// <summary>Fill engineering quantities that are common to analysis and
        /// section-design reporting even when an older model supplied only A/I/dims.
        /// Values already provided by the API/model are never overwritten.</summary>
        public void FillDerivedProperties(double densityKgPerM3 = 7850) {
            // Depth/d and Width/bf are copied in both directions, so whichever member of each pair
            // was set fills the other. When both members are set, both keep their given values.
            if (d <= 0 && Depth > 0) d = Depth;
            if (Depth <= 0 && d > 0) Depth = d;
            if (bf <= 0 && Width > 0) bf = Width;
            if (Width <= 0 && bf > 0) Width = bf;
            // Area must be positive to avoid division by zero. For example, I33 = 8e-5 with A =
            // 5e-3 gives rx = sqrt(0.016) ≈ 0.126. Unit weight is A times density, so A = 5e-3 m²
            // gives 39.25 kg/m at the default 7850 kg/m³.
            if (A > 0) {
                if (rx <= 0 && I33 > 0) rx = Math.Sqrt(I33 / A);
                if (ry <= 0 && I22 > 0) ry = Math.Sqrt(I22 / A);
                if (UnitWeightKgPerM <= 0 && IsSteel) UnitWeightKgPerM = A * densityKgPerM3;
            }
            if (S33 <= 0 && I33 > 0 && d > 0) S33 = 2 * I33 / d;
            if (S22 <= 0 && I22 > 0 && bf > 0) S22 = 2 * I22 / bf;
            // conservative shape factors, used only when no plastic modulus is supplied
            if (Z33 <= 0 && S33 > 0) Z33 = 1.12 * S33;
            if (Z22 <= 0 && S22 > 0) Z22 = 1.50 * S22;
        }

        /// <summary>
        /// Sets both d/Depth and bf/Width before computing. Unlike FillDerivedProperties,
        /// ComputeSteelProperties overwrites every section property it can compute.
        /// </summary>
        public static FrameSection CreateSteel(string name, string mat, string shape, double d, double bf, double tf, double tw, double spacing = 0.0) {
            var s = new FrameSection { Name=name, Mat=mat, Shape=NormalizeSteelShape(shape), IsSteel=true, d=d, bf=bf, tf=tf, tw=tw, Spacing=spacing, Depth=d, Width=bf };
            ComputeSteelProperties(s);
            return s;
        }

        /// <summary>
        /// Order matters: the double-channel test runs before the channel test, so "DOUBLE CHANNEL"
        /// does not become Channel. Underscores become spaces, so "Double_Channel" also matches.
        /// Null or blank input gives I/Wide Flange. Unrecognised text is returned trimmed, and
        /// ComputeSteelProperties then handles it in its I-section branch.
        /// </summary>
        public static string NormalizeSteelShape(string shape) {
            if (string.IsNullOrWhiteSpace(shape)) return "I/Wide Flange";
            string u = shape.Trim().ToUpperInvariant().Replace('_', ' ');
            if ((u.Contains("DOUBLE") && u.Contains("CHANNEL")) || u=="2C" || u=="2UNP" || u=="2UPN" || u=="DOUBLECHANNEL") return "DoubleChannel";
            if (u.Contains("CHANNEL") || u=="C" || u=="UNP" || u=="UPN" || u=="MC") return "Channel";
            if (u.Contains("BOX") || u.Contains("TUBE") || u.Contains("HSS") || u.Contains("RHS") || u.Contains("SHS")) return "Box/Tube";
            if (u.Contains("PIPE") || u.Contains("CHS") || u.Contains("CIRC")) return "Pipe";
            if (u.Contains("ANGLE") || u=="L") return "Angle";
            if (u.Contains("I/") || u.Contains("WIDE") || u.Contains("FLANGE") || u=="I" || u=="W" || u=="IPE" || u=="IPB" || u=="PG") return "I/Wide Flange";
            return shape.Trim();
        }

        /// <summary>
        /// CONCRETE is excluded first, so a name such as "Concrete Box" is not steel even though it
        /// contains BOX. Short codes count only on an exact match, while longer words count
        /// anywhere in the text.
        /// </summary>
        public static bool IsSteelShape(string shape) {
            if (string.IsNullOrWhiteSpace(shape)) return false;
            string u = shape.Trim().ToUpperInvariant();
            if (u.Contains("CONCRETE")) return false;
            return u.Contains("STEEL") || u.Contains("WIDE FLANGE") || u.Contains("I/") || u.Contains("BOX") || u.Contains("TUBE") || u.Contains("CHANNEL") || u.Contains("PIPE") || u.Contains("ANGLE") || u=="I" || u=="W" || u=="L" || u=="C" || u=="2C";
        }

        /// <summary>Compute analysis and basic design-code section quantities
        /// from the shape dimensions.</summary>
        public static void ComputeSteelProperties(FrameSection s) {
            // A null section is ignored. IsSteel and Shape are set before any branch can return
            // early, so they change even when the dimensions are too incomplete to compute
            // anything.
            if (s == null) return;
            s.IsSteel = true;
            string shape = NormalizeSteelShape(s.Shape);
            s.Shape = shape;
            double h = s.d > 0 ? s.d : s.Depth;
            double b = s.bf > 0 ? s.bf : s.Width;
            double tf = s.tf;
            double tw = s.tw;
            if (shape == "Pipe") {
                if (h <= 0) return;
                double t = tw > 0 ? tw : tf;
                // Thickness comes from tw, then tf. If neither is set, or the value reaches the
                // radius, it defaults to 5% of the diameter. For example, h = 0.2 gives t = 0.01,
                // inner = 0.18 and A ≈ 0.005969.
                if (t <= 0 || t >= h / 2) t = h * 0.05;
                double inner = Math.Max(0, h - 2*t);
                s.d = h; s.bf = h; s.tf = t; s.tw = t; s.Depth = h; s.Width = h;
                s.A = Math.PI*(h*h-inner*inner)/4.0;
                s.I33 = Math.PI*(Math.Pow(h,4)-Math.Pow(inner,4))/64.0;
                s.I22 = s.I33;
                s.S33 = 2*s.I33/h; s.S22 = s.S33;
                // Z is the plastic modulus of a hollow circle, (D³ − Di³)/6. For a circular
                // section J equals the polar moment 2I, and each shear area is half the gross
                // area.
                s.Z33 = (Math.Pow(h,3)-Math.Pow(inner,3))/6.0; s.Z22 = s.Z33;
                s.J = 2*s.I33; s.Cw = 0; s.As2 = 0.5*s.A; s.As3=0.5*s.A;
            } else if (shape == "Box/Tube") {
                if (h <= 0) return;
                // A missing width makes the section square, and a missing wall thickness copies
                // the other one. The inner sizes are clamped at zero, so walls that are too thick
                // give a solid rectangle.
                if (b <= 0) b = h;
                if (tf <= 0 && tw > 0) tf = tw;
                if (tw <= 0 && tf > 0) tw = tf;
                double hin = Math.Max(0, h-2*tf), bin = Math.Max(0, b-2*tw);
                s.d=h; s.bf=b; s.tf=tf; s.tw=tw; s.Depth=h; s.Width=b;
                s.A=b*h-bin*hin;
                s.I33=(b*Math.Pow(h,3)-bin*Math.Pow(hin,3))/12.0;
                s.I22=(h*Math.Pow(b,3)-hin*Math.Pow(bin,3))/12.0;
                s.S33=2*s.I33/h; s.S22=2*s.I22/b;
                s.Z33=(b*h*h-bin*hin*hin)/4.0; s.Z22=(h*b*b-hin*bin*bin)/4.0;
                // Bredt membrane torsion approximation for a closed rectangular tube
                double bMid=Math.Max(1e-6,b-tw), hMid=Math.Max(1e-6,h-tf), am=bMid*hMid;
                // J = 4Am²/∮ds/t taken on the wall mid-lines. For example, b = h = 0.2 with t =
                // 0.01 gives Am = 0.0361, ∮ds/t = 76 and J ≈ 6.86e-5. J is 0 when both thicknesses
                // are 0.
                s.J=(tw>0&&tf>0)?4*am*am/(2*bMid/tf+2*hMid/tw):0; s.Cw=0;
                // As2 counts both webs and As3 counts both flanges.
                s.As2=2*h*tw; s.As3=2*b*tf;
            } else if (shape == "Channel") {
                if (h <= 0 || b <= 0 || tf <= 0 || tw <= 0) return;
                double hw=Math.Max(0,h-2*tf);
                s.d=h; s.bf=b; s.tf=tf; s.tw=tw; s.Depth=h; s.Width=b;
                s.A=2*b*tf+hw*tw;
                // xc is the centroid's distance from the back face of the web, found by weighting
                // each plate's area by its own centroid.
                double xc=(hw*tw*(tw/2)+2*b*tf*(b/2))/s.A;
                s.I33=(b*Math.Pow(h,3)-(b-tw)*Math.Pow(hw,3))/12.0;
                // Minor-axis inertia of the web and both flanges, each moved to xc by the
                // parallel-axis rule. S22 on the next line divides by the farther fibre.
                s.I22=hw*Math.Pow(tw,3)/12.0+hw*tw*Math.Pow(xc-tw/2,2)+2*(tf*Math.Pow(b,3)/12.0+b*tf*Math.Pow(b/2-xc,2));
                s.S33=2*s.I33/h; s.S22=s.I22/Math.Max(xc,b-xc);
                s.Z33=b*tf*(h-tf)+tw*hw*hw*0.25;
                double halfArea=0.5*s.A;
                // The minor-axis plastic neutral axis is placed where it splits the area in half.
                // If half the area fits inside the h×tw web strip, the axis lies within the web;
                // otherwise it lies in the flange outstands beyond the web.
                if (halfArea<=h*tw){double zc=halfArea/h;s.Z22=h*zc*zc*0.5+h*(tw-zc)*(tw-zc)*0.5+2*(b-tw)*tf*((b+tw)*0.5-zc);}
                else {double zc=tw+(halfArea-h*tw)/(2*tf);s.Z22=h*tw*(zc-tw*0.5)+2*tf*(zc-tw)*(zc-tw)*0.5+2*tf*(b-zc)*(b-zc)*0.5;}
                // bbar is the distance between flange centrelines. J sums bt³/3 over the thin
                // plates, and Cw is a closed-form expression in b, tf, tw and bbar.
                double bbar=Math.Max(1e-6,h-tf);
                s.J=(2*b*Math.Pow(tf,3)+bbar*Math.Pow(tw,3))/3.0;
                s.Cw=tf*Math.Pow(b,3)*bbar*bbar/12.0*(3*b*tf+2*bbar*tw)/Math.Max(1e-12,6*b*tf+bbar*tw);
                s.As2=h*tw; s.As3=5.0/3.0*b*tf;
            } else if (shape == "DoubleChannel") {
                if (h <= 0 || b <= 0 || tf <= 0 || tw <= 0) return;
                // chanB is the flange width of each channel. For example, b = 200 with spacing = 20
                // gives 90.
                double spacing=Math.Max(0,s.Spacing), chanB=Math.Max(tw,(b-spacing)*0.5), hw=Math.Max(0,h-2*tf);
                double chanArea=2*chanB*tf+hw*tw;
                double chanXc=(hw*tw*(tw/2)+2*chanB*tf*(chanB/2))/chanArea;
                double chanI33=(chanB*Math.Pow(h,3)-(chanB-tw)*Math.Pow(hw,3))/12.0;
                double chanI22=hw*Math.Pow(tw,3)/12.0+hw*tw*Math.Pow(chanXc-tw/2,2)+2*(tf*Math.Pow(chanB,3)/12.0+chanB*tf*Math.Pow(chanB/2-chanXc,2));
                double chanPlastic=chanB*tf*(h-tf)+tw*hw*hw*0.25;
                // dx is the distance from the built-up section's axis to each channel's centroid.
                // It places each web back at the edge of the gap, half the spacing from the
                // centre.
                double dx=spacing*0.5+chanXc;
                s.d=h; s.bf=b; s.tf=tf; s.tw=tw; s.Depth=h; s.Width=b;
                // The minor axis adds the parallel-axis term for the two offset channels. Z22
                // takes each channel's area acting at distance dx.
                s.A=2*chanArea;s.I33=2*chanI33;s.I22=2*(chanI22+chanArea*dx*dx);
                s.S33=2*s.I33/h;s.S22=2*s.I22/b;s.Z33=2*chanPlastic;s.Z22=2*chanArea*dx;
                double bbar=Math.Max(1e-6,h-tf);s.J=2*(2*chanB*Math.Pow(tf,3)+bbar*Math.Pow(tw,3))/3.0;
                // Cw uses the I-section form I22·bbar²/4 with the built-up I22.
                s.Cw=s.I22*bbar*bbar/4.0;s.As2=2*h*tw;s.As3=10.0/3.0*chanB*tf;
            } else if (shape == "Angle") {
                if (h <= 0) return;
                if (b <= 0) b = h;
                if (tf <= 0 && tw > 0) tf = tw;
                if (tw <= 0 && tf > 0) tw = tf;
                // Leg 1 is vertical with thickness tw; leg 2 is horizontal with thickness tf.
                // Outer corner is taken at (0,0), leg 1 along +Y and leg 2 along +X.
                double web=Math.Max(0,h-tf);s.d=h;s.bf=b;s.tf=tf;s.tw=tw;s.Depth=h;s.Width=b;
                double a2=b*tf,a1=web*tw;
                s.A=a2+a1;
                double y2=tf/2,y1=tf+web/2,x2=b/2,x1=tw/2;
                // Centroid measured from the outer corner. I33 and I22 are taken about centroidal
                // axes parallel to the legs, and each S uses the farther fibre.
                double yc=(a2*y2+a1*y1)/s.A,xc=(a2*x2+a1*x1)/s.A;
                s.I33=b*Math.Pow(tf,3)/12.0+a2*Math.Pow(yc-y2,2)+tw*Math.Pow(web,3)/12.0+a1*Math.Pow(y1-yc,2);
                s.I22=tf*Math.Pow(b,3)/12.0+a2*Math.Pow(x2-xc,2)+web*Math.Pow(tw,3)/12.0+a1*Math.Pow(xc-x1,2);
                s.S33=s.I33/Math.Max(yc,h-yc);s.S22=s.I22/Math.Max(xc,b-xc);
                double halfArea=0.5*s.A;
                if (halfArea<=a2){double zc=halfArea/b;s.Z33=b*zc*zc*0.5+b*(tf-zc)*(tf-zc)*0.5+a1*(y1-zc);}
                else {double zc=tf+(halfArea-a2)/tw;s.Z33=a2*(zc-tf*0.5)+tw*(zc-tf)*(zc-tf)*0.5+tw*(h-zc)*(h-zc)*0.5;}
                double aY=h*tw;
                if (halfArea<=aY){double zc=halfArea/h;s.Z22=h*zc*zc*0.5+h*(tw-zc)*(tw-zc)*0.5+(b-tw)*tf*((b+tw)*0.5-zc);}
                else {double zc=tw+(halfArea-aY)/tf;s.Z22=aY*(zc-tw*0.5)+tf*(zc-tw)*(zc-tw)*0.5+tf*(b-zc)*(b-zc)*0.5;}
                // Both legs are open thin plates, so J = Σbt³/3. Cw is set to 0.
                s.J=(b*Math.Pow(tf,3)+web*Math.Pow(tw,3))/3.0;s.Cw=0;s.As2=h*tw;s.As3=b*tf;
            } else {
                // Wide-flange / I-section, including I/Wide Flange and related API shape names.
                if (h <= 0 || b <= 0 || tf <= 0 || tw <= 0) return;
                double hw=Math.Max(0,h-2*tf);
                double hmid=Math.Max(1e-6,h-tf);
                s.d=h; s.bf=b; s.tf=tf; s.tw=tw; s.Depth=h; s.Width=b;
                // For example, h = 0.3, b = 0.15, tf = 0.01 and tw = 0.006 give hw = 0.28, A =
                // 0.00468 and Z33 ≈ 5.53e-4.
                s.A=2*b*tf+hw*tw;
                s.I33=(b*Math.Pow(h,3)-(b-tw)*Math.Pow(hw,3))/12.0;
                s.I22=(2*tf*Math.Pow(b,3)+hw*Math.Pow(tw,3))/12.0;
                s.S33=2*s.I33/h; s.S22=2*s.I22/b;
                s.Z33=b*tf*hmid+tw*hw*hw*0.25;
                s.Z22=b*b*tf*0.5+hw*tw*tw*0.25;
                s.J=(2*b*Math.Pow(tf,3)+hmid*Math.Pow(tw,3))/3.0;
                // Warping constant for a doubly symmetric I: I22 times the flange centreline
                // distance squared, divided by 4.
                s.Cw=s.I22*hmid*hmid*0.25;
                s.As2=h*tw; s.As3=5.0/3.0*b*tf;
            }
            // Runs only when a branch completed without returning early. It uses a fixed density
            // of 7850, unlike the parameter in FillDerivedProperties, and overwrites any earlier
            // rx, ry and weight.
            if (s.A>0){s.rx=Math.Sqrt(s.I33/s.A);s.ry=Math.Sqrt(s.I22/s.A);s.UnitWeightKgPerM=s.A*7850.0;}
        }
    }

    // ---- frame geometry + assigned releases/offsets/loads ----
    public static class LoadKind { public const int Point = 1; }   // SpanLoad.Kind: 1 point, 0 distributed

    /// <summary>
    /// One load on a frame span, tagged with its load pattern. Kind is compared against
    /// LoadKind.Point.
    /// </summary>
    public class SpanLoad
    {
        public string Pattern; public int Kind;
        public double A, B, Fa, Fb;
        public double[] Dir;                      // direction vector
        public bool Generated, FromArea;
        public Area SrcArea;
    }

    public class Frame
    {
        public string Name, Label, Story;
        public bool IsColumn, IsBrace, IsLink;
        public Joint I, J;
        public FrameSection Sec;
        public double Angle;
        public double OffI, OffJ;       // end offset lengths
        public double RigidFactor;
        public int Cardinal = 10;
        public bool NoTransform = true;
        public double[] JointOffI = new double[3], JointOffJ = new double[3];
        public List<SpanLoad> Loads = new List<SpanLoad>();
        /// <summary>
        /// Index order is U1, U2, U3, R1, R2, R3. Both release arrays start all false.
        /// </summary>
        public bool[] RelI = new bool[6], RelJ = new bool[6];           // 6-DOF end releases (U1,U2,U3,R1,R2,R3)
        public double StaMax, StaMin;       // output stations: largest spacing and least number
        public double[] Mod = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
        public double Length { get { double dx=J.X-I.X, dy=J.Y-I.Y, dz=J.Z-I.Z; return Math.Sqrt(dx*dx+dy*dy+dz*dz); } }
    }

    public class AreaProp
    {
        public string Name, Type;
        public double Thickness;
        public double MembraneThickness;
        public string Modeling;
        public string Mat;
        public bool OneWay;
        /// <summary>
        /// Ten multipliers, all starting at 1, against eight on FrameSection and Frame.
        /// </summary>
        public double[] Mod = new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
    }

    public class Area
    {
        public string Name, Label, Story;
        public string Kind;
        public string Pier, Diaphragm;
        public List<Joint> Points = new List<Joint>();
        public AreaProp Prop;
        public double Angle;
        /// <summary>
        /// Starts null, unlike AreaProp.Mod, which starts with ten multipliers of 1.
        /// </summary>
        public double[] Mod;
        public List<KeyValuePair<string,double>> Loads = new List<KeyValuePair<string,double>>();
        public List<KeyValuePair<string,double>> BaseLoads;
        public List<Joint[]> Mesh;
        public List<Joint[]> EdgeMesh;
        public string MeshOption;
        public List<Joint[]> MembraneMesh;
        public List<Joint[]> WallMesh;
        public List<string> LoadSets = new List<string>();
        public bool NotMeshed;
        public List<KeyValuePair<string,double>> NormalLoads = new List<KeyValuePair<string,double>>();
        public bool AddRestraints = true;
    }

    // ---- dynamics ----
    public class LoadCase
    {
        public string Name, Type;
        public bool PDelta;
        public List<KeyValuePair<string,double>> Loads = new List<KeyValuePair<string,double>>();
        /// <summary>
        /// 0.05 is a 5% damping ratio.
        /// </summary>
        public double Damping = 0.05;
        public string ModalCombo = "CQC";
        public string DirCombo = "SRSS";
        public string RigidCombo = "SRSS";
        public string ModalCase;
        public double EccRatio;
        public int MaxModes = 12;
        public bool Ritz;
        public int RitzMaxCycles;
        public List<string> RitzLoads = new List<string>();
        public bool RigidResponse;
        public double RigidF1, RigidF2;
        public List<RsLoad> RsLoads = new List<RsLoad>();
    }

    public class RsLoad {
        public int Dir;
        public string Function;
        public double SF;
    }

    public class Spectrum
    {
        public string Name;
        public List<double> T = new List<double>(), V = new List<double>();
        /// <summary>
        /// Piecewise-linear lookup that clamps to the first and last values outside the table. T
        /// must be ascending, and V must have at least as many entries as T. For example, T = {0,
        /// 1} with V = {0.2, 0.6} gives At(0.5) = 0.4.
        /// </summary>
        public double At(double t) {
            if (T.Count == 0) return 0;
            if (t <= T[0]) return V[0];
            for (int i = 1; i < T.Count; i++)
                if (t <= T[i]) return V[i-1] + (V[i]-V[i-1])*(t-T[i-1])/(T[i]-T[i-1]);
            return V[V.Count-1];
        }
    }

    public class AutoSeismic
    {
        public string Pattern;
        public int Dir;
        public int EccSign;                 // -1, 0, +1
        public bool MultiDir;
        public double EccRatio;
        public double C;
        public double K;
        public string TopStory, BottomStory;
    }

    // ---- top-level model ----
    public class StructuralModel
    {
        /// <summary>
        /// Joints uses the default case-sensitive comparer, while the other name-keyed dictionaries
        /// ignore case. JointList is a separate list holding the joints alongside the Joints
        /// dictionary.
        /// </summary>
        public List<Story> Stories = new List<Story>();
        public Dictionary<string, Joint> Joints = new Dictionary<string, Joint>();
        public List<Joint> JointList = new List<Joint>();
        public Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FrameSection> Sections = new Dictionary<string, FrameSection>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, AreaProp> AreaProps = new Dictionary<string, AreaProp>(StringComparer.OrdinalIgnoreCase);
        public List<Frame> Frames = new List<Frame>();
        public List<Frame> NullLines = new List<Frame>();
        public List<Area> Areas = new List<Area>();
        public Dictionary<string, double> SelfWeight = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> PatternType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<AutoSeismic> Seismic = new List<AutoSeismic>();
        public Dictionary<string, LoadCase> Cases = new Dictionary<string, LoadCase>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Spectrum> Spectra = new Dictionary<string, Spectrum>(StringComparer.OrdinalIgnoreCase);
        public bool MassFromSelf, MassFromAdded;
        public List<KeyValuePair<string,double>> MassSource = new List<KeyValuePair<string,double>>(); // pattern, multiplier
        public double WallMeshMax;
        public List<KeyValuePair<string,double>> PDelta = new List<KeyValuePair<string,double>>();
        public double PDeltaTol = 0.001;
        public HashSet<string> SemiRigid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Linear scan that returns the first story whose name matches without regard to case, or
        /// null when none matches.
        /// </summary>
        public Story StoryOf(string name) {
            foreach (var s in Stories) if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }
}
