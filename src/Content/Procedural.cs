/*
 * Builds procedural meshes into MeshData: a subdivided unit icosphere, which Rock deforms with
 * seeded noise, and tubes extruded along polylines, which the coral, sponge and sea-whip builders
 * assemble from random parameters. The disc corals and terrain are built as their own grids. Each
 * builder seeds its own Random from the caller's seed, so the same seed gives the same mesh.
 * Vertices carry a colour and an extra Vector4 holding sway and height terms. RawImage wraps a
 * tightly packed BGRA byte buffer and converts it to and from SkiaSharp bitmaps and PNG files.
 */
using System.Numerics;

namespace Reef.Content;

/// Procedural meshes for the reef: icosphere geometry, noise-deformed rocks, coral tube
/// extrusion, sponges, sea whips, disc corals and terrain.
public static class Procedural
{
    public static MeshData Icosphere(int subdiv)
    {
        // The golden ratio puts the twelve (±1, ±t, 0) vertices of a regular icosahedron at their
        // corners. After normalising, they lie on the unit sphere.
        float t=(1+MathF.Sqrt(5))/2;
        var verts=new List<Vector3>{
            new(-1,t,0),new(1,t,0),new(-1,-t,0),new(1,-t,0),
            new(0,-1,t),new(0,1,t),new(0,-1,-t),new(0,1,-t),
            new(t,0,-1),new(t,0,1),new(-t,0,-1),new(-t,0,1)};
        for(int i=0;i<verts.Count;i++) verts[i]=Vector3.Normalize(verts[i]);
        var faces=new List<(int,int,int)>{(0,11,5),(0,5,1),(0,1,7),(0,7,10),(0,10,11),(1,5,9),(5,11,4),(11,10,2),(10,7,6),(7,1,8),(3,9,4),(3,4,2),(3,2,6),(3,6,8),(3,8,9),(4,9,5),(2,4,11),(6,2,10),(8,6,7),(9,8,1)};
        var cache=new Dictionary<long,int>();
        // Packs the smaller index into the high 32 bits and the larger into the low 32 bits. Both
        // faces sharing an edge therefore get the same key and reuse one midpoint instead of
        // adding a duplicate vertex.
        int Mid(int a,int b){ long key=a<b?((long)a<<32 | (uint)b):((long)b<<32 | (uint)a);
            if(cache.TryGetValue(key,out var v))return v;
            var m=Vector3.Normalize((verts[a]+verts[b])*0.5f); verts.Add(m); cache[key]=verts.Count-1; return verts.Count-1;}
        // Each pass splits every triangle into three corner triangles and one centre triangle, so
        // after s passes there are 20·4^s faces. Subdiv 0 leaves the 12 vertices and 20 faces.
        for(int s=0;s<subdiv;s++){var nf=new List<(int,int,int)>();foreach(var (p,q,r) in faces){var a=Mid(p,q);var b=Mid(q,r);var c=Mid(r,p);nf.Add((p,a,c));nf.Add((q,b,a));nf.Add((r,c,b));nf.Add((a,b,c));}faces=nf;}
        var m=new MeshData();
        // On a unit sphere the position is also the outward normal.
        foreach(var v in verts)m.Add(new Vertex(v,v,Vector2.Zero,Vector4.One,Vector4.Zero));
        foreach(var (a,b,c) in faces)m.Tri((uint)a,(uint)b,(uint)c);
        return m;
    }

    public static MeshData Rock(int seed)
    {
        return Rock(seed,Reef.Engine.QualityLevel.Current.RockSubdiv);
    }

