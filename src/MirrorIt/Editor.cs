/*
 * Hosts the editing window. It reads the input image once, builds a toolbar and a button row
 * around a FramingCanvas, and turns the control choices into ReflectionSettings through Change.
 * Preview and Save each take a crop from the canvas and a settings snapshot on the UI thread, then
 * render on a worker thread while Busy locks every control. The status file gets "saved" after a
 * successful save, or "cancelled" whenever the window closes without one.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavania.Imaging;
namespace MirrorIt;

internal sealed class Editor:Window
{
 private readonly string output,status;private readonly LoadedImage loaded;
 /// <summary>
 /// controls collects every toolbar control and bottom button so that Busy can disable them
 /// together.
 /// </summary>
 private readonly Raster texture;private readonly FramingCanvas canvas;private readonly ComboBox segments,axis,source,slice,shape;readonly CheckBox water;readonly TextBlock message;private readonly Button preview,save,cancel,reset;private readonly List<Control> controls=[];
 /// <summary>
 /// updating stops Change from re-entering through the SelectionChanged events that its own
 /// ItemsSource resets raise. saveStage names the step that is running, so a failed save can report
 /// it; the worker thread writes it.
 /// </summary>
 private bool busy,saved,updating;private string saveStage="Preparing image";
 public Editor(string input,string output,string status)
 {
  // Input without an embedded color profile is refused before any UI is built, so the window never
  // opens on it.
  this.output=output;this.status=status;loaded=ImageFiles.Read(input);if(loaded.Profiles is not {Count:>0}) throw new IOException("The source TIFF is missing its color profile. Export from Lightroom as sRGB.");
  texture=ImageFiles.Read(Path.Combine(AppContext.BaseDirectory,"WaterSurface.png")).Raster;Title="Mirror It — "+Path.GetFileNameWithoutExtension(input);Width=1180;Height=800;MinWidth=720;MinHeight=520;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(28,28,30));Foreground=Brushes.White;
  DockPanel root=new();Content=root;
  segments=Choice("2×","4×","6×","8×","10×","12×");axis=Choice("Left / Right","Top / Bottom");source=Choice("Left","Right");slice=Choice("Slice 1","Slice 2");
  water=new(){Content="Water",VerticalAlignment=VerticalAlignment.Center,Margin=new(8)};
  shape=Choice("Original aspect","Square");
  WrapPanel tools=new(){Margin=new(10)};DockPanel.SetDock(tools,Dock.Top);root.Children.Add(tools);
  message=new TextBlock{Text="Drag to frame · Mouse wheel or pinch to zoom",Margin=new(8),VerticalAlignment=VerticalAlignment.Center};
  preview=new(){Content="Preview Reflection"};save=new(){Content="Save to Lightroom",IsDefault=true};cancel=new(){Content="Cancel"};reset=new(){Content="Reset Framing"};
  foreach(var c in new Control[]{segments,axis,source,slice,water,shape,reset})
  {
   tools.Children.Add(c);controls.Add(c);
  }
  WrapPanel bottom=new(){Margin=new(10)};DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(message);
  foreach(var c in new Control[]{cancel,preview,save}){bottom.Children.Add(c);controls.Add(c);}
  foreach(var control in controls){if(control is not CheckBox){control.Padding=new(10,7,10,7);control.Margin=new(4);}control.Foreground=Brushes.Black;}
  water.Foreground=Brushes.White;
  canvas=new(loaded);root.Children.Add(canvas);
  foreach(var control in new[]{segments,axis,source,slice,shape})control.SelectionChanged+=(_,_)=>Change();
  water.Checked+=(_,_)=>{if(updating)return;
   // Checking Water forces the Top / Bottom axis.
   axis.SelectedIndex=1;
   Change();
  };
  water.Unchecked+=(_,_)=>Change();
  reset.Click+=(_,_)=>{canvas.Reset();preview.Content="Preview Reflection";};preview.Click+=async(_,_)=>await Preview();save.Click+=async(_,_)=>await Save();cancel.Click+=(_,_)=>Close();
  // A close request during rendering or saving is refused. Any other close without a finished save
  // reports "cancelled".
  Closing+=(_,e)=>{if(busy){e.Cancel=true;return;}if(!saved)File.WriteAllText(status,"cancelled");};
  CommandBindings.Add(new CommandBinding(ApplicationCommands.Close,(_,_)=>Close()));
  KeyDown+=(_,e)=>{if(e.Key==Key.Escape&&!busy)Close();};
  Change();
 }
 private static ComboBox Choice(params string[] choices)=>new(){ItemsSource=choices,SelectedIndex=0,MinWidth=95};
 /// <summary>
 /// The slice index can be -1 while its item list is being replaced, so it is floored at 0 here.
 /// </summary>
 private ReflectionSettings Settings=>new(new[]{2,4,6,8,10,12}[segments.SelectedIndex],axis.SelectedIndex==1,source.SelectedIndex==1,Math.Max(0,slice.SelectedIndex),water.IsChecked.GetValueOrDefault(),shape.SelectedIndex==1);
 private void Change()
 {
  if(updating||busy)return;updating=true;
  try{
   // The chosen slice is kept if it still exists. Going from 8× with Slice 7 to 4× clamps index 6
   // to 3, which selects "Slice 4".
   int segments=new[]{2,4,6,8,10,12}[this.segments.SelectedIndex],index=Math.Clamp(slice.SelectedIndex,0,segments-1);
   slice.ItemsSource=Enumerable.Range(1,segments).Select(i=>"Slice "+i).ToArray();slice.SelectedIndex=index;
   // Source labels follow the axis, but the index is kept, so "Right" becomes "Bottom".
   int sourceIndex=Math.Max(0,source.SelectedIndex);source.ItemsSource=axis.SelectedIndex==1?new[]{"Top","Bottom"}:new[]{"Left","Right"};source.SelectedIndex=sourceIndex;
   // Axis, source and water apply only to the two-way mirror, and slice applies only to
   // kaleidoscopes.
   source.Visibility=water.Visibility=axis.Visibility=segments==2?Visibility.Visible:Visibility.Collapsed;
   slice.Visibility=segments>2?Visibility.Visible:Visibility.Collapsed;
   // canvas.Change discards any preview on screen, so the button text is reset along with it.
   canvas.Change(Settings);preview.Content="Preview Reflection";
  }finally{updating=false;}
 }
 /// <summary>
 /// While busy, the controls are disabled, the canvas ignores input, Change ignores events and
 /// Closing refuses to close.
 /// </summary>
 private void Busy(bool value){busy=value;canvas.Busy=value;foreach(var c in controls)c.IsEnabled=!value;}
 private async Task Preview()
 {
  // The button toggles: a second press clears the preview and returns to framing.
  if(canvas.IsPreview){canvas.Preview(null);preview.Content="Preview Reflection";return;}
  try{
   // Crop and settings are read on the UI thread before the worker starts. The preview renders
   // from Thumbnail(1200) of the crop, not the full crop that Save uses.
   Raster crop=canvas.Crop().Thumbnail(1200);ReflectionSettings settings=Settings;Busy(true);message.Text="Rendering preview…";
   Raster result=await Task.Run(()=>Reflection.Render(crop,settings,texture));
   canvas.Preview(result);preview.Content="Edit Original Photo";
  }catch(Exception error){Error(error);}finally{Busy(false);message.Text="Drag to frame · Mouse wheel or pinch to zoom";}
 }
 private async Task Save()
 {
  try{
   Raster crop=canvas.Crop();ReflectionSettings settings=Settings;Busy(true);message.Text="Saving full-resolution reflection…";
   // saveStage is updated before each step so that the catch block can name the step that failed.
   await Task.Run(()=>{saveStage="Rendering the reflection";Raster result=Reflection.Render(crop,settings,texture);
    saveStage="Writing and verifying the TIFF";ImageFiles.SaveTiff(result,output,loaded,"Mirror It Windows preview 5 / 1.0",8);});
   // saved is set only after the status file says "saved". Busy is cleared before Close, because
   // Closing refuses to close while busy.
   saveStage="Returning the saved file to Lightroom";File.WriteAllText(status,"saved");saved=true;Busy(false);Close();
  }catch(Exception error){Busy(false);message.Text="Your original photo is still loaded.";
   string detail=$"{saveStage} failed.\n\n{error.Message}\n\nDestination:\n{output}";
   // The log sits beside the destination. A failure to write it is swallowed so that the original
   // error still reaches the user.
   try{File.WriteAllText(output+".error.log", $"Mirror It Windows preview 5\nStage: {saveStage}\nOutput: {output}\n{error}");}catch(IOException){}catch(UnauthorizedAccessException){}
   // The original exception becomes the inner exception, and the dialog shows the staged detail
   // text.
   Error(new IOException(detail, error));}
 }
 /// <summary>
 /// Only the exception's Message is shown, not its inner exception.
 /// </summary>
 private void Error(Exception error)=>MessageBox.Show(this,error.Message,"Mirror It",MessageBoxButton.OK,MessageBoxImage.Error);
}
