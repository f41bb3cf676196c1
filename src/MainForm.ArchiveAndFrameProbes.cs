/*
 * Helpers that let MainForm's checks wait on outside effects and drive input. ArchiveDialogScope
 * looks for 7zG processes whose ids are not in its existing set, and ZipScope looks for a new .zip
 * file in the archive's parent folder. FrameProbe records named checks and sends a left click as
 * mouse move, down and up events, pumping frames between them.
 */
using System.Diagnostics;
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm:Form
{
sealed partial class ArchiveDialogScope
{
/// <summary>
/// Stores the found handle in dialog as a side effect, so callers can use dialog once this returns
/// true.
/// </summary>
internal bool DialogAppeared()=>(dialog=VisibleWindowOf(Process.GetProcessesByName("7zG").Where(p=>!existing.Contains(p.Id)).Select(p=>p.Id)))!=IntPtr.Zero;
internal bool IsFrontProcess(Process p)=>p.Id==frontPid;
internal bool DialogsClosed()=>!Process.GetProcessesByName("7zG").Any(p=>!existing.Contains(p.Id));
}

sealed class ZipScope
{
public string newZip;
public string[] zipsBefore;
public ArchiveScope Archive;
/// <summary>
/// Compares file names without regard to case against the snapshot in zipsBefore, and keeps the
/// first new one in newZip for NewZipReadable.
/// </summary>
internal bool NewZipAppeared()=>(newZip=Directory.GetFiles(Archive.Parent.folder,"*.zip").Except(zipsBefore,StringComparer.OrdinalIgnoreCase).FirstOrDefault())!=null;
internal bool NewZipReadable()
{
// Treats a file that is still locked, or shorter than four bytes, as not yet written.
try{return File.ReadAllBytes(newZip).Length>=4;}
catch(IOException){return false;}
}
}

sealed partial class FrameProbe
{
public List<object> checks;
public Stopwatch elapsed;
public double previousStart;
public List<double> intervals;
public float previousTime;
public int frames;
public long uploads;
public List<double> submissions;
public long gpuCount;
public List<double> gpuSamples;
public MainForm Form;
internal void Check(bool value,string name)
{
checks.Add(new{name,value});
if(!value) throw new InvalidOperationException(name);
}
internal async Task ClickAsync(Vector2 point)
{
// Sends one move frame, then the press and the release, with two frames pumped after each so hover
// and press state settle before the next event.
int x=(int)point.X,y=(int)point.Y;
Form.OnMouseMove(Form,new MouseEventArgs(MouseButtons.None,0,x,y,0));
await PumpFramesAsync(1);
Form.OnMouseDown(Form,new MouseEventArgs(MouseButtons.Left,1,x,y,0));
await PumpFramesAsync(2);
Form.OnMouseUp(Form,new MouseEventArgs(MouseButtons.Left,1,x,y,0));
await PumpFramesAsync(2);
}
}
}