    /// A seeded, noise-deformed icosphere flattened at its foot; the colour alpha carries
    /// an exposure/height shading term.
    public static MeshData Rock(int seed, int subdiv)
    {
        var md=Icosphere(subdiv); var r=new Random(seed);
        var sc=new Vector3(1f+(float)r.NextDouble()*0.6f,0.55f+(float)r.NextDouble()*0.35f,0.8f+(float)r.NextDouble()*0.5f);
        var off=new Vector3((float)r.NextDouble()*50,(float)r.NextDouble()*50,(float)r.NextDouble()*50);
        float minY=float.MaxValue; var radii=new float[md.V.Count];
        for(int i=0;i<md.V.Count;i++){var vt=md.V[i];var p=vt.Pos;
            float big=Noise.Fbm3(p*1.4f+off,4,seed),mid=Noise.Fbm3(p*5.5f+off*1.3f,3,seed+7),faceting=MathF.Pow(MathF.Abs(Noise.Fbm3(p*3.2f+off*0.7f,3,seed+3)-0.5f)*2,0.6f);
            float micro=subdiv>=4?(Noise.Fbm3(p*11f+off*2.1f,2,seed+11)-0.5f)*(subdiv>=5?0.05f:0.035f):0;
            // Quantises the large noise into six terrace levels, with a smoothstep ramp over the
            // 0.3–0.7 part of each fraction. For big=0.5, terrace=1.65 and st=0.875, which eases
            // to about 0.957, so step=(1+0.957)/6·0.06≈0.0196.
            float terrace=big*0.55f*6; float st=Math.Clamp((terrace-MathF.Floor(terrace)-0.3f)/0.4f,0,1); float step=subdiv>=4?(MathF.Floor(terrace)+st*st*(3-2*st))/6*0.06f:0;
            // The unscaled radius is stored for exposure shading. Only the scaled position moves,
            // and minY tracks the lowest Y.
            var np=p*((radii[i]=0.62f+big*0.55f*0.92f+step+mid*0.12f-(1-faceting)*0.08f+micro)*sc); vt.Pos=np;md.V[i]=vt; minY=MathF.Min(minY,np.Y);}
        // Vertices within 0.25 of the lowest point are squashed to a quarter of their depth below
        // that foot level. The mesh is then lifted so the foot sits at y=0.05; the lowest point
        // ends at −0.0125.
        for(int i=0;i<md.V.Count;i++){var v=md.V[i];var foot=minY+0.25f;if(v.Pos.Y<foot)v.Pos.Y=foot+(v.Pos.Y-foot)*0.25f;v.Pos.Y-=foot-0.05f;md.V[i]=v;}
        md.RecalcNormals(); float meanR=radii.Average();
        // Exposure brightens vertices pushed out past the mean radius. One 0.1 above the mean
        // gives 0.35+0.75=1.1, clamped to 1. Height raises alpha with Y from 0.55 up to 1.
        for(int i=0;i<md.V.Count;i++){var v=md.V[i];float exposure=Math.Clamp((radii[i]-meanR)*3.5f+0.75f,0.35f,1f);float height=Math.Clamp(0.55f+v.Pos.Y*0.8f,0.55f,1f);float tintVary=0.92f;v.Col=new Vector4(tintVary,tintVary*0.97f,tintVary*0.92f,exposure*height);
            md.V[i]=v;}
        return md;
    }

