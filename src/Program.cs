/*
 * Starts the app: --self-test runs SelfTests, --render-preview saves a PNG of the main form, and
 * --demo-test opens MainForm in demo mode; each takes the last argument.
 */
namespace Pilot;
using System.Drawing;
using System.Windows.Forms;

static class Program { [STAThread] static void Main(string[] args)
{ ApplicationConfiguration.Initialize();
 if (args.Contains("--self-test")) { SelfTests.Run(args.Last()); return; }
 // The 300 ms delay lets the shown form lay out before it is drawn to the bitmap.
 if (args.Contains("--render-preview")) using (var form = new MainForm(null)) { form.Shown += async (_,_) => { await Task.Delay(300); using var bitmap = new Bitmap(form.Width, form.Height); form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(args.Last(),System.Drawing.Imaging.ImageFormat.Png); form.Close(); }; Application.Run(form); }
 else Application.Run(new MainForm(args.Contains("--demo-test") ? args.Last() : null)); } }
