/*
 * Computes static load case results for a frame, shell and spring model and prepares the station
 * and drift-pair lists read elsewhere. SolveStatic splits a case's load entries into auto-seismic
 * patterns and ordinary patterns and builds the ordinary load vector. AddSeismic then writes
 * storey forces into that vector's right-hand side before a copy of it is solved. The solution is
 * turned into collected results, support reactions and an applied-load resultant, all written to
 * one CaseResult. AppliedResultant reads the StoryShear that AddSeismic fills, so the seismic step
 * must come first. StationForces recovers internal forces at any point along a frame from element
 * end forces plus the span loads lying between the element start and that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver {
  public partial class Analysis {
    public double[] StationForces(Frame f,double station,double[] u,Combined c){
      var list=ByFrame[f];
      // The element covering the station is found with a 1e-9 tolerance at both ends; a station
      // beyond every element falls back to the last one.
      var e=list.FirstOrDefault(x=>station>=x.S0-1e-9 && station<=x.S1+1e-9)??list.Last();
      double[] fi=EndForces(e,u,c,false), fiFe=EndForces(e,u,null,true), fix=EndForces(e,u,null,false);
      // The difference between the true-flag and false-flag end forces, both taken with no
      // combination, is added only to the two shears at the return, not to the moments.
      double dwy=fiFe[1]-fix[1], dNz=fiFe[2]-fix[2];
      // d is measured from the end of the offset Ri and clamped to [0, Lf]; for example S0=0,
      // Ri=0.3 and station 2.3 give d=2, so M2 gains 2*F3.
      double d=Math.Max(0,Math.Min(e.Lf,station-e.S0-e.Ri)), sA=e.S0+e.Ri;
      double F1=fi[0],F2=fi[1],F3=fi[2],T=fi[3],M2=fi[4]+d*fi[2],M3=fi[5]-d*fi[1];
      List<KeyValuePair<SpanLoad,double>> sl;
      if(c!=null && c.Span.TryGetValue(f,out sl)) foreach(var kv in sl){
        // Load direction is projected onto the element's local axes E1, E2, E3.
        var ld=kv.Key;var P=new[]{FrameElement.Dot(e.E1,ld.Dir),FrameElement.Dot(e.E2,ld.Dir),FrameElement.Dot(e.E3,ld.Dir)};
        // arm is the distance from the load position s to the station; each load adds its force
        // and the matching moment about the station.
        Action<double,double> add=(s,Pv)=>{double arm=sA+d-s;F1+=Pv*P[0];F2+=Pv*P[1];F3+=Pv*P[2];M2+=arm*Pv*P[2];M3+=-arm*Pv*P[1];};
        // A point load counts only if it lies after the rigid start and at or before the station,
        // scaled by its combination factor.
        if(ld.Kind==LoadKind.Point){if(ld.A>sA+1e-9&&ld.A<=sA+d+1e-9)add(ld.A,ld.Fa*kv.Value);continue;}
        // Distributed loads are clipped to the interval from the rigid start to the station; a
        // load with no overlap adds nothing.
        double lo=Math.Max(ld.A,sA),hi=Math.Min(ld.B,sA+d);if(hi<=lo)continue;
        double h=(hi-lo)/2,m=(lo+hi)/2;
        // Five-point Gauss rule over the clipped interval, with h as the half-width scaling the
        // weights; intensity is linear from Fa at A to Fb at B, or Fa alone when B is not after A.
        for(int gp=0;gp<5;gp++){double s=m+h*G5x[gp];
          double fv=ld.Fa+(ld.Fb-ld.Fa)*(ld.B>ld.A?(s-ld.A)/(ld.B-ld.A):0);
          add(s,fv*h*G5w[gp]*kv.Value);}
      }
      // All components are negated except M2, which is returned as accumulated.
      return new double[]{-F1,-(F2+dwy),-(F3+dNz),-T,M2,-M3};
    }
    public CaseResult SolveStatic(LoadCase lc){
      var pats=new List<KeyValuePair<string,double>>();
      var seis=new List<KeyValuePair<AutoSeismic,double>>();
      foreach(var kv in lc.Loads){
        // Load names are matched to seismic patterns ignoring case, and the first match wins;
        // matched entries stay out of pats, so LoadVector and AppliedResultant never see them.
        var pat=M.Seismic.FirstOrDefault(x=>x.Pattern.Equals(kv.Key,StringComparison.OrdinalIgnoreCase));
        if(pat!=null) seis.Add(new KeyValuePair<AutoSeismic,double>(pat,kv.Value));
        else pats.Add(kv);
      }
      var c=LoadVector(pats);
      var res=new CaseResult{Case=lc.Name};
      // Seismic forces go into c.Rhs before it is copied, so they are part of the solved
      // displacements.
      foreach(var s in seis) AddSeismic(s.Key,s.Value,c.Rhs,res);
      // K.Solve is given u and its result is read from u, so the copy keeps c.Rhs unchanged as the
      // load vector.
      var u=(double[])c.Rhs.Clone();
      K.Solve(u);
      res.U=u;
      Collect(res,u,c);
      res.Base=Reactions(u,c,res);
      res.Applied=AppliedResultant(c,pats,res);
      return res;
    }
    /// <summary>
    /// Reactions come from five sources, each adding only restrained components: frames, tie beams,
    /// shells, springs, and joint loads placed on restrained dofs. Every contribution goes into
    /// res.Reactions per joint and into a base resultant about the origin.
    /// </summary>
    private double[] Reactions(double[] u,Combined c,CaseResult res){
      var S=new double[6];
      foreach(var e in Elems){
        bool hr=e.A.Restraint.Any(x=>x), hr2=e.B.Restraint.Any(x=>x);
        if(!hr && !hr2) continue;
        var ud=new double[12];
        Array.Copy(JointDisp(u,e.A),0,ud,0,6);
        Array.Copy(JointDisp(u,e.B),0,ud,6,6);
        var T=e.T();
        var ul=new double[12];
        // ul = T·ud takes the global end displacements to local; fl = K·ul plus any fixed-end
        // forces in c.Rt gives local end forces.
        for(int i=0;i<12;i++){double s=0;for(int j=0;j<12;j++)s+=T[i,j]*ud[j];ul[i]=s;}
        var fl=new double[12];
        for(int i=0;i<12;i++){double s=0;for(int j=0;j<12;j++)s+=e.K[i,j]*ul[j];fl[i]=s;}
        double[] frc;if(c!=null && c.Rt.TryGetValue(e,out frc)){for(int i=0;i<12;i++)fl[i]+=frc[i];}
        AddGeometric(e,ud,fl);
        for(int end=0;end<2;end++){
          var j=end==0?e.A:e.B;
          if(!j.Restraint.Any(x=>x)) continue;
          var g=new double[6];
          // Multiplying by the transpose of T takes local end forces back to global.
          for(int i=0;i<6;i++){double s=0;for(int m=0;m<12;m++)s+=T[m,end*6+i]*fl[m];
            g[i]=j.Restraint[i]?s:0;}
          double[] rr; if(!res.Reactions.TryGetValue(j.Name,out rr)) res.Reactions[j.Name]=rr=new double[6];
          for(int i=0;i<6;i++)rr[i]+=g[i];
          // Moments about the origin are r × F; for example g[2]=5 at Y=2 adds 10 to S[3].
          S[0]+=g[0];S[1]+=g[1];S[2]+=g[2];
          S[3]+=g[3]+j.Y*g[2]-j.Z*g[1];
          S[4]+=g[4]+j.Z*g[0]-j.X*g[2];
          S[5]+=g[5]+j.X*g[1]-j.Y*g[0];
        }
      }
      foreach(var tb in TieBeamList){
        if(!tb.Item1.Restraint.Any(x=>x) && !tb.Item2.Restraint.Any(x=>x)) continue;
        var ud=new double[12];
        Array.Copy(JointDisp(u,tb.Item1),0,ud,0,6);
        Array.Copy(JointDisp(u,tb.Item2),0,ud,6,6);
        for(int end=0;end<2;end++){
          var j=end==0?tb.Item1:tb.Item2;
          if(!j.Restraint.Any(x=>x)) continue;
          var g=new double[6];
          // The tie-beam matrix acts directly on global displacements, with no transformation.
          for(int i=0;i<6;i++){double s=0;for(int m=0;m<12;m++)s+=tb.Item3[6*end+i,m]*ud[m];
            g[i]=j.Restraint[i]?s:0;}
          double[] rr; if(!res.Reactions.TryGetValue(j.Name,out rr)) res.Reactions[j.Name]=rr=new double[6];
          for(int i=0;i<6;i++)rr[i]+=g[i];
          S[0]+=g[0];S[1]+=g[1];S[2]+=g[2];
          S[3]+=g[3]+j.Y*g[2]-j.Z*g[1];
          S[4]+=g[4]+j.Z*g[0]-j.X*g[2];
          S[5]+=g[5]+j.X*g[1]-j.Y*g[0];
        }
      }
      foreach(var sh in Shells){
        if(!sh.N.Any(j=>j.Restraint.Any(x=>x))) continue;
        // Each shell has four nodes with six forces each, indexed 6*i+k.
        var f=sh.NodalForces(ShellDisp(u,sh));
        for(int i=0;i<4;i++){
          var j=sh.N[i];
          if(!j.Restraint.Any(x=>x)) continue;
          var g=new double[6];
          for(int k=0;k<6;k++) g[k]=j.Restraint[k]?f[6*i+k]:0;
          double[] rr; if(!res.Reactions.TryGetValue(j.Name,out rr)) res.Reactions[j.Name]=rr=new double[6];
          for(int k=0;k<6;k++)rr[k]+=g[k];
          S[0]+=g[0];S[1]+=g[1];S[2]+=g[2];
          S[3]+=g[3]+j.Y*g[2]-j.Z*g[1];
          S[4]+=g[4]+j.Z*g[0]-j.X*g[2];
          S[5]+=g[5]+j.X*g[1]-j.Y*g[0];
        }
      }
      foreach(var j in SpringJoints){
        var d=JointDisp(u,j);
        var g=new double[6];
        // Spring force is -k·d and only on unrestrained dofs; all-zero results are skipped so no
        // empty reaction entry is created.
        for(int i=0;i<6;i++) g[i]=j.Restraint[i]?0:-j.Spring[i]*d[i];
        if(g.All(x=>x==0)) continue;
        double[] rr; if(!res.Reactions.TryGetValue(j.Name,out rr)) res.Reactions[j.Name]=rr=new double[6];
        for(int i=0;i<6;i++)rr[i]+=g[i];
        S[0]+=g[0];S[1]+=g[1];S[2]+=g[2];
        S[3]+=g[3]+j.Y*g[2]-j.Z*g[1];
        S[4]+=g[4]+j.Z*g[0]-j.X*g[2];
        S[5]+=g[5]+j.X*g[1]-j.Y*g[0];
      }
      if(c!=null && c.Pats!=null)foreach(var kv in c.Pats){
        double[] ld; if(!JointLoads.TryGetValue(kv.Key,out ld)) continue;
        foreach(var j in M.JointList){
          if(!j.Restraint.Any(x=>x)) continue;
          var g=new double[6];
          // A load applied directly on a restrained dof goes straight into the support, so its
          // negative times the pattern factor is added.
          for(int i=0;i<6;i++) g[i]=j.Restraint[i]?-ld[6*j.Index+i]*kv.Value:0;
          if(g.All(x=>x==0)) continue;
          double[] rr; if(!res.Reactions.TryGetValue(j.Name,out rr)) res.Reactions[j.Name]=rr=new double[6];
          for(int i=0;i<6;i++)rr[i]+=g[i];
          S[0]+=g[0];S[1]+=g[1];S[2]+=g[2];
          S[3]+=g[3]+j.Y*g[2]-j.Z*g[1];
          S[4]+=g[4]+j.Z*g[0]-j.X*g[2];
          S[5]+=g[5]+j.X*g[1]-j.Y*g[0];
        }
      }
      return S;
    }
    private void AddSeismic(AutoSeismic s,double sf,double[] rhs,CaseResult res){
      var bot=M.StoryOf(s.BottomStory); var top=M.StoryOf(s.TopStory);
      // For example K=1, two levels of equal weight at heights 3 and 6 above the bottom story get
      // one third and two thirds of V.
      var levels=M.Stories.Where(x=>x.Index>bot.Index && x.Index<=top.Index).ToList(); // stories above the bottom story up to the top story
      var pos=new Dictionary<Story,List<Tuple<double,double,double,int,Diaphragm>>>();
      foreach(var st in levels){
        var L=new List<Tuple<double,double,double,int,Diaphragm>>();
        foreach(var d in Diaphs.Where(d=>d.Story==st.Name && d.Mass>0))
          L.Add(Tuple.Create(d.Mass,d.Xm,d.Ym,d.Eq+s.Dir,d));
        for(int i=0;i<nJ;i++){ var j=M.JointList[i];
          if(DiaphOf[i]!=null || JMass[i]<=0 || j.Story!=st.Name || !Active[i]) continue;
          // A joint is used only if its dof in the load direction maps to exactly one equation.
          var e=Expr[6*i+s.Dir]; if(e.Length!=1) continue;
          L.Add(Tuple.Create(JMass[i],j.X,j.Y,e[0].Eq,(Diaphragm)null)); }
        pos[st]=L;
      }
      double W=0,Wz=0;
      foreach(var st in levels){
        double w=pos[st].Sum(x=>x.Item1)*g; W+=w;
        Wz+=w*Math.Pow(st.Elev-bot.Elev,s.K);
      }
      double V=s.C*W;
      Log.Add("seismic "+s.Pattern+": W="+W.ToString("0.0")+" V="+V.ToString("0.0"));
      foreach(var st in levels){
        double Ws=pos[st].Sum(x=>x.Item1); if(Ws<=0) continue;
        // Fs = V * w_s * h^K / Σ(w*h^K), times the case factor sf.
        double Fs=V*Ws*g*Math.Pow(st.Elev-bot.Elev,s.K)/Wz*sf;
        double atheta=0;
        foreach(var p in pos[st]){
          // Storey force is shared among mass points in proportion to mass.
          double Fp=Fs*p.Item1/Ws;
          rhs[p.Item4]+=Fp;
          // Accidental torsion uses the diaphragm extent perpendicular to the load direction and
          // goes on the diaphragm rotation equation Eq+2.
          if(p.Item5!=null && !p.Item5.NoEcc && s.EccSign!=0){
            var d=p.Item5;
            double span=s.Dir==0?(d.MaxY-d.MinY):(d.MaxX-d.MinX);
            double ecc=s.EccSign*s.EccRatio*span;
            double Ft=s.Dir==0? -Fp*ecc*Opt.EccSignX : Fp*ecc*Opt.EccSignY;
            rhs[d.Eq+2]+=Ft;
            atheta+=Ft;
          }
        }
        if(s.EccSign!=0 && !pos[st].Any(x=>x.Item5!=null))
          { atheta+=SemiRigidTorsion(st,s,Fs,rhs,pos[st]); }   // no rigid diaphragm at this level: apply torsion by hand over semi-rigid areas
        // StoryShear holds force per direction in [0] and [1] and torsion in [2], summed across
        // all seismic patterns of the case.
        double[] qs;if(!res.StoryShear.TryGetValue(st.Name,out qs))res.StoryShear[st.Name]=qs=new double[3];
        qs[s.Dir]+=Fs;qs[2]+=atheta;
      }
    }
    // seismic torsion at a level with semi-rigid floors only: the storey torsion moment is
    // distributed by mass over the diaphragm-less joints of the level, either as in-plane
    // forces about their centre of mass or as rotation moments (dof 5)
    double SemiRigidTorsion(Story st,AutoSeismic s,double Fs,double[] rhs,List<Tuple<double,double,double,int,Diaphragm>> grp){
      var areas=M.Areas.Where(a=>a.Kind=="Floor" && a.Story==st.Name && a.Diaphragm!=null && M.SemiRigid.Contains(a.Diaphragm)).ToList();
      if(areas.Count==0) return 0;
      var pts=areas.SelectMany(a=>a.Points).ToList();
      // Span is taken from the extreme corners of all semi-rigid floor areas, with the same sign
      // convention as the rigid-diaphragm torsion.
      double span=s.Dir==0? pts.Max(p=>p.Y)-pts.Min(p=>p.Y) : pts.Max(p=>p.X)-pts.Min(p=>p.X);
      double ecc=s.EccSign*s.EccRatio*span;
      double Ttot=s.Dir==0? -Fs*ecc*Opt.EccSignX : Fs*ecc*Opt.EccSignY;
      var joints=new List<Joint>();
      for(int i=0;i<nJ;i++){ var j=M.JointList[i];
        if(DiaphOf[i]!=null || JMass[i]<=0 || j.Story!=st.Name || !Active[i]) continue;
        // Both in-plane dofs must map to a single equation, because forces are written to both.
        var ex=Expr[6*i];if(ex.Length!=1)continue;
        var ey=Expr[6*i+1];if(ey.Length!=1)continue;
        joints.Add(j); }
      double W=joints.Sum(j=>JMass[j.Index]);
      if(W<=0) return 0;
      // Joints whose rotation dof is not a single equation are skipped, yet the full Ttot is still
      // returned.
      if(SemiRigidTorsionAsMoments){
        foreach(var j in joints){
          var e=Expr[6*j.Index+5]; if(e.Length!=1) continue;
          rhs[e[0].Eq]+=Ttot*JMass[j.Index]/W;
        }
        return Ttot;
      }
      // Fp = T*m/Σ(m r²) applied perpendicular to each radius sums to T; for example two unit
      // masses at ±1 give Jcm=2 and T/2 each, so the moment is T.
      double mx=joints.Sum(j=>JMass[j.Index]*j.X)/W, my=joints.Sum(j=>JMass[j.Index]*j.Y)/W;
      double Jcm=joints.Sum(j=>JMass[j.Index]*((j.X-mx)*(j.X-mx)+(j.Y-my)*(j.Y-my)));
      // All joints sitting at the centre of mass give no lever arm, so no torsion is applied.
      if(Jcm<=0) return 0;
      foreach(var j in joints){
        double Fp=Ttot*JMass[j.Index]/Jcm;
        rhs[Expr[6*j.Index][0].Eq]+=-Fp*(j.Y-my);
        rhs[Expr[6*j.Index+1][0].Eq]+=Fp*(j.X-mx);
      }
      return Ttot;
    }
    private double[] AppliedResultant(Combined c,List<KeyValuePair<string,double>> pats,CaseResult res){
      var R=new double[6];
      // Repeated pattern names are merged ignoring case by summing their factors.
      var agg=pats.GroupBy(p=>p.Key,StringComparer.OrdinalIgnoreCase)
        .ToDictionary(gp=>gp.Key,gp=>gp.Sum(p=>p.Value),StringComparer.OrdinalIgnoreCase);
      foreach(var kv in c.Span) foreach(var ld in kv.Value){
        // A distributed load's total is its trapezoid area; for example Fa=2, Fb=4 over length 3
        // gives 9.
        double w=ld.Key.Kind==LoadKind.Point?ld.Key.Fa:(ld.Key.Fa+ld.Key.Fb)/2*(ld.Key.B-ld.Key.A);
        for(int i=0;i<3;i++) R[i]+=w*ld.Value*ld.Key.Dir[i];
      }
      foreach(var kv in agg){
        double[] ld; if(!JointLoads.TryGetValue(kv.Key,out ld)) continue;
        for(int i=0;i<nJ;i++) for(int j=0;j<3;j++) R[j]+=ld[6*i+j]*kv.Value;
      }
      // lateral loads applied by the seismic auto-builder
      foreach(var q in res.StoryShear.Values){ R[0]+=q[0]; R[1]+=q[1]; R[5]+=q[2]; }
      return R;
    }
    private void BuildDriftPairs(){
      DriftPairs=new List<Tuple<Joint,Joint,string>>();
      // Only joints that are free or fully fixed are paired.
      var byStory=M.JointList.Where(j=>!j.Restrained||j.Restraint.All(x=>x)).GroupBy(j=>j.Story).ToDictionary(g=>g.Key,g=>g.ToList());
      for(int k=1;k<M.Stories.Count;k++){
        List<Joint> cur,below;
        if(!byStory.TryGetValue(M.Stories[k].Name,out cur) || !byStory.TryGetValue(M.Stories[k-1].Name,out below)) continue;
        double zt=M.Stories[k].Elev, zb=M.Stories[k-1].Elev;
        // Joints at the origin are skipped, and matches need exactly equal X and Y.
        foreach(var j in cur.Where(j=>j.X!=0||j.Y!=0)){
          var jb=below.FirstOrDefault(b=>b.X==j.X && b.Y==j.Y);
          if(jb==null) continue;
          // Pairs with a vertical gap of 0.5 or less are dropped.
          if(j.Z-jb.Z<=0.5) continue;
          DriftPairs.Add(Tuple.Create(j,jb,M.Stories[k].Name));
        }
      }
    }
    private void BuildStations(){
      Stations=M.Frames.Select(f=>{
        double ai=f.OffI, bj=f.Length-f.OffJ;
        if(f.IsColumn){
          var pts=new List<double>{ai,bj};
          List<FrameElement> list;
          if(ByFrame.TryGetValue(f,out list))
            foreach(var e in list.Skip(1))
              if(e.S0>ai+0.001 && e.S0<bj-0.001) {pts.Add(e.S0-1e-4);pts.Add(e.S0+1e-4);}
          return Tuple.Create(f,pts.ToArray());
        }
        if(f.IsLink) return Tuple.Create(f,new double[]{ai,bj});
        var p=new List<double>{ai,bj};
        var breaks=new List<double>{ai};
        List<FrameElement> es;
        if(ByFrame.TryGetValue(f,out es))
          foreach(var e in es.Skip(1))
            if(e.S0>ai+0.001 && e.S0<bj-0.001){p.Add(e.S0-1e-4);p.Add(e.S0+1e-4);breaks.Add(e.S0);}
        breaks.Add(bj);breaks.Sort();
        // With no station limits, quarter points are added; otherwise each segment between breaks
        // is subdivided.
        if(f.StaMax<=0 && f.StaMin<=0) p.AddRange(new[]{ai+(bj-ai)/4,(ai+bj)/2,ai+3*(bj-ai)/4});
        else for(int b=0;b+1<breaks.Count;b++){
          double x0=breaks[b], seg=breaks[b+1]-x0;
          // For example seg=5 and StaMax=2 give ceil(2.5)=3 pieces; StaMin=5 gives 4 pieces, that
          // is five points counting the ends.
          int sub=f.StaMax>0?Math.Max(1,(int)Math.Ceiling(seg/f.StaMax-1e-6)):Math.Max(1,(int)f.StaMin-1);
          for(int s=1;s<sub;s++) p.Add(x0+seg*s/sub);
        }
        // Non-generated point loads inside the span get stations just either side of them, unless
        // a station already lies within 2e-4; the list is left unsorted.
        foreach(var ld in f.Loads) if(ld.Kind==LoadKind.Point && !ld.Generated && ld.A>ai+0.001 && ld.A<bj-0.001 && !p.Any(x=>Math.Abs(x-ld.A)<2e-4)) {p.Add(ld.A-1e-4);p.Add(ld.A+1e-4);}
        return Tuple.Create(f,p.ToArray());
      }).ToList();
    }
    /// <summary>
    /// Clears both cached lists so they are built again from the current model.
    /// </summary>
    public void ResetStations(){Stations=null;DriftPairs=null;}
  }
}