    /// Extrudes a ring of the given number of sides along a polyline; optionally closes the end with a cone cap.
    private static void Tube(MeshData md, IReadOnlyList<Vector3> pts, IReadOnlyList<float> radii, int sides, Vector4 colA, Vector4 colB, float swayBase, float swayTop, float heightNorm, bool capEnd, float capCol = 1.25f)
    {
        // Each ring has exactly `sides` vertices with no seam duplicate, so ring i's vertex s sits
        // at baseIdx+i·sides+s. Carrying the previous up vector from ring to ring keeps
        // consecutive frames aligned.
        uint baseIdx=(uint)md.V.Count; int n=pts.Count; var prevUp=Vector3.UnitX;
        for(int i=0;i<n;i++){
            // The last point has no successor, so its direction comes from the previous segment.
            var dir=Vector3.Normalize(i<n-1?pts[i+1]-pts[i]:pts[i]-pts[i-1]);
            // Falls back to the Z axis when the direction is parallel to the carried up vector,
            // where the cross product would vanish.
            var side=Vector3.Cross(dir,prevUp); if(side.LengthSquared()<0.0001f) side=Vector3.Cross(dir,Vector3.UnitZ);
            side=Vector3.Normalize(side); var up=Vector3.Normalize(Vector3.Cross(side,dir)); prevUp=up;
            // Squaring t keeps most of the tube near colA and shifts toward colB mainly toward the
            // end.
            float t=(float)i/(n-1); var col=Vector4.Lerp(colA,colB,t*t);
            for(int s=0;s<sides;s++){float ang=(float)s/sides*MathF.PI*2; var nrm=side*MathF.Cos(ang)+up*MathF.Sin(ang);
                float sway=swayBase+(swayTop-swayBase)*t;
                // The extra Vector4 holds sway, interpolated from base to tip, and a height term
                // blending 60% of the caller's heightNorm with 40% of the position along the tube.
                md.Add(new Vertex(pts[i]+nrm*radii[i],nrm,new Vector2((float)s/sides,t),new Vector4(col.X,col.Y,col.Z,1),new Vector4(sway,Math.Clamp(heightNorm*0.6f+t*0.4f,0,1),0,0)));}
        }
        for(int i=0;i<n-1;i++) for(int s=0;s<sides;s++){
            // c and d are the same two ring positions one ring further on, so each quad between
            // rings becomes two triangles.
            uint a=baseIdx+(uint)(i*sides+s), b=baseIdx+(uint)(i*sides+(s+1)%sides), c=a+(uint)sides, d=b+(uint)sides;
            md.Tri(a,c,b); md.Tri(b,c,d);}
        if(capEnd){
            var tip=pts[n-1]; var dir=Vector3.Normalize(pts[n-1]-pts[n-2]); var cc=colB*capCol;
            // The apex sticks out 0.8 radius past the last point. Its colour is colB scaled by
            // capCol, and it gets full sway and height.
            uint apex=md.Add(new Vertex(tip+dir*radii[n-1]*0.8f,dir,new Vector2(0.5f,1),new Vector4(cc.X,cc.Y,cc.Z,1),new Vector4(swayTop,1,0,0)));
            uint ring=baseIdx+(uint)((n-1)*sides);
            for(int s=0;s<sides;s++) md.Tri(ring+(uint)s,apex,ring+(uint)((s+1)%sides));
        }
    }

    public static MeshData BranchingCoral(int seed, int palette)
    {
        var rnd=new Random(seed); var md=new MeshData();
        var (ca,cb)=CoralPalettes[palette%CoralPalettes.Length];
        void Branch(Vector3 p,Vector3 dir,float len,float rad,int depth){
            // Five segments per branch. The radius tapers linearly to 65% of the start at the tip.
            var pts=new List<Vector3>{p}; var rs=new List<float>{rad}; int segs=5; var d=dir;
            for(int g=1;g<=segs;g++){
                // The jitter has a constant upward component, so branches drift upward as they
                // grow.
                d=Vector3.Normalize(d+new Vector3((float)rnd.NextDouble()-0.5f,0.35f,(float)rnd.NextDouble()-0.5f)*0.25f);
                p+=d*(len/segs); pts.Add(p); rs.Add(rad*(1f-0.35f*g/segs));}
            float hn=Math.Clamp(pts[0].Y/0.9f,0,1);
            // Only leaf branches (depth 0) get a cone cap and the full tip colour. heightNorm
            // reaches 1 for branches starting at Y 0.9 or higher.
            Tube(md,pts,rs,7,Vector4.Lerp(ca,cb,hn*0.5f),depth==0?cb:Vector4.Lerp(ca,cb,0.6f),0,0,hn,depth==0);
            if(depth!=0){
                int kids=2+rnd.Next(2);
                for(int i=0;i<kids;i++){
                    float ang=(float)(rnd.NextDouble()*Math.PI*2);
                    var nd=Vector3.Normalize(d+new Vector3(MathF.Cos(ang),0.2f,MathF.Sin(ang))*(0.55f+(float)rnd.NextDouble()*0.35f));
                    // Children start at the parent's tip, using 62–82% of its length and 85% of
                    // its tip radius. Depth 3 from the trunk gives four generations.
                    Branch(p,nd,len*(0.62f+(float)rnd.NextDouble()*0.2f),rs[^1]*0.85f,depth-1);}
            }
        }
        int trunks=3+rnd.Next(3);
        for(int i=0;i<trunks;i++){
            // Trunks are spaced evenly around the circle, each shifted by up to one radian.
            float ang=(float)i/trunks*MathF.PI*2+(float)rnd.NextDouble();
            var dir=Vector3.Normalize(new Vector3(MathF.Cos(ang)*0.45f,1,MathF.Sin(ang)*0.45f));
            Branch(new Vector3(MathF.Cos(ang)*0.05f,0,MathF.Sin(ang)*0.05f),dir,0.28f+(float)rnd.NextDouble()*0.1f,0.035f,3);}
        return md;
    }

