/*
 * Starts the launcher under a per-user mutex, so a second copy only shows a message and exits,
 * then runs LauncherForm on the UI thread. With --preview it uses a separate mutex and can open
 * the page named by the argument after --page. With --capture it also saves a PNG of the form to
 * the path that follows and then closes. Any exception during startup is shown in a dialog and
 * gives exit code 1.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace NorveRia {
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      bool preview = args.Contains("--preview");
      bool firstInstance;
      // The name sits in the Local namespace and includes the user name, so the limit applies per
      // user and session. Preview and normal runs use different names and do not block each other.
      using (var singleInstance = new Mutex(true, (preview ? "Local\\NorveRiaPreview_" : "Local\\NorveRia_") + Environment.UserName, out firstInstance)) {
        if (!firstInstance) {
          MessageBox.Show("El launcher de Quarivik ya está abierto.", "Quarivik");
          return 0;
        }
        try {
          ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          using (var form = new LauncherForm(preview)) {
            int pageArgument = Array.IndexOf(args, "--page");
            // Each flag needs a following argument, so a flag given as the last argument is
            // ignored.
            if (preview && pageArgument >= 0 && pageArgument + 1 < args.Length) form.ShowPreviewPage(args[pageArgument + 1]);
            int capture = Array.IndexOf(args, "--capture");
            if (preview && capture >= 0 && capture + 1 < args.Length) {
              // The tick fires only once Application.Run is pumping messages, which gives the form
              // 900 ms to lay out and paint before the capture. Closing the form then ends
              // Application.Run.
              var timer = new System.Windows.Forms.Timer { Interval = 900 };
              timer.Tick += delegate {
                timer.Stop();
                using (var image = new System.Drawing.Bitmap(form.Width, form.Height)) {
                  form.DrawToBitmap(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, form.Size));
                  image.Save(args[capture + 1], System.Drawing.Imaging.ImageFormat.Png);
                }
                form.Close();
                timer.Dispose();
              };
              timer.Start();
            }
            Application.Run(form);
          }
          return 0;
        } catch (Exception error) {
          MessageBox.Show("No se pudo iniciar NorveRia.\n\n" + error.Message, "Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return 1;
        }
      }
    }
  }

  public sealed class LauncherRelease {
    public int schema;
    public string product;
    public string version;
    public string sha256;
    public long size;
  }
}
