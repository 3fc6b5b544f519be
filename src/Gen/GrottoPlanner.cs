using System; using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace SakuraSanctuary.Gen{
public static class GrottoPlanner{
 private static GrottoPlan No(string why){Rejects[why]=Rejects.TryGetValue(why,out var n)?n+1:1;return null;}
 public static readonly Dictionary<string,int> Rejects=new Dictionary<string,int>();

 /// <summary>Find the placement and cut it.</summary>
 public static GrottoPlan Plan(MountainLayout L,GenInput inp,bool[] keepClear,bool[] water){
   // Rejects counts the reasons behind every No() in this run, across all spots and turns, for the
   // final report.
   Rejects.Clear();
   var g=L.Terrain;
   float top=L.EndPoint.y;
   var bb=GrottoShape.Bounds();
   // A radius that covers every corner of the shape's bounds whatever the yaw, used to size the
   // cell window that Try scans.
   float rad=Mathf.Sqrt(Math.Max(bb.xMin*bb.xMin,bb.xMax*bb.xMax)+Math.Max(bb.yMin*bb.yMin,bb.yMax*bb.yMax));
   float maxClimb=7.6f;
   float upCos=Mathf.Cos(38*Mathf.Deg2Rad);
   List<Vector3> route=L.RoutePath; if(route.Count==0)return null;
   var blk=new List<(Vector2,Vector2,float)>();
   foreach(var b in L.Bridges)blk.Add((new Vector2(b.From.x,b.From.z),new Vector2(b.To.x,b.To.z),4));
   foreach(var s in L.Structures)blk.Add((new Vector2(s.Center.x,s.Center.z),new Vector2(s.Center.x,s.Center.z),Mathf.Max(s.Size.x,s.Size.z)*.5f+3));
   foreach(var st in L.Stairs)for(int i=0;i+1<st.Points.Count;i++)blk.Add((new Vector2(st.Points[i].x,st.Points[i].z),new Vector2(st.Points[i+1].x,st.Points[i+1].z),st.Width*.5f+3));
   foreach(var (a,_,_) in L.Kusari)blk.Add((new Vector2(a.x,a.z),new Vector2(a.x,a.z),5));
   foreach(var (a,z) in L.Lianas)blk.Add((new Vector2(a.x,a.z),new Vector2(z.x,z.z),4));
   foreach(var (a,z,w) in L.Water.Falls)blk.Add((new Vector2(a.x,a.z),new Vector2(z.x,z.z),w*.5f+6));
   if(L.Pool!=null)blk.Add((new Vector2(L.Pool.Center.x,L.Pool.Center.z),new Vector2(L.Pool.Center.x,L.Pool.Center.z),L.Pool.HalfLength+8));
   // Each blocker is a segment with a radius; a segment shorter than 0.01 m is treated as its
   // start point, which also avoids dividing by a near-zero length.
   bool Blocked(float x,float z){var p=new Vector2(x,z);foreach(var (a,b,rr)in blk){var ab=b-a;float tt=ab.sqrMagnitude<1e-4f?0:Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude);if(Vector2.Distance(a+ab*tt,p)<rr)return true;}return false;}
   // Nearest route point by plain distance over x and z; ry returns that point's height so the
   // caller can compare heights as well.
   float RouteDist(float x,float z,out float ry){float bd=float.MaxValue;ry=0;foreach(var p in route){float d=(p.x-x)*(p.x-x)+(p.z-z)*(p.z-z);if(d<bd){bd=d;ry=p.y;}}return Mathf.Sqrt(bd);}

   // Scan the hillside on a two-cell grid; every spot that fits is scored, and the best are
   // tried first.
   var slots=new List<(float score,GrottoPlan plan)>();
   int tested=0;
   for(int z=2;z<g.H-2;z+=2)for(int x=2;x<g.W-2;x+=2){
     float px=g.Xof(x),pz=g.Zof(z),py=g[x,z];
     if(py<0.15f*top||py>0.65f*top)continue;           // mid-slope only
     if(pz<30||pz>L.EndPoint.z-80)continue;
     if(px<inp.WallXMin+25||px>inp.WallXMax-25)continue;
     if(g.Normal(x,z).y<upCos)continue;                 // too steep to stand on
     float rd=RouteDist(px,pz,out float ry);
     if(rd<8||rd>38||Math.Abs(ry-py)>12)continue;       // near the route, but not on it

     // Face uphill, using the grade over about eight metres to either side.
     float run=0,rise=0;
     int reach0=Mathf.Max(1,Mathf.RoundToInt(8f/g.Cell));
     // rise is the height change across x and run across z, so atan2(rise, run) gives a yaw
     // measured from +z, snapped to 10 degrees. Near the grid edge both stay zero and the next
     // check drops the spot.
     if(g.In(x-reach0,z-reach0)&&g.In(x+reach0,z+reach0)){rise=g[x+reach0,z]-g[x-reach0,z];run=g[x,z+reach0]-g[x,z-reach0];}
     // A change of less than 1 m across about 16 m gives no clear uphill direction.
     if(rise*rise+run*run<1)continue;
     float yaw=Mathf.Round(Mathf.Atan2(rise,run)*Mathf.Rad2Deg/10)*10;
     tested++;
     float hl=Mathf.Sqrt(rise*rise+run*run);
     float hx=rise/hl,hz=run/hl;
     float back=-1;
     // Walk uphill in half-metre steps for up to 9 m looking for ground 0.6 m above the spot; back
     // stays -1 if none is found.
     for(float s=1;s<=9;s+=0.5f){
       float hxx=px+hx*s,hzz=pz+hz*s;
       if(!g.Contains(hxx,hzz))break;
       float top2=g[g.Ix(hxx),g.Jz(hzz)];
       if(top2>py+0.6f){back=s;break;}                 // the cliff, not a riser on the way up
       if(top2<py-0.6f)break;                          // it's falling; there is no face here
     }
     if(back<1.5f)continue;
     // The mouth is set 0.6 m past the first higher ground, so it sits at the foot of the face.
     Vector3 at=new Vector3(px+hx*(back+0.6f),py,pz+hz*(back+0.6f));

     // Try the uphill facing first, then turned further and further to either side.
     GrottoPlan fit=null;
     // The first turn that fits wins, even if another turn would be buried more deeply.
     foreach(float off in new[]{0,-20,20,-40,40,-60,60}) {fit=Try(L,inp,at,yaw+off,keepClear,water,bb,rad,(qx,qz)=>RouteDist(qx,qz,out _),Blocked);if(fit!=null)break;}
     if(fit==null)continue;
     fit.RouteDist=rd;
     // Buried decides most; about 18 m from the route and 40% of the summit's height are preferred,
     // and an open shaft is worth extra.
     float score=fit.Buried*10f-Math.Abs(rd-18)*.4f-Math.Abs(py-0.4f*top)*.02f;
     if(!float.IsNaN(fit.ChimneyTop))score+=8;
     slots.Add((score,fit));
   }
   slots.Sort((a,b)=>b.score.CompareTo(a.score));
   int looked=0;
   foreach(var (_,fit) in slots){
     // Reachable is costly, so only the twelve best-scoring spots are tried.
     if(++looked>12)break;
     // Among the best twelve, take the first whose entrance the player can walk to.
     if(!Reachable(L,fit.ToSlot(new Vector3(0,0,-3.5f)),maxClimb)){continue;}
     // Only the chosen plan marks keepClear; rejected candidates leave it untouched.
     Mark(L,fit,keepClear);
     L.Report.Add("grotto: chimney "+(float.IsNaN(fit.ChimneyTop)?"plugged: ":"")+fit.ChimneyWhy);
     L.Report.Add($"grotto: at {fit.Pos} facing {fit.Yaw:F0} deg, {fit.RouteDist:F0} m from the route, buried {fit.Buried:P0}, {fit.HoleQuads} terrain quads replaced ({tested} spots tested, {slots.Count} fit)");
     return fit;
   }
   L.Report.Add($"grotto: none ({tested} spots tested, {slots.Count} fit, none reachable among the best; turned down: {string.Join(", ",Rejects.Select(kv=>$"{kv.Key} {kv.Value}"))})");
   return null;
 }

 /// <summary>Place it here or not at all. Null if any of it would be wrong.</summary>
 static GrottoPlan Try(MountainLayout L,GenInput inp,Vector3 at,float yaw,bool[] keepClear,bool[] water,Rect bounds,float reach,Func<float,float,float> routeDist,Func<float,float,bool> blocked){
   var g=L.Terrain;
   var plan=new GrottoPlan{Pos=at,Yaw=yaw};
   // The apron in front of the mouth: every cell under it must be on the grid, dry and free of
   // vanilla rock. The pad sits just above the highest cell of its middle strip.
   float hi=float.MinValue,lo=float.MaxValue;
   for(float ox=-2.5f;ox<=2.5f;ox+=1)for(float oz=-5f;oz<=-1;oz+=1){
     var q=plan.ToSlot(new Vector3(ox,0,oz));
     if(!g.Contains(q.x,q.z))return No("apron off grid");
     int xx=g.Ix(q.x),zz=g.Jz(q.z);
     if(water[g.Idx(xx,zz)])return No("apron water");
     if(!float.IsNaN(inp.External(q.x,q.z)))return No("apron vanilla rock");
     if(Math.Abs(ox)<=1.5f)hi=Math.Max(hi,g[xx,zz]);// only the middle strip sets the pad's height
     lo=Math.Min(lo,g[xx,zz]);
   }
   float apron=hi+0.15f;// just above the highest cell
   // An apron more than 4 m above the scanned spot means the ground in front climbs rather than
   // opens out.
   if(apron>at.y+4f)return No("apron rises");
   if(apron-lo>7f)return No("apron drops");  // nor a hillside falling away under it
   plan.Pos=new Vector3(at.x,apron,at.z);// the pad: the working floor of the chamber
   plan.Platform=apron-lo;
   at=plan.Pos;// the shell is built on the pad, so what counts as buried is judged from it
   var holes=new bool[g.W*g.H];
   int buried=0,inShell=0,holeN=0;
   // The window spans reach around the pad in each direction; cells where ShellTop is NaN lie
   // outside the shell and are skipped.
   int i0=g.Ix(at.x-reach),i1=g.Ix(at.x+reach),j0=g.Jz(at.z-reach),j1=g.Jz(at.z+reach);
   for(int z=j0;z<=j1;z++)for(int x=i0;x<=i1;x++){
     float px=g.Xof(x),pz=g.Zof(z);
     Vector3 l=plan.ToLocal(new Vector3(px,0,pz));
     float top=GrottoShape.ShellTop(l.x,l.z);
     if(float.IsNaN(top))continue;
     float tHere=g[x,z];inShell++;
     if(!float.IsNaN(inp.External(px,pz)))return No("vanilla rock");
     if(px<inp.WallXMin+6||px>inp.WallXMax-6)return No("map edge");
     if(Math.Abs(px)>55)return No("flank");
     // Ground lying far under the pad would leave the chamber standing out in open air.
     if(tHere<apron-3.5f-5f)return No("floats");
     // Ground at least 0.6 m above the shell's top already hides the rock there, so that vertex
     // counts as buried and is not cut.
     if(tHere>=apron+top+0.6f){buried++;continue;}
     int qi=g.Idx(x,z);
     if(water[qi])return No("water");
     if(keepClear[qi])return No("keep clear");
     if(routeDist(px,pz)<5)return No("route");
     if(blocked(px,pz))return No("built");
     // Cut the terrain quads that share this vertex.
     for(int dz=-1;dz<=0;dz++)for(int dx=-1;dx<=0;dx++){if(!g.In(x+dx,z+dz))continue;int qq=g.Idx(x+dx,z+dz);if(!holes[qq]){holes[qq]=true;holeN++;}}
   }
   // A shell that covers no cells, or is buried everywhere, cuts nothing and so is rejected.
   if(inShell==0||holeN==0)return No("no holes");
   // A plugged shaft leaves the plan valid; only ChimneyWhy records the reason and ChimneyTop
   // keeps its value.
   Chimney(L,inp,plan,holes,ref holeN,keepClear,water,routeDist,blocked);
   plan.Holes=holes;plan.HoleQuads=holeN;
   plan.Buried=(float)buried/inShell;
   if(plan.Buried<0.15f)return No("not buried");
   return plan;
 }

 /// <summary>
 /// Open a shaft up through the roof where the hill around it allows; otherwise leave it
 /// plugged and record why.
 /// </summary>
 static void Chimney(MountainLayout L,GenInput inp,GrottoPlan plan,bool[] holes,ref int holeN,
   bool[] keepClear,bool[] water,Func<float,float,float> routeDist,Func<float,float,bool> blocked){
   var g=L.Terrain;
   var ch=plan.ToSlot(GrottoShape.Chimney);
   float r=GrottoShape.ChimneyR;
   if(!g.Contains(ch.x,ch.z)){plan.ChimneyWhy="off grid";return;}
   // Sample two rings around the shaft: the ground there must be clear of water, the route,
   // buildings and vanilla rock.
   float minT=float.MaxValue,maxT=float.MinValue;
   for(int k=0;k<16;k++){
     float a=k*Mathf.PI/8;
     foreach(float ring in new[]{r+0.5f,r+2f}){
       float x=ch.x+Mathf.Cos(a)*ring,z=ch.z+Mathf.Sin(a)*ring;
       if(!g.Contains(x,z)){plan.ChimneyWhy="off grid";return;}
       float t=g.Sample(x,z);minT=Math.Min(minT,t);maxT=Math.Max(maxT,t);
       int ci=g.Idx(g.Ix(x),g.Jz(z));
       if(water[ci]){plan.ChimneyWhy="water";return;}
       if(routeDist(x,z)<4){plan.ChimneyWhy="route";return;}
       if(blocked(x,z)){plan.ChimneyWhy="built";return;}
       if(!float.IsNaN(inp.External(x,z))){plan.ChimneyWhy="vanilla";return;}
     }
   }
   float roofY=plan.Pos.y+15f;
   // When all the ground around the shaft lies below the roof level, the shaft opens at the roof
   // and no terrain is cut.
   if(maxT<roofY-.5f){plan.ChimneyTop=roofY;plan.ChimneyWhy="opens in the outcrop's top";return;}
   // Ground more than three metres under the roof counts as three; a spread of more than
   // twelve metres around the shaft is too steep to open it.
   minT=Math.Max(minT,roofY-3f);
   if(maxT-minT>12f){plan.ChimneyWhy=$"steep {maxT-minT:F1} m";return;}
   plan.ChimneyTop=maxT+0.25f;plan.ChimneyLow=minT;
   // Cut every terrain quad within the shaft's radius, sampled at half a cell.
   int holeW=0;
   for(float x=ch.x-r-1.5f;x<=ch.x+r+1.5f;x+=g.Cell*.5f)
   for(float z=ch.z-r-1.5f;z<=ch.z+r+1.5f;z+=g.Cell*.5f){
     // Cutting reaches 0.7 m past the shaft's radius so that no quad edge crosses the opening.
     if((x-ch.x)*(x-ch.x)+(z-ch.z)*(z-ch.z)>(r+.7f)*(r+.7f)||!g.Contains(x,z))continue;
     int qi=g.Idx(g.Ix(x),g.Jz(z));
     if(!holes[qi]){holes[qi]=true;holeN++;holeW++;}
   }
   plan.ChimneyWhy=$"up to {plan.ChimneyTop-plan.Pos.y:F1} m over the floor ({holeW} terrain quads opened)";
 }

 /// <summary>Is a world point inside the outcrop, not behind its skin?</summary>
 public static bool Inside(GrottoPlan plan,Vector3 slot,float margin=1f){
   var l=plan.ToLocal(slot);
   float top=GrottoShape.ShellTop(l.x,l.z);
   // Points outside the shell's footprint are never inside, whatever their height.
   return!float.IsNaN(top)&&l.y<top+margin;
 }

 /// <summary>
 /// Drop placed scenery, forage, critters, loot spots, wind faces and vents that sit in the rock.
 /// Large pieces are probed around their anchor, and nothing may stand over an open shaft.
 /// </summary>
 public static void Clean(MountainLayout L){
   var p=L.Grotto;
   var ch=p.ToSlot(GrottoShape.Chimney);
   int dropped=L.Props.RemoveAll(q=>{
     var w=q.Pos;
     if(Inside(p,w))return true;
     // Nothing stands over an open shaft; large pieces are kept further away.
     if(!float.IsNaN(p.ChimneyTop)&&new Vector2(w.x-ch.x,w.z-ch.z).magnitude<GrottoShape.ChimneyR+(IsMassive(q.Model)?6:2.5f))return true;
     // The mesh can reach out past its anchor: probe around it, at the anchor and, for large
     // pieces, three metres below, and drop the piece if its footprint enters the shell.
     float rr=IsMassive(q.Model)?9*Mathf.Max(1,q.Scale):4;
     // Probe rings lie at half and full radius in twelve directions; a large piece of scale 2 is
     // probed out to 18 m.
     foreach(float up in IsMassive(q.Model)?new float[]{0,-3}:new float[]{0}) for(int k=1;k<=2;k++)for(int a=0;a<12;a++){
       float ang=a*Mathf.PI/6,rk=rr*k/2;
       if(Inside(p,w+new Vector3(Mathf.Cos(ang)*rk,up,Mathf.Sin(ang)*rk),.5f))return true;
     }
     return false;
   });
   int ff=L.Forage.RemoveAll(q=>Inside(p,q.Item1));
   int fc=L.Critters.RemoveAll(q=>Inside(p,q.Item1));
   int fl=L.LootSpots.RemoveAll(q=>Inside(p,q));
   int fw=L.WindFaces.RemoveAll(q=>Inside(p,q.Item1));
   int fv=L.Vents.RemoveAll(q=>Inside(p,q));
   L.Report.Add($"grotto: {dropped+ff+fc+fl+fw+fv} pieces of dressing inside the outcrop removed");
 }
 internal static bool IsMassive(string m)=>m.StartsWith("rock_")||m.StartsWith("root_")||m.StartsWith("sakura_")||m.Contains("overhang")||m.Contains("massive")||m.Contains("buttress")||m.Contains("bamboo")||m.StartsWith("tree");

 /// <summary>
 /// p is passed by ref only to read its yaw; the result is the local angle plus the plan's yaw.
 /// </summary>
 static float Ry(float local,ref GrottoPlan p)=>p.Yaw+local;

 /// <summary>Torii and lanterns at the entrance, the shrine group, ferns and moss around the
 /// first room and the spring, and the cave's forage and rewards.</summary>
 public static void Dress(MountainLayout L){
   var p=L.Grotto;
   L.Statue = p.ToSlot(GrottoShape.StatueAt);
   L.StatueYaw = Ry(180, ref p);
   L.Props.Add(new Placement("torii_small", p.ToSlot(GrottoShape.Torii), Ry(0,ref p),0.9f,true));
   foreach(var l in GrottoShape.Lanterns)L.Props.Add(new Placement("lantern_stone", p.ToSlot(l), Ry(180,ref p),1,true));

   // Ferns and moss mounds on either side of the entrance.
   foreach(var z in new[]{-2.9f,2.9f}){
     L.Props.Add(new Placement("fern_clump", p.ToSlot(new Vector3(z,0,-0.6f)), Ry(z*20,ref p),1.1f,false,1));
     L.Props.Add(new Placement("moss_mound_0", p.ToSlot(new Vector3(z*0.85f,0,-0.2f)), Ry(z*40,ref p),0.8f,false,1));
   }

   // The shrine: the jizo group, an offering box, a torii and two lanterns, turned along the
   // line from the shrine to the spring (yaw measured from +z).
   var s0=GrottoShape.Shrine;
   var to=GrottoShape.Spring - s0;
   var yb=Mathf.Atan2(to.x,to.z)*Mathf.Rad2Deg; // yaw is measured from +z, so atan2(x,z)
   var across=(Quaternion.Euler(0,yb,0)*Vector3.right).normalized;                        // across the line to the spring
   var toward=(Quaternion.Euler(0,yb,0)*Vector3.forward).normalized;                     // toward the spring
   L.Props.Add(new Placement("jizo_group", p.ToSlot(s0+across*1.9f+toward*0.3f), Ry(yb,ref p),0.75f,true));
   L.Props.Add(new Placement("offering_box", p.ToSlot(s0-across*1.6f+toward*0.3f), Ry(yb,ref p),0.8f,true));
   L.Props.Add(new Placement("torii_small", p.ToSlot(s0+toward*2.4f), Ry(yb,ref p),0.95f,true));
   foreach(float side in new[]{-1f,1f}) L.Props.Add(new Placement("lantern_stone", p.ToSlot(s0+toward*1.5f+across*(1.55f*side)), Ry(yb,ref p),0.85f,true));

   // A ring of ferns and moss around the first room.
   var room=GrottoShape.Rooms[0];
   var spring=GrottoShape.Spring;
   // Ferns and moss stay off the paths, the drinking spot and the spore mushroom.
   var busy=new[]{new Vector3(0,0,9), GrottoShape.VineWall, GrottoShape.Tunnels[1].Points[0],
     GrottoShape.Tunnels[2].Points[0],GrottoShape.Tunnels[3].Points[0],
     GrottoShape.SpringDrink, GrottoShape.SporeMushroom};
   for(int i=0;i<26;i++){
     float a=i/26f*Mathf.PI*2+0.12f;
     var q=new Vector3(room.Center.x+Mathf.Cos(a)*room.RX*.86f, room.Center.y, room.Center.z+Mathf.Sin(a)*room.RZ*.86f);
     // Ring points within 3 m of a path, the drinking spot or the spore mushroom are skipped, so
     // fewer than 26 pieces may be placed.
     bool tooClose=false;foreach(var b in busy){var w=new Vector2(q.x-b.x,q.z-b.z);if(w.magnitude<3f){tooClose=true;break;}}
     if(tooClose)continue;
     L.Props.Add(new Placement(i%3==2?"moss_mound_0":"fern_clump", p.ToSlot(q), Ry(i*47,ref p),i%3==2?1.1f:1.25f,false,1));
   }
   // Seven ferns around the spring, outside the water.
   for(int a=0;a<7;a++){
     float ang=a/7f*Mathf.PI*2+0.5f;
     var q=spring+new Vector3(Mathf.Cos(ang),0,Mathf.Sin(ang))*(GrottoShape.SpringRadius+0.9f);
     var w2=new Vector2(q.x-GrottoShape.SpringDrink.x,q.z-GrottoShape.SpringDrink.z);
     if(w2.magnitude<2f)continue;                       // never at the drinking spot
     var w=new Vector2(q.x-s0.x,q.z-s0.z);if(w.magnitude<3.8f)continue;// and clear of the shrine group
     L.Props.Add(new Placement("fern_clump", p.ToSlot(q), Ry(a*61,ref p),1f,false,1));
   }
   foreach(var m in GrottoShape.GlowMushrooms)L.Forage.Add((p.ToSlot(m),"Mushroom Glow"));
   foreach(var m in GrottoShape.Shiitake)      L.Forage.Add((p.ToSlot(m),"SakuraShiitake"));
   // The reward and the treasure's drop.
   L.Forage.Add((p.ToSlot(GrottoShape.TainaiReward),"SakuraHikariGoke"));
   L.Forage.Add((p.ToSlot(GrottoShape.Treasure+new Vector3(0,0.75f,0)),"SakuraKamiShizuku"));
   foreach(float z in new[]{-1.8f,1.8f}) L.Props.Add(new Placement("lantern_stone", p.ToSlot(GrottoShape.LakeShore+new Vector3(z,0,-0.4f)), Ry(180,ref p),0.8f,true));
   L.Forage.Add((p.ToSlot(GrottoShape.UpperLoot),"SakuraOnigiri"));// what is up there for whoever climbs the shaft
   L.Forage.Add((p.ToSlot(GrottoShape.Meanie+Vector3.up*1.01f),"SakuraBruceTheMeanie"));
   L.Report.Add("grotto: dressed (torii, lanterns, shrine, jizo, glowing mushrooms)");
 }
 /// <summary>Keep everything else off the cut quads, the ground around an open shaft and the
 /// apron in front of the mouth.</summary>
 static void Mark(MountainLayout L,GrottoPlan plan,bool[] keepClear){
   var g=L.Terrain;
   for(int i=0;i<plan.Holes.Length;i++)if(plan.Holes[i])keepClear[i]=true;// never a path or a bench inside the outcrop
   if(!float.IsNaN(plan.ChimneyTop)){
     var ch=plan.ToSlot(GrottoShape.Chimney);
     // The grid spans ±6 m, but dx²+dz² < 30 keeps about a 5.5 m circle around the shaft.
     for(float dx=-6;dx<=6;dx+=.6f)
     for(float dz=-6;dz<=6;dz+=.6f)
       if(dx*dx+dz*dz<30&&g.Contains(ch.x+dx,ch.z+dz))
         keepClear[g.Idx(g.Ix(ch.x+dx),g.Jz(ch.z+dz))]=true;
   }
   // The strip is 8 m wide and reaches 7 m out from the mouth, wider than the apron Try checked,
   // so nothing is placed in front of the entrance.
   for(float dx=-4;dx<=4;dx+=.6f)for(float dz=-7;dz<=0;dz+=.6f){
     var q=plan.ToSlot(new Vector3(dx,0,dz));
     if(g.Contains(q.x,q.z))keepClear[g.Idx(g.Ix(q.x),g.Jz(q.z))]=true;
   }
 }

 /// <summary>Can the player walk from the route to the target? A cheapest-path search over the
 /// grid around it, starting from every route cell: only climbing costs, flat ground forgives
 /// small rises, and no path may cost more than maxClimb.</summary>
 public static bool Reachable(MountainLayout L,Vector3 target,float maxClimb){
  var g=L.Terrain;
  // Cells flatter than 50 degrees count as standing ground.
  float stepRise=Mathf.Tan(50*Mathf.Deg2Rad)*g.Cell, upCos=Mathf.Cos(50*Mathf.Deg2Rad);
  int tx=g.Ix(target.x),tz=g.Jz(target.z);
  // Search a window of 50 m around the target.
  int R=Mathf.CeilToInt(50f/g.Cell);
  int x0=Math.Max(0,tx-R),x1=Math.Min(g.W-1,tx+R);
  int z0=Math.Max(0,tz-R),z1=Math.Min(g.H-1,tz+R);
  int W=x1-x0+1,H=z1-z0+1;
  var best=new float[W*H];for(int k=0;k<best.Length;k++)best[k]=float.PositiveInfinity;
  var open=new SortedSet<(float cost,int cell)>();
  foreach(var pt in L.RoutePath){
    int x=g.Ix(pt.x),zz=g.Jz(pt.z);
    if(x<x0||x>x1||zz<z0||zz>z1)continue;
    int k=(zz-z0)*W+(x-x0);
    // Every route cell in the window starts at cost zero; a cell already seeded is skipped so it
    // enters the open set once.
    if(best[k]>0){best[k]=0;open.Add((0,k));}
  }
  while(open.Count>0){
    var (cost,k)=open.Min;open.Remove(open.Min);
    // SortedSet cannot lower a key, so a cell may be queued more than once; an entry costing more
    // than the best recorded for that cell is stale and skipped.
    if(cost>best[k])continue;
    int x=k%W+x0,z=k/W+z0;
    // Reaching any of the nine cells around the target counts as arriving, so a target cell that
    // is itself too steep or sunk still passes.
    if(Math.Abs(x-tx)<=1&&Math.Abs(z-tz)<=1)return true;
    float h0=g[x,z];
    for(int oz=-1;oz<=1;oz++)for(int ox=-1;ox<=1;ox++){
      if(ox==0&&oz==0)continue;
      int nx=x+ox,nz=z+oz;
      if(nx<x0||nx>x1||nz<z0||nz>z1)continue;
      float h1=g[nx,nz];
      // A NaN height, or ground more than 8 m below the current cell, is never entered, even
      // though descending otherwise costs nothing.
      if(float.IsNaN(h1)||h0-h1>8)continue;                 // a drop of more than 8 m is not walked
      bool flat=g.Normal(nx,nz).y>=upCos;
      float c=cost+Math.Max(0,h1-h0);                        // only going UP costs
      // Flat ground forgives a small step; on flat ground the climb so far is forgiven unless
      // it is already too much.
      if(flat&&Math.Abs(h1-h0)<=stepRise*1.5f)c=0; else if(flat)c=c>maxClimb?c:0;
      int k1=(nz-z0)*W+(nx-x0);
      if(!(c>maxClimb)&&c<best[k1]){best[k1]=c;open.Add((c,k1));}
    }
  }
  return false;
 }
}
}
