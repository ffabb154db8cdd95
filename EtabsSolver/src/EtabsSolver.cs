/*
 * Plain data holders with no logic: Term pairs an int Eq with a double C, Diaphragm groups a set
 * of joints with position, mass and plan bounds, and CaseResult gathers one case's arrays and
 * string-keyed result tables.
 */
using System.Collections.Generic;

namespace EtabsSolver
{
    // ---------------- data types ----------------
    public struct Term { public int Eq; public double C; public Term(int e,double c){Eq=e;C=c;} }

    public class Diaphragm
    {
        public string Key, Name, Story;
        public double Xm, Ym, Z, Mass, Ip;
        public bool NoEcc;
        /// <summary>
        /// Being a HashSet, adding a Joint equal to one already held leaves a single entry.
        /// </summary>
        public HashSet<Joint> Joints = new HashSet<Joint>();
        /// <summary>
        /// Bounds start inverted, with each Min above its Max, until coordinates are written in.
        /// </summary>
        public double MinX=1e30,MaxX=-1e30,MinY=1e30,MaxY=-1e30;
        /// <summary>
        /// Starts at -1 until assigned.
        /// </summary>
        public int Eq=-1;
    }

    public class CaseResult
    {
        public string Case;
        public bool Envelope;
        public double[] U;
        public Dictionary<string,double[]> Diaph=new Dictionary<string,double[]>();
        public Dictionary<string,double> Drift=new Dictionary<string,double>();
        public double[] Base=new double[6];                                          // total base reactions Fx Fy Fz Mx My Mz
        public Dictionary<string,double[]> FrameEnds=new Dictionary<string,double[]>();
        public Dictionary<string,double[]> StoryShear=new Dictionary<string,double[]>();
        public Dictionary<string,double[]> JointU=new Dictionary<string,double[]>();
        public Dictionary<string,double> JointDrift=new Dictionary<string,double>();
        public Dictionary<string,double[]> Reactions=new Dictionary<string,double[]>();
        public double[] Applied=new double[6];
    }
}