    public static MeshData TubeSponges(int seed, Vector4 color)
    {
        var rnd=new Random(seed); var md=new MeshData();
        int count=3+rnd.Next(4);
        for(int i=0;i<count;i++){
            float ang=(float)(rnd.NextDouble()*Math.PI*2); float dist=(float)rnd.NextDouble()*0.18f;
            var root=new Vector3(MathF.Cos(ang)*dist,0,MathF.Sin(ang)*dist);
            float h=0.25f+(float)rnd.NextDouble()*0.55f; float rad=0.045f+(float)rnd.NextDouble()*0.04f;
            var lean=new Vector3(MathF.Cos(ang),0,MathF.Sin(ang))*(0.15f+(float)rnd.NextDouble()*0.2f);
            var pts=new List<Vector3>(); var rs=new List<float>();
            for(int s=0;s<=8;s++){float v=s/8f;
                // Quadratic lean: the sponge rises straight at its root and bends outward more
                // toward the top.
                pts.Add(root+new Vector3(0,h*v,0)+lean*v*v*h);
                rs.Add(rad*(0.85f+0.3f*v+0.05f*MathF.Sin(v*12f+i)));}
            var col=color*(0.85f+(float)rnd.NextDouble()*0.3f); col.W=1;
            Tube(md,pts,rs,12,col*0.8f,col,0,0.3f,0,false);
            var inner=new List<float>(); foreach(var x in rs) inner.Add(x*0.78f);
            // The inner wall starts at the sixth of nine outer points, so it lines only the upper
            // part of the sponge. It is 78% as wide and darker.
            var ip=pts.Skip(5).ToList(); var ir=inner.Skip(5).ToList();
            uint innerStart=(uint)md.V.Count;
            Tube(md,ip,ir,12,col*0.25f,col*0.45f,0.3f,0.3f,0,false);
            // Flipping the normals of the inner tube makes it face the cavity.
            for(int v=(int)innerStart;v<md.V.Count;v++){var vt=md.V[v];vt.Nrm=-vt.Nrm;md.V[v]=vt;}
            // Reverses the winding of the inner tube's triangles only. It has (points−1)·12 quads
            // at six indices each, all at the end of the index list because it has no cap.
            for(int k=md.I.Count-(ip.Count-1)*12*6;k<md.I.Count;k+=3) (md.I[k+1],md.I[k+2])=(md.I[k+2],md.I[k+1]);
            // The outer tube has no cap, so its last 12 vertices are its mouth ring, just before
            // innerStart. This strip joins that ring to the inner tube's last ring to close the
            // lip, facing out of the mouth like the walls face out of the tube.
            int sides=12; uint outerRim=innerStart-(uint)sides, innerRim=(uint)(md.V.Count-sides);
            for(int s=0;s<sides;s++){
                uint a=outerRim+(uint)s, b=outerRim+(uint)((s+1)%sides), c=innerRim+(uint)s, d=innerRim+(uint)((s+1)%sides);
                md.Tri(a,c,b); md.Tri(b,c,d);}
        }
        return md;
    }

