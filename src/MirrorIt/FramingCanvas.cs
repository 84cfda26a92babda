/*
 * Shows the photo inside a frame shaped like the crop, lets the user pan and zoom it with mouse or
 * touch, and draws the reflection layout over it. cx and cy hold the crop centre as fractions of
 * the full image, and Zoom holds its magnification. Clamp keeps them inside the image after every
 * change, and Crop passes the same values to the raster crop, so the saved area matches the
 * screen. A rendered preview, when set, replaces the photo and overlay and blocks framing input
 * until it is cleared.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quavania.Imaging;
namespace MirrorIt;
internal sealed class FramingCanvas:FrameworkElement
{
 private readonly LoadedImage loaded;private readonly BitmapSource original;
 /// <summary>
 /// cx and cy are fractions from 0 to 1 of the full raster's width and height.
 /// </summary>
 public ReflectionSettings Settings{get;private set;}=new(2,false,false,0,false,false);public double Zoom{get;private set;}=1;private double cx=.5,cy=.5;
 /// <summary>
 /// The press point and the centre at the press are kept, so a move is measured from the press
 /// instead of being accumulated.
 /// </summary>
 private Point drag;private double dragX,dragY;
 private BitmapSource? preview;private bool busy;
 public bool IsPreview=>preview is not null;
 public bool Busy{get=>busy;set=>busy=value;}
 /// <summary>
 /// The displayed bitmap comes from Thumbnail(2000), but OnRender always draws it at full-raster
 /// dimensions, so all positions stay in full-raster units.
 /// </summary>
 public FramingCanvas(LoadedImage image){loaded=image;original=ImageFiles.Bitmap(image.Raster.Thumbnail(2000),image,true);Focusable=true;IsManipulationEnabled=true;ClipToBounds=true;AutomationProperties.SetName(this,"Photo framing area: drag to frame, wheel or pinch to zoom");
  MouseLeftButtonDown+=(_,e)=>{if(busy||IsPreview)return;drag=e.GetPosition(this);dragX=cx;dragY=cy;CaptureMouse();e.Handled=true;};
  // The frame shows CropWidth/Zoom source pixels across frame.Width. With an 800-wide frame, Zoom
  // 2 and a crop 4000 wide in a 6000-wide image, a 100-pixel drag moves cx by 100/1600×4000/6000 ≈
  // 0.042. The move is opposite to the drag, so the photo follows the pointer.
  MouseMove+=(_,e)=>{if(!IsMouseCaptured||busy||IsPreview)return;Point p=e.GetPosition(this);Rect frame=Frame;cx=dragX-(p.X-drag.X)/(frame.Width*Zoom)*CropWidth/loaded.Raster.Width;cy=dragY-(p.Y-drag.Y)/(frame.Height*Zoom)*CropHeight/loaded.Raster.Height;Clamp();InvalidateVisual();};
  MouseLeftButtonUp+=(_,_)=>ReleaseMouseCapture();
  // One wheel notch (delta 120) scales the zoom by e^0.12, about 1.13, and a notch back undoes it
  // exactly.
  MouseWheel+=(_,e)=>{if(!busy&&!IsPreview)SetZoom(Zoom*Math.Exp(e.Delta/120.0*.12));e.Handled=true;};
  ManipulationStarting+=(_,e)=>{e.ManipulationContainer=this;e.Mode=ManipulationModes.Scale|ManipulationModes.Translate;e.Handled=true;};
  // Pinch uses the horizontal scale as a uniform zoom. Translation uses the same conversion as a
  // mouse drag, but per delta.
  ManipulationDelta+=(_,e)=>{if(busy||IsPreview)return;SetZoom(Zoom*e.DeltaManipulation.Scale.X);Rect frame=Frame;cx-=e.DeltaManipulation.Translation.X/(frame.Width*Zoom)*CropWidth/loaded.Raster.Width;cy-=e.DeltaManipulation.Translation.Y/(frame.Height*Zoom)*CropHeight/loaded.Raster.Height;Clamp();InvalidateVisual();e.Handled=true;};
 }
 private double CropWidth=>Settings.Square?Math.Min(loaded.Raster.Width,loaded.Raster.Height):loaded.Raster.Width;
 private double CropHeight=>Settings.Square?Math.Min(loaded.Raster.Width,loaded.Raster.Height):loaded.Raster.Height;
 private Rect Frame
 {
  // Fits the crop's aspect into the control, less a 12-pixel margin on each side, and centres it.
  // The floor of 1 avoids a zero or negative size before layout.
  get{double maxW=Math.Max(1,ActualWidth-24),maxH=Math.Max(1,ActualHeight-24),scale=Math.Min(maxW/CropWidth,maxH/CropHeight);return new((ActualWidth-CropWidth*scale)/2,(ActualHeight-CropHeight*scale)/2,CropWidth*scale,CropHeight*scale);}
 }
 private void Clamp()
 {double visibleX=CropWidth/Zoom/loaded.Raster.Width/2,visibleY=CropHeight/Zoom/loaded.Raster.Height/2;cx=Math.Clamp(cx,visibleX,1-visibleX);cy=Math.Clamp(cy,visibleY,1-visibleY);}
 public void SetZoom(double z){Zoom=Math.Clamp(z,1,10);Clamp();InvalidateVisual();}
 /// <summary>
 /// The Square setting changes the crop size, so the centre is clamped again.
 /// </summary>
 public void Change(ReflectionSettings settings){Settings=settings;preview=null;Clamp();InvalidateVisual();}
 /// <summary>
 /// At Zoom 1 with a centred view, the half extents are at most 0.5, so no Clamp is needed.
 /// </summary>
 public void Reset(){Zoom=1;cx=cy=.5;preview=null;InvalidateVisual();}
 public Raster Crop()=>loaded.Raster.Crop(Settings.Square,Zoom,cx,cy);
 public void Preview(Raster? raster){preview=raster is null?null:ImageFiles.Bitmap(raster,loaded,true);InvalidateVisual();}
 protected override void OnRender(DrawingContext dc)
 {
  dc.DrawRectangle(Brushes.Black,null,new(RenderSize));Rect frame=Frame;
  dc.PushClip(new RectangleGeometry(frame));
  if(preview is not null){dc.DrawImage(preview,frame);dc.Pop();return;}
  // scale is screen pixels per full-raster pixel. The image is offset so that point (cx, cy) lands
  // at the frame centre.
  double scale=frame.Width/CropWidth*Zoom;
  dc.DrawImage(original,new(frame.X+frame.Width/2-cx*loaded.Raster.Width*scale,frame.Y+frame.Height/2-cy*loaded.Raster.Height*scale,loaded.Raster.Width*scale,loaded.Raster.Height*scale));
  Pen pen=new(new SolidColorBrush(Color.FromArgb(230,255,255,255)),1.5){DashStyle=DashStyles.Dash};SolidColorBrush shade=new(Color.FromArgb(65,0,0,0));
  Point center=new(frame.X+frame.Width/2,frame.Y+frame.Height/2);
  if(Settings.Segments==2)
  {
   // The top or left half is shaded when FarHalf is set, otherwise the bottom or right half. The
   // dashed line marks the mirror axis.
   Rect half=Settings.Horizontal?new(frame.X,Settings.FarHalf?frame.Y:center.Y,frame.Width,frame.Height/2):new(Settings.FarHalf?frame.X:center.X,frame.Y,frame.Width/2,frame.Height);
   dc.DrawRectangle(shade,null,half);dc.DrawLine(pen,Settings.Horizontal?new(frame.X,center.Y):new(center.X,frame.Y),Settings.Horizontal?new(frame.Right,center.Y):new(center.X,frame.Bottom));
  }
  else
  {
   // The radius is the frame diagonal, so every wedge reaches past the clip.
   double a=2*Math.PI/Settings.Segments;double r=Math.Sqrt(frame.Width*frame.Width+frame.Height*frame.Height);
   for(int i=0;i<Settings.Segments;i++)
   {
    // Start -π/2 is twelve o'clock, and with y pointing down, increasing angles go clockwise. With
    // 6 segments, slice 0 spans twelve to two o'clock.
    double start=-Math.PI/2+i*a;Point p=new(center.X+Math.Cos(start)*r,center.Y+Math.Sin(start)*r),q=new(center.X+Math.Cos(start+a)*r,center.Y+Math.Sin(start+a)*r);
    // Every wedge except the chosen slice is shaded.
    if(i!=Settings.Slice)
    {
     StreamGeometry g=new();using(var c=g.Open()){c.BeginFigure(center,true,true);c.LineTo(p,true,false);c.ArcTo(q,new(r,r),0,false,SweepDirection.Clockwise,true,false);}dc.DrawGeometry(shade,null,g);
    }
    dc.DrawLine(pen,center,p);
   }
  }
  // Pops the frame clip pushed at the start.
  dc.Pop();
 }
}
