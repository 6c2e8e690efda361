/*
 * Chooses one job from the command-line switches (update the launcher, install or uninstall
 * against a test fixture, run the uninstall worker, or start uninstall) and otherwise opens the
 * setup window. Uninstall runs in two stages: the installed copy asks for confirmation, copies
 * itself into the temp folder and starts that copy as a worker, which waits for the first process
 * to exit before removing the launcher. Any exception ends the run with exit code 1.
 */
namespace Quarivik.Setup
{

using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Windows.Forms;

static class Program { [STAThread] static int Main(string[] args) { try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
// Expects four arguments: folder, launcher process id and a value passed with the folder to
// ValidateUpdateTarget. The process must run NorveRia.exe from the target root and must
// exit within 30 seconds. On Windows its main module names the program; under Mono that module is
// the runtime, so the program is the first argument after the runtime's options in
// /proc/<pid>/cmdline. If no process has that id, GetProcessById throws ArgumentException, which
// is ignored because the launcher has already closed; so is an empty command line, which is left
// by a closed launcher that is not yet reaped. The target is validated again after the wait,
// before Install writes to it.
if(args.Length==4 && (args[0]=="--update-launcher"||args[0]=="--test-update-launcher")){bool fixture=args[0]=="--test-update-launcher";string root=InstallerEngine.ValidateUpdateTarget(fixture?InstallerEngine.FixtureRoot(args[1]):args[1],args[3]);if(!int.TryParse(args[2],out int pid)||pid<=0)throw new IOException("Proceso del launcher inválido.");try{using(var old=Process.GetProcessById(pid)){string program=Environment.OSVersion.Platform!=PlatformID.Unix?old.MainModule.FileName:File.ReadAllText("/proc/"+pid+"/cmdline").Split('\0').Skip(1).FirstOrDefault(a=>!a.StartsWith("-",StringComparison.Ordinal));if(program==null)throw new ArgumentException();if(!string.Equals(program,Path.Combine(root,InstallerEngine.Launcher),StringComparison.OrdinalIgnoreCase))throw new IOException("El proceso no pertenece a este launcher.");if(!System.Threading.SpinWait.SpinUntil(()=>old.HasExited,30000))throw new IOException("Cierra el launcher antes de actualizarlo.");}}catch(ArgumentException){}root=InstallerEngine.ValidateUpdateTarget(root,args[3]);InstallerEngine.Install(root,new EmbeddedPayload(),null);Process.Start(new ProcessStartInfo(Path.Combine(root,InstallerEngine.Launcher),fixture?"--preview --capture \""+Path.Combine(root,"Restart.png")+"\"":""){UseShellExecute=false,WorkingDirectory=root});return 0;}
if(args.Length==2&&args[0]=="--test-install-root"){InstallerEngine.Install(InstallerEngine.FixtureRoot(args[1]),new EmbeddedPayload(),null);return 0;}
if(args.Length==2&&args[0]=="--test-uninstall-root"){InstallerEngine.UninstallFromWorker(InstallerEngine.FixtureRoot(args[1]),false);return 0;}
// Waits up to 15 seconds for the process that started this worker, polling HasExited since
// Mono's WaitForExit does not wait for a process it did not start. ArgumentException means that
// process is already gone, so removal goes ahead.
if(args.Length==4&&args[0]=="--uninstall-worker"){string target=InstallerEngine.Normalize(args[1]);if(!int.TryParse(args[2],out int parentProcessId))throw new InvalidDataException("Proceso de desinstalación inválido.");try{using(var parent=Process.GetProcessById(parentProcessId)){if(!System.Threading.SpinWait.SpinUntil(()=>parent.HasExited,15000))throw new IOException("Cierra el desinstalador anterior y vuelve a intentar.");}}catch(ArgumentException){}InstallerEngine.UninstallFromWorker(target,true);if(args[3]!="quiet")MessageBox.Show("Quarivik Launcher se desinstaló. El juego descargado y tus datos se conservaron.","Quarivik",MessageBoxButtons.OK,MessageBoxIcon.Information);return 0;}
// The worker runs from a uniquely named temp copy so the installed executable is not in use during
// removal. It gets the current process id so it can wait for this process to exit.
if(args.Contains("--uninstall")||Path.GetFileName(Assembly.GetExecutingAssembly().Location).StartsWith("Uninstall",StringComparison.OrdinalIgnoreCase)){string location=InstallerEngine.Owned(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')).location;bool quiet=args.Contains("--quiet");if(!quiet&&MessageBox.Show("¿Desinstalar Quarivik Launcher?\n\nEl juego descargado y tus datos se conservarán.","Quarivik",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return 0;string helper=Path.Combine(Path.GetTempPath(),"QuarivikUninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Assembly.GetExecutingAssembly().Location,helper,false);var si=new ProcessStartInfo(helper,$"--uninstall-worker \"{location}\" {Process.GetCurrentProcess().Id} {(quiet?"quiet":"show")}"){UseShellExecute=false,CreateNoWindow=true};Process.Start(si);return 0;}
// The message box is skipped with --quiet or any --test- switch, but the message always goes to
// the error stream.
Application.Run(new SetupWindow());return 0;}catch(Exception ex){if(!args.Contains("--quiet")&&!args.Any(a=>a.StartsWith("--test-",StringComparison.Ordinal)))MessageBox.Show(ex.Message,"Quarivik",MessageBoxButtons.OK,MessageBoxIcon.Error);Console.Error.WriteLine(ex.Message);return 1;}}}
}