    public static MeshData SeaWhips(int seed, Vector4 color)
    {
        var rnd=new Random(seed); var md=new MeshData();
        int count=4+rnd.Next(5);
        for(int i=0;i<count;i++){
            float ang=(float)(rnd.NextDouble()*Math.PI*2);
            var root=new Vector3(MathF.Cos(ang)*0.06f,0,MathF.Sin(ang)*0.06f);
            float h=0.6f+(float)rnd.NextDouble()*0.8f;
            var lean=new Vector3(MathF.Cos(ang),0,MathF.Sin(ang))*(0.1f+(float)rnd.NextDouble()*0.25f);
            var pts=new List<Vector3>(); var rs=new List<float>();
            for(int s=0;s<=10;s++){float v=s/10f;
                pts.Add(root+new Vector3(0,h*v,0)+lean*v*v*h);
                // Sea whip radius tapers to 40% of its base at the tip, and sway runs from 0 at
                // the root to 1 at the tip.
                rs.Add(0.014f*(1f-0.6f*v));}
            var col=color*(0.85f+(float)rnd.NextDouble()*0.3f); col.W=1;
            Tube(md,pts,rs,6,col*0.75f,col*1.1f,0,1,0,true,1.1f);
        }
        return md;
    }

    public static MeshData DiscCorals(int seed, Vector4 color, Vector4 centre)
    {
        var rnd=new Random(seed); var md=new MeshData();
        int count=3+rnd.Next(6);
        for(int i=0;i<count;i++){
            float ang=(float)(rnd.NextDouble()*Math.PI*2); float dist=(float)rnd.NextDouble()*0.25f;
            var c=new Vector3(MathF.Cos(ang)*dist,0.02f,MathF.Sin(ang)*dist);
            float rad=0.05f+(float)rnd.NextDouble()*0.05f;
            var up=Vector3.Normalize(new Vector3(((float)rnd.NextDouble()-0.5f)*0.8f,1,((float)rnd.NextDouble()-0.5f)*0.8f));
            // Up always has Y=1 before normalising, so it is never parallel to the X axis and the
            // cross product stays non-zero.
            var ax=Vector3.Normalize(Vector3.Cross(up,Vector3.UnitX)); var az=Vector3.Cross(ax,up);
            int rings=5, segs=24; uint start=(uint)md.V.Count;
            // Ring 0 has t=0, so all 24 of its vertices sit at the disc centre.
            for(int r=0;r<=rings;r++){float t=(float)r/rings;
                for(int s=0;s<segs;s++){float a=(float)s/segs*MathF.PI*2;
                    float ripple=MathF.Sin(a*14f)*0.004f*t;
                    // The dome lifts the centre by a quarter of the radius and dips the rim to
                    // −0.05·rad. The ripple adds 14 waves whose height grows toward the rim.
                    float dome=(1-t*t)*rad*0.25f-t*rad*0.05f;
                    var pos=c+(ax*MathF.Cos(a)+az*MathF.Sin(a))*rad*t+up*(dome+ripple);
                    // The colour reaches the outer colour at t=0.625 and stays there out to the
                    // rim.
                    var col=Vector4.Lerp(centre,color,MathF.Min(1,t*1.6f)); col.W=1;
                    md.Add(new Vertex(pos,up,new Vector2(t,a),col,new Vector4(0.1f*t,0.9f,0,0)));}}
            for(int r=0;r<rings;r++) for(int s=0;s<segs;s++){
                uint a=start+(uint)(r*segs+s), b=start+(uint)(r*segs+(s+1)%segs);
                md.Tri(a,b,a+(uint)segs); md.Tri(b,b+(uint)segs,a+(uint)segs);}
        }
        md.RecalcNormals();
        return md;
    }

