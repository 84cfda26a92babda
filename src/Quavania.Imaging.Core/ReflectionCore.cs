/*
 * Applies two effects to 16-bit RGB rasters: a motion blur that averages many transformed copies
 * of the image, and a mirror or kaleidoscope reflection with an optional water ripple. Each Render
 * validates its settings, allocates a new Raster the size of the input and fills its rows in
 * parallel. Both read the source only through Raster.Sample's clamped bilinear lookup. Raster
 * stores three interleaved channels per pixel in row-major order and converts to and from 8-bit
 * bytes, resizes, thumbnails and crops.
 */
using System.Diagnostics.CodeAnalysis;
namespace Quavania.Imaging;
/// <summary>
/// Validate throws for an unknown mode, any non-finite value, Strength or Blend outside 0–100,
/// Angle outside ±180 degrees, or Samples outside 16–256.
/// </summary>
public record MovementSettings(string Mode, double Strength, double Angle, double Blend, int Samples){public void Validate(){string[] m=["directional","rotation","zoom","jcurve","scurve"];if(!m.Contains(Mode)||!double.IsFinite(Strength)||Strength<0||Strength>100||!double.IsFinite(Angle)||Angle<-180||Angle>180||!double.IsFinite(Blend)||Blend<0||Blend>100||Samples<16||Samples>256)throw new ArgumentException("Invalid movement settings");}}
public static class Movement
{
 static (double,double) Bezier(double t,(double,double)a,(double,double)b,(double,double)c,(double,double)d)=>((1-t)*(1-t)*(1-t)*a.Item1+3*(1-t)*(1-t)*t*b.Item1+3*(1-t)*t*t*c.Item1+t*t*t*d.Item1,(1-t)*(1-t)*(1-t)*a.Item2+3*(1-t)*(1-t)*t*b.Item2+3*(1-t)*t*t*c.Item2+t*t*t*d.Item2);
 /// <summary>
 /// Traces a fixed path at 1025 points and sums its arc length. It then picks count points evenly
 /// spaced by length, centres them on their mean and divides by the larger extent of the path's
 /// bounding box. For jcurve, a straight drop for u below .55 leads into a cubic; scurve joins two
 /// cubics at the origin.
 /// </summary>
 public static (double,double)[] Curve(string mode,int count)
 {
  var p=new (double,double)[1025];var len=new double[1025];
  for(int i=0;i<=1024;i++)
  {
   double u=i/1024.0;
   p[i]=mode=="jcurve"?
    (u<.55?(.25,.5-(u/.55)*.65):Bezier((u-.55)/.45,(.25,-.15),(.25,-.65),(-.45,-.65),(-.45,-.15))):
    (u<.5?Bezier(u*2,(.25,.45),(-.35,.65),(-.55,.10),(0,0)):Bezier((u-.5)*2,(0,0),(.55,-.10),(.35,-.65),(-.25,-.45)));
   if(i>0)len[i]=len[i-1]+Math.Sqrt(Math.Pow(p[i].Item1-p[i-1].Item1,2)+Math.Pow(p[i].Item2-p[i-1].Item2,2));
  }
  var r=new (double,double)[count];int k=1;
  for(int j=0;j<count;j++)
  {
   // Validate keeps count at 16 or more, so count-1 is never zero. dist only grows, so k only
   // moves forward; at j=0 dist is 0 and f is 0, which returns p[0].
   double dist=len[^1]*j/(count-1);while(k<1024&&len[k]<dist)k++;
   double f=(dist-len[k-1])/(len[k]-len[k-1]);
   r[j]=(p[k-1].Item1+(p[k].Item1-p[k-1].Item1)*f,p[k-1].Item2+(p[k].Item2-p[k-1].Item2)*f);
  }
  // span is measured on the dense path p, not the resampled points.
  double mx=r.Average(v=>v.Item1), my=r.Average(v=>v.Item2),span=Math.Max(p.Max(v=>v.Item1)-p.Min(v=>v.Item1),p.Max(v=>v.Item2)-p.Min(v=>v.Item2));
  return r.Select(v=>((v.Item1-mx)/span,(v.Item2-my)/span)).ToArray();
 }
 public static Raster Render(Raster input,MovementSettings s)
 {
  s.Validate();
  // Strength or Blend of zero returns a copy with cloned pixels, so the result never shares the
  // input's array.
  if(s.Strength==0||s.Blend==0)return new Raster(input.Width,input.Height,(ushort[])input.Pixels.Clone());
  Raster linear=Raster.Empty(input.Width,input.Height);
  // Maps every 16-bit code through a power curve so that samples are averaged in linear light;
  // Encode applies the inverse exponent.
  var lut=Enumerable.Range(0,65536).Select(i=>Math.Pow(i/65535.0,2.19921875)*65535).ToArray();
  for(int i=0;i<linear.Pixels.Length;i++)linear.Pixels[i]=Raster.Quantum(lut[input.Pixels[i]]);
  Raster result=Raster.Empty(input.Width,input.Height);
  // diag is half the shorter side times strength, e.g. 1000x600 at strength 50 gives 150 pixels.
  double angle=s.Angle*Math.PI/180,strength=s.Strength/100,blend=s.Blend/100,diag=Math.Min(input.Width,input.Height)*strength/2;
  var curve=s.Mode is "jcurve" or "scurve"?Curve(s.Mode,s.Samples):[];
  var transforms=new(double,double,double,double,double)[s.Samples];
  for(int n=0;n<s.Samples;n++)
  {
   // z runs from 0 to 1 across the samples. Zoom falls through to the last else: scale drops from
   // 1 at z=0 to 1/(1+strength) at z=1, e.g. 0.5 at full strength.
   double z=(double)n/(s.Samples-1);double scale=1,rotation=0,lscale=1,tx=0,ty=0;
   if(s.Mode=="directional")
   {
    // Centred so z=.5 gives no shift; the ends move ±diag/2 along the angle.
    tx=-(z-.5)*diag*Math.Cos(angle);ty=(z-.5)*diag*Math.Sin(angle);
   }else if(curve.Length!=0)
   {
    // Rotates each curve point by the angle and scales it by diag.
    tx=-(curve[n].Item1*Math.Cos(angle)-curve[n].Item2*Math.Sin(angle))*diag;
    ty=(curve[n].Item1*Math.Sin(angle)+curve[n].Item2*Math.Cos(angle))*diag;
   }else if(s.Mode=="rotation")
   {
    // amt spans ±strength·π/6, so full strength swings ±30 degrees; cos and -sin form a rotation
    // matrix.
    double amt=(z-.5)*strength*Math.PI/3;scale=Math.Cos(amt);rotation=-Math.Sin(amt);lscale=scale;
   }else scale=lscale=1/(1+z*strength);
   transforms[n]=(scale,rotation,lscale,tx,ty);
  }
  Parallel.For(0,input.Height,y=>{
   for(int x=0;x<input.Width;x++)
   {
    double cx=x+.5-input.Width/2.0,cy=y+.5-input.Height/2.0,r=0,g=0,b=0;
    // Maps the pixel's centre offset through the matrix [[scale, rotation], [-rotation, lscale]]
    // plus the translation, then sums bilinear samples of the linear image.
    foreach(var t in transforms){double sx=t.Item1*cx+t.Item2*cy+input.Width/2.0-.5+t.Item4,sy=-t.Item2*cx+t.Item3*cy+input.Height/2.0-.5+t.Item5;r+=linear.Sample(sx,sy,0);g+=linear.Sample(sx,sy,1);b+=linear.Sample(sx,sy,2);}
    int i=(y*input.Width+x)*3;
    // Mixes the original linear value with the sample average by blend before re-encoding.
    result.Pixels[i]=Encode(lut[input.Pixels[i]]*(1-blend)+r/s.Samples*blend);
    result.Pixels[i+1]=Encode(lut[input.Pixels[i+1]]*(1-blend)+g/s.Samples*blend);
    result.Pixels[i+2]=Encode(lut[input.Pixels[i+2]]*(1-blend)+b/s.Samples*blend);
   }
  });
  return result;
 }
 /// <summary>
 /// Clamps to 0..1 before the inverse power, so overshoot saturates.
 /// </summary>
 static ushort Encode(double v)=>Raster.Quantum(Math.Pow(Math.Clamp(v/65535,0,1),1/2.19921875)*65535);
}
public sealed class Raster
{
 /// <summary>
 /// checked multiplication throws OverflowException for huge sizes; the pixel array is kept by
 /// reference.
 /// </summary>
 public Raster(int width,int height,ushort[] pixels){if(width<=0)throw new ArgumentOutOfRangeException(nameof(width));Width=width;if(height<=0)throw new ArgumentOutOfRangeException(nameof(height));Height=height;if(pixels.Length!=checked(width*height*3))throw new ArgumentException("Invalid RGB pixel count");Pixels=pixels;}
 public int Width{get;}public int Height{get;}public ushort[] Pixels{get;}
 public static Raster Empty(int w,int h)=>new(w,h,new ushort[checked(w*h*3)]);public static ushort Quantum(double v)=>(ushort)Math.Clamp(Math.Round(v),0,65535);
 /// <summary>
 /// Coordinates are clamped, so reads outside the image repeat the border. x=2.25 weights column 2
 /// by .75 and column 3 by .25.
 /// </summary>
 public double Sample(double x,double y,int c){x=Math.Clamp(x,0,Width-1);y=Math.Clamp(y,0,Height-1);int x0=(int)x,y0=(int)y,x1=Math.Min(x0+1,Width-1),y1=Math.Min(y0+1,Height-1);double fx=x-x0,fy=y-y0;return((Pixels[(y0*Width+x0)*3+c]*(1-fx)+Pixels[(y0*Width+x1)*3+c]*fx)*(1-fy)+(Pixels[(y1*Width+x0)*3+c]*(1-fx)+Pixels[(y1*Width+x1)*3+c]*fx)*fy);} 
 /// <summary>
 /// Multiplying by 257 maps 255 to 65535; ToRgb24Bytes adds 128 so the division rounds to nearest.
 /// </summary>
 public static Raster FromRgb24(int w,int h,byte[] bytes)=>new(w,h,Array.ConvertAll(bytes,v=>(ushort)(v*257)));
 public byte[] ToRgb24Bytes(){var b=new byte[Pixels.Length];for(int i=0;i<b.Length;i++)b[i]=(byte)((Pixels[i]+128)/257);return b;}
 /// <summary>
 /// Maps pixel centres and samples bilinearly, with no area averaging.
 /// </summary>
 public Raster Resize(int w,int h){var r=Empty(w,h);Parallel.For(0,h,y=>{for(int x=0;x<w;x++)for(int c=0;c<3;c++)r.Pixels[(y*w+x)*3+c]=Quantum(Sample((x+.5)*Width/w-.5,(y+.5)*Height/h-.5,c));});return r;}
 /// <summary>
 /// Returns this same instance when it already fits; 2400x1600 with max 1200 becomes 1200x800.
 /// </summary>
 public Raster Thumbnail(int max=1200){double s=Math.Min(1,max/(double)Math.Max(Width,Height));return s==1?this:Resize(Math.Max(1,(int)Math.Round(Width*s)),Math.Max(1,(int)Math.Round(Height*s)));}
 /// <summary>
 /// square uses the shorter side; cx and cy are fractional centres, clamped to keep the window
 /// inside. 1000x600, square, zoom 2 gives 300x300, and cx=.5 gives left=350.
 /// </summary>
 public Raster Crop(bool square,double zoom,double cx,double cy){if(!double.IsFinite(zoom)||zoom<1||zoom>10)throw new ArgumentOutOfRangeException(nameof(zoom));int w=Math.Max(1,(int)Math.Round((square?Math.Min(Width,Height):Width)/zoom)),h=Math.Max(1,(int)Math.Round((square?Math.Min(Width,Height):Height)/zoom));int left=(int)Math.Clamp(Math.Round(cx*Width-w/2.0),0,Width-w),top=(int)Math.Clamp(Math.Round(cy*Height-h/2.0),0,Height-h);var r=Empty(w,h);for(int y=0;y<h;y++)Array.Copy(Pixels,((top+y)*Width+left)*3,r.Pixels,y*w*3,w*3);return r;}
}
public record ReflectionSettings(int Segments=2,bool Horizontal=false,bool FarHalf=false,int Slice=0,bool Water=false,bool Square=false)
{public void Validate(){if(Segments<2||Segments>12||Segments%2!=0||Slice<0||Slice>=Segments)throw new ArgumentException("Invalid reflection settings");}}
public static class Reflection
{
 /// <summary>
 /// Smoothstep: 0 below 0, 1 above 1, an S-curve in between.
 /// </summary>
 static double Smooth(double x)=>Math.Clamp(x,0,1) is var s?s*s*(3-2*s):0;
 public static Raster Render(Raster input,ReflectionSettings s,Raster? texture=null)
 {
  s.Validate();
  Raster r=Raster.Empty(input.Width,input.Height);
  // Water takes effect only for a two-segment horizontal mirror, and only then is a texture
  // required.
  if(s.Water&&s.Horizontal&&s.Segments==2&&texture==null)throw new ArgumentException("Water texture is missing");
  // Wedges are counted clockwise from straight up; source is the centre angle of the Slice wedge.
  double wedge=Math.PI*2/s.Segments,source=-Math.PI/2+(s.Slice+.5)*wedge;
  var scales=new double[s.Segments];Array.Fill(scales,1);
  // Probes a 65x65 grid in each wedge and records how far mapped points overshoot the half-size.
  // Dividing by this later shrinks content to fit; scales start at 1, so content is never
  // enlarged, and 1.01 adds a margin.
  if(s.Segments>2)for(int p=0;p<s.Segments;p++)
  {
   double a=-Math.PI/2+(p+.5)*wedge;
   for(int yy=0;yy<=64;yy++)for(int xx=0;xx<=64;xx++)
   {
    double x=(xx/64.0-.5)*input.Width,y=(yy/64.0-.5)*input.Height,angle=(Math.Atan2(y,x)+Math.PI/2+2*Math.PI)%(2*Math.PI);
    if((int)(angle/wedge)!=p||x==0&&y==0)continue;
    // Wedges an odd distance from Slice are flipped; C#'s negative remainder still compares
    // unequal to zero.
    var m=Map(x,y,a,source,(p-s.Slice)%2!=0);
    scales[p]=Math.Max(scales[p],Math.Max(Math.Abs(m.Item1)/(input.Width/2.0),Math.Abs(m.Item2)/(input.Height/2.0)));
   }
   scales[p]*=1.01;
  }
  Parallel.For(0,input.Height,y=>{for(int x=0;x<input.Width;x++){
   double sx=x,sy=y,gain=1,mix=0,blur=0,spread=0,rx=x,ry=y;
   // Math.Min guards against rounding the angle up to index Segments.
   if(s.Segments>2)
   {int p=Math.Min(s.Segments-1,(int)((Math.Atan2(y+.5-input.Height/2.0,x+.5-input.Width/2.0)+Math.PI/2+2*Math.PI)%(2*Math.PI)/wedge));var m=Map(x+.5-input.Width/2.0,y+.5-input.Height/2.0,-Math.PI/2+(p+.5)*wedge,source,(p-s.Slice)%2!=0);sx=m.Item1/scales[p]+input.Width/2.0-.5;sy=m.Item2/scales[p]+input.Height/2.0-.5;}
   else
   {
    // FarHalf picks the top or left half for replacement instead of the bottom or right.
    bool mirror=s.Horizontal?(s.FarHalf?y<input.Height/2.0:y>=input.Height/2.0):(s.FarHalf?x<input.Width/2.0:x>=input.Width/2.0);
    if(mirror){if(s.Horizontal)sy=input.Height-1-y;else sx=input.Width-1-x;}
    rx=sx;ry=sy;
    if(mirror&&s.Horizontal&&s.Water){
     // depth is 0 at the centre line and 1 at the edge; mix ramps in over the first 14% of depth.
     var img=texture!;double depth=Math.Clamp(Math.Abs(y+.5-input.Height/2.0)/(input.Height/2.0),0,1);mix=Smooth(depth/.14);blur=mix*(.3+depth*.7);
     // u spans the texture width, v follows depth, and m is the finite-difference step.
     double u=x/(double)Math.Max(1,input.Width-1)*(img.Width-1),v=depth*(img.Height-1),m=Math.Max(1,img.Width/300.0);
     // Light returns luminance in 0..1; its differences drive the displacement.
     double light=Light(img,u,v),sxLight=Light(img,u+m,v)-Light(img,u-m,v),syLight=Light(img,u,v+m)-Light(img,u,v-m);double scale=input.Width*.06;
     sx-=input.Width*.025*depth*mix;sx+=sxLight*scale*blur*.45;sy+=(s.FarHalf?1:-1)*(syLight*.8+(light-.35)*.5)*scale*blur;
     // Keeps the sampled row inside the unmirrored source half.
     sy=s.FarHalf?Math.Clamp(sy,input.Height/2.0,input.Height-1):Math.Clamp(sy,0,Math.Max(0,input.Height/2.0-1));
     gain=1+blur*((light-.35)*.78-.072);spread=blur*Math.Max(.5,input.Width*.001);
    }
   }
   // For water, blurs with horizontal taps weighted 1,2,1, mixes with the undistorted mirror by
   // mix, then applies gain.
   for(int c=0;c<3;c++){double v=input.Sample(sx,sy,c);if(mix>0){v=(input.Sample(sx-spread,sy,c)+2*v+input.Sample(sx+spread,sy,c))/4;v=(input.Sample(rx,ry,c)*(1-mix)+v*mix)*gain;}r.Pixels[(y*input.Width+x)*3+c]=Raster.Quantum(v);}
  }});return r;
 }
 /// <summary>
 /// Rotates into the target wedge's frame, optionally flips across its axis, then rotates into the
 /// source wedge.
 /// </summary>
 static (double,double) Map(double x,double y,double target,double source,bool mirror){double px=x*Math.Cos(target)+y*Math.Sin(target),py=-x*Math.Sin(target)+y*Math.Cos(target);if(mirror)py=-py;return(px*Math.Cos(source)-py*Math.Sin(source),px*Math.Sin(source)+py*Math.Cos(source));}
 static double Light(Raster t,double x,double y)=>(t.Sample(x,y,0)*.2126+t.Sample(x,y,1)*.7152+t.Sample(x,y,2)*.0722)/65535;
}