    public static MeshData Terrain(float x0, float x1, float z0, float z1, float step, Func<float,float,float> height)
    {
        var md=new MeshData();
        // Rounding the cell count up can extend the grid past x1 or z1. For x0=0, x1=10 and step 3
        // there are 5 columns, ending at 12.
        int nx=(int)MathF.Ceiling((x1-x0)/step)+1, nz=(int)MathF.Ceiling((z1-z0)/step)+1;
        for(int j=0;j<nz;j++) for(int i=0;i<nx;i++){
            float x=x0+i*step, z=z0+j*step, y=height(x,z), e=step*0.5f;
            // The normal comes from central differences half a step either side. It equals the
            // negated height gradient with 1 as its Y term, then normalised.
            var n=Vector3.Normalize(new Vector3(height(x-e,z)-height(x+e,z),2*e,height(x,z-e)-height(x,z+e)));
            md.Add(new Vertex(new Vector3(x,y,z),n,new Vector2(x,z),Vector4.One,Vector4.Zero));}
        for(int j=0;j<nz-1;j++) for(int i=0;i<nx-1;i++){
            // Vertices are stored row by row, so c and d are the same columns one row further in
            // z.
            uint a=(uint)(j*nx+i), b=a+1, c=a+(uint)nx, d=c+1;
            md.Tri(a,c,b); md.Tri(b,c,d);}
        return md;
    }

    /// <summary>
    /// Each pair is a base colour and a tip colour. BranchingCoral picks a pair by palette index
    /// modulo the array length.
    /// </summary>
    public static readonly (Vector4,Vector4)[] CoralPalettes={
        (new(0.55f,0.42f,0.3f,1),new(0.62f,0.45f,0.95f,1)),
        (new(0.35f,0.55f,0.75f,1),new(0.75f,0.95f,1,1)),
        (new(0.8f,0.6f,0.45f,1),new(0.95f,0.85f,0.7f,1)),
        (new(0.85f,0.35f,0.55f,1),new(1,0.75f,0.85f,1)),
        (new(0.4f,0.62f,0.35f,1),new(0.75f,1,0.6f,1))};
}

public sealed record RawImage(byte[] Bgra, int W, int H)
{
    /// <summary>
    /// Pins the managed array so Skia can write into it. Reading with a BGRA, unpremultiplied image
    /// info and a row stride of w·4 converts any source format into a tightly packed buffer.
    /// </summary>
    public static RawImage FromSk(SkiaSharp.SKBitmap bmp) { int w=bmp.Width,h=bmp.Height; var bgra=new byte[w*h*4]; var gc=System.Runtime.InteropServices.GCHandle.Alloc(bgra,System.Runtime.InteropServices.GCHandleType.Pinned); try{using var pm=bmp.PeekPixels(); pm.ReadPixels(new SkiaSharp.SKImageInfo(w,h,SkiaSharp.SKColorType.Bgra8888,SkiaSharp.SKAlphaType.Unpremul),gc.AddrOfPinnedObject(),w*4);}finally{gc.Free();} return new RawImage(bgra,w,h);}
    public static RawImage Decode(Stream s) { using var bmp=SkiaSharp.SKBitmap.Decode(s); return FromSk(bmp); }
    /// <summary>
    /// Copies the buffer into a new BGRA bitmap, encodes it as PNG and creates the target directory
    /// if it is missing.
    /// </summary>
    public void SavePng(string path) { var info=new SkiaSharp.SKImageInfo(W,H,SkiaSharp.SKColorType.Bgra8888,SkiaSharp.SKAlphaType.Unpremul);using var bmp=new SkiaSharp.SKBitmap(info); System.Runtime.InteropServices.Marshal.Copy(Bgra,0,bmp.GetPixels(),Bgra.Length); using var img=SkiaSharp.SKImage.FromBitmap(bmp); using var data=img.Encode(SkiaSharp.SKEncodedImageFormat.Png,90); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); using var fs=File.Create(path); data.SaveTo(fs); }
}
