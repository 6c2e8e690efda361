/*
 * Builds and runs the launcher's fixed-size borderless main window, with its own header strip and
 * a painted backdrop, and drives every game and launcher operation from it. Each operation
 * (`Check`, `Primary`, `UpdateLauncher`) follows the same pattern: it sets `busy` through `Busy`,
 * creates a fresh `cancellation` source, runs the slow `UpdateEngine` or `SelfUpdate` work inside
 * `Task.Run`, and reports progress back to the UI through `Progress<T>`. The `finally` block
 * always clears `busy` and disposes the token source. The results are kept in `available`,
 * `missing` and `playReady`, which decide what the primary button does. All layout is written in
 * 1080×720 design units and multiplied by `uiScale`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;

namespace NorveRia
{
	internal sealed class LauncherForm : Form
	{
        private readonly Image background;
        private readonly Image mark;
        private readonly Label status = new Label();
        private readonly Label version = new Label();
        private readonly Label detail = new Label();
        private readonly Label pathLabel = new Label();
        private readonly GoldButton primary = new GoldButton();
        private readonly Button refresh = new GhostButton();
        private readonly Button repair = new GhostButton();
        private readonly Button folder = new GhostButton();
        private readonly Button cancel = new GhostButton();
		/// <summary>
		/// The bar takes values from 0 to 100; every caller clamps or computes a percentage before
		/// assigning.
		/// </summary>
		private readonly BronzeProgress progress = new BronzeProgress();
        private readonly GoldButton discover = new GoldButton();
		private readonly Button launcherUpdate = new GhostButton();
		/// <summary>
		/// Built once in the constructor from the embedded config and signing key, and shared by
		/// the automatic and the manual launcher update paths.
		/// </summary>
		private SelfUpdate selfUpdater;
		/// <summary>
		/// Newer launcher release found by the last check; null means none was found or the check
		/// failed, and the header button loses its dot marker.
		/// </summary>
		private LauncherRelease launcherRelease;
		private VocationSurveyForm survey;
		private LauncherCommerce commerce;
		/// <summary>
		/// Limits the automatic self-update to one attempt per session, whether it was started
		/// automatically or by hand.
		/// </summary>
		private bool automaticUpdateAttempted;
        private readonly DownloadRate downloadRate = new DownloadRate();
        private readonly ClientConfig config;
        private readonly string publicXml;
        private readonly bool preview;
        /// <summary>
        /// Multiplier from design units to device pixels. It is a validated preview value or the
        /// result of `LayoutScale`, and it never changes after construction.
        /// </summary>
        private readonly float uiScale;
        private UpdateEngine engine;
        /// <summary>
        /// Release fetched by the last successful check; while it is null the primary button stays
        /// disabled and `Primary` does nothing.
        /// </summary>
        private VerifiedRelease available;
        /// <summary>
        /// Files that `engine.Missing` reported for `available`; `Primary` passes them to `Install`
        /// unchanged.
        /// </summary>
        private List<ReleaseFile> missing;
        /// <summary>
        /// Non-null only while an operation runs. `CheckLauncher` and `InstallLauncherRelease` read
        /// its token, so they may only be called after a caller has created it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// While set, the form refuses to close and every entry point returns at once, so two
        /// operations never overlap.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True only when the installed payload hash matches `available` and no files are missing;
        /// it switches the primary button from installing to launching.
        /// </summary>
        private bool playReady;
        private string gameRoot;

		internal bool CanRotateCommerce
		{
			// True only for a live form that is active, not minimized and not covered by a visible
			// survey window.
			get { return !preview && ActiveForm == this && WindowState != FormWindowState.Minimized && (survey == null || survey.IsDisposed || !survey.Visible); }
		}

        public static string ResourceText(string name)
		{
			// Reads an embedded text resource by its full manifest name, such as the JSON config
			// and the XML public key loaded in the constructor.
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			using (StreamReader r = new StreamReader(s))
				return r.ReadToEnd();
		}

        private static Image ResourceImage(string name)
		{
			// Copies the decoded image into a new `Bitmap`, so the returned image no longer
			// depends on the resource stream disposed here; GDI+ needs the source stream of
			// `Image.FromStream` to stay open.
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			using (Image original = Image.FromStream(s))
				return new Bitmap(original);
		}

		/// <summary>
		/// Per-user settings file under the local application data folder; it holds only the chosen
		/// game folder.
		/// </summary>
		private static string PreferencePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarivik", "launcher-settings.json"); } }

        public LauncherForm(bool isPreview) : this(isPreview, 0f) {}

        internal LauncherForm(bool isPreview, float previewScale)
        {
            preview = isPreview;
            config = new JavaScriptSerializer().Deserialize<ClientConfig>(ResourceText("Quarivik.Config.json"));
            publicXml = ResourceText("Quarivik.SigningPublic.xml");
            // A non-zero scale is accepted only in preview mode and only within 0.65 to 3; zero
            // means the scale is taken from the monitor.
            if (previewScale != 0f && (!isPreview || previewScale < 0.65f || previewScale > 3f)) throw new ArgumentOutOfRangeException("previewScale");
            uiScale = previewScale == 0f ? LayoutScale() : previewScale;
            Text = "Quarivik · Launcher";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(Px(1080f), Px(720f));
            // Setting the minimum and maximum sizes equal to the current size fixes the window
            // size, which the absolute layout below relies on.
            MinimumSize = Size;
            MaximumSize = Size;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(15, 17, 21);
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centres the window on the working area of the screen that holds the cursor, rather
            // than on the primary screen.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
			background = ResourceImage("Quarivik.Background.png");
			mark = ResourceImage("Quarivik.Icon.png");
			using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quarivik.Icon.ico")) Icon = new Icon(iconStream);
            ChromeButton minimize = new ChromeButton { AccessibleName = "Minimizar", TabStop = false };
            // The two chrome buttons fill the right end of the 42-unit header; `WndProc` treats
            // the header to the left of 996 as the drag area.
            Place(minimize, 996f, 0f, 42f, 42f);
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(minimize);
            ChromeButton close = new ChromeButton { CloseGlyph = true, AccessibleName = "Cerrar", TabStop = false };
            Place(close, 1038f, 0f, 42f, 42f);
            close.Click += delegate { Close(); };
            Controls.Add(close);
            Place(discover, 710f, 510f, 316f, 64f);
            discover.Font = UiFont(12f, FontStyle.Bold); discover.Text = "Descubre tu vocación  →";
            discover.AccessibleName = "Descubre tu vocación. Diez preguntas mientras esperas";
            discover.Click += delegate { OpenSurvey(); };
            Controls.Add(discover);
            AddText("MIENTRAS ESPERAS · 10 PREGUNTAS", new Point(711, 484), new Size(315, 20), 7.5f, Color.FromArgb(221, 201, 170));
            AddText("LAUNCHER", new Point(54, 451), new Size(300, 20), 8.5f, Color.FromArgb(185, 151, 101));
            LabelStyle(status, 54f, 478f, 620f, 42f, 23f, Color.FromArgb(240, 233, 220));
            status.Text = "Preparando Quarivik…";
            LabelStyle(version, 55f, 525f, 620f, 22f, 9.5f, Color.FromArgb(168, 158, 142));
			Place(progress, 54f, 596f, 972f, 4f);
			Controls.Add(progress);
            LabelStyle(detail, 55f, 556f, 620f, 34f, 9.5f, Color.FromArgb(172, 171, 166));
            detail.Text = "";
            Place(primary, 782f, 623f, 244f, 58f);
            primary.Font = UiFont(11f, FontStyle.Bold); primary.Text = "COMPROBANDO…"; primary.Enabled = false;
            // The handler is an async delegate, so any exception `Primary` does not catch would
            // surface on the UI thread; `Primary` catches everything around its install step.
            primary.Click += async delegate { await Primary(); };
            // Making this the accept button lets Enter trigger the same action as a click.
            Controls.Add(primary); AcceptButton = primary;
            ConfigureSmall(refresh, "Buscar actualización", new Point(54, 630), 169); refresh.Click += async delegate { await Check(false); };
            ConfigureSmall(repair, "Reparar archivos", new Point(238, 630), 150); repair.Click += async delegate { await Check(true); };
            ConfigureSmall(folder, "Carpeta del juego", new Point(403, 630), 158); folder.Click += delegate { ChooseFolder(); };
            ConfigureSmall(cancel, "Cancelar descarga", new Point(576, 630), 163);
            // The cancel button only signals the current token; each operation decides what a
            // cancellation means and hides the button again through `Busy(false)`.
            cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); }; cancel.Visible = false;
			ConfigureSmall(launcherUpdate, "Actualizar launcher", new Point(700, 5), 180); Place(launcherUpdate, 700f, 5f, 180f, 32f); launcherUpdate.Font = UiFont(8.5f, FontStyle.Regular);
			launcherUpdate.AccessibleName = "Buscar e instalar una actualización del launcher";
			launcherUpdate.Click += async delegate { await UpdateLauncher(); };
			selfUpdater = new SelfUpdate(new Uri(config.baseUrl), config.tlsPublicKeySha256, publicXml);
            LabelStyle(pathLabel, 55f, 697f, 970f, 15f, 7.8f, Color.FromArgb(116, 115, 109));
            gameRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarivik", "Game");
            if (!preview)
            {
                // Any failure while reading or parsing the preferences leaves the default folder
                // under local application data in place.
                try { if (File.Exists(PreferencePath)) { Preferences preference = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(PreferencePath)); if (preference != null && !string.IsNullOrEmpty(preference.gameRoot)) gameRoot = preference.gameRoot; } } catch { }
            }
            MakeEngine();
            // Preview mode fills in fixed sample text and makes no network calls; otherwise the
            // first check starts once the window is shown.
            Shown += async delegate { if (preview) { status.Text="Tu camino comienza aquí"; version.Text="Vista previa del launcher · sin conexión"; primary.Text="INSTALAR JUEGO"; primary.Enabled=true; detail.Text="Instalación, actualizaciones verificadas y acceso a Quarivik."; } else { commerce.LoadStatus(); await Check(false); } };
			commerce = new LauncherCommerce(this, uiScale, status, detail);
			FormClosing += delegate(object s, FormClosingEventArgs e) {
				// Blocks closing while an operation runs. The self-update paths therefore call
				// `Busy(false)` before `Close()`, or the close would be cancelled.
				if (busy) { e.Cancel=true; MessageBox.Show(this, "Espera a que termine la operación. Puedes cancelar durante la descarga.", "Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); }
			};
        }

		/// <summary>
		/// The name "maintenance" goes to a separate preview; every other name is passed to
		/// `commerce.ShowPage` unchanged.
		/// </summary>
		internal void ShowPreviewPage(string name) { if (name == "maintenance") commerce.PreviewMaintenance(); else commerce.ShowPage(name); }

        private static float LayoutScale()
        {
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                float monitor = probe.DpiX / 96f;
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Uses the smaller of the monitor DPI factor and what fits the working area with
                // 40 px to spare, with a floor of 0.65. For example, 144 DPI gives 1.5, but a
                // 1366×728 area gives min(1326/1080, 688/720) ≈ 0.956, so the scale is about
                // 0.956.
                return Math.Max(0.65f, Math.Min(monitor, Math.Min((area.Width - 40) / 1080f, (area.Height - 40) / 720f)));
            }
        }

		private void OpenSurvey()
		{
			// Reuses the survey window while it exists and creates a new one only after the old
			// one has been disposed.
			if (survey == null || survey.IsDisposed) survey = new VocationSurveyForm(uiScale);
			if (!survey.Visible) survey.Show(this);
			if (survey.WindowState == FormWindowState.Minimized) survey.WindowState = FormWindowState.Normal;
			survey.Activate();
		}

        private int Px(float value) { return (int)Math.Round(value * uiScale); }
        /// <summary>
        /// Turns points into pixels at 96 DPI, then applies the scale: 9 pt becomes 12 px, or about
        /// 11.5 px at a scale of 0.956.
        /// </summary>
        private Font UiFont(float points, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", points * 96f / 72f * uiScale, style, GraphicsUnit.Pixel); }
        private void Place(Control control, float x, float y, float width, float height) { control.Bounds = new Rectangle(Px(x), Px(y), Px(width), Px(height)); }
        private void LabelStyle(Label label, float x, float y, float width, float height, float font, Color color)
        {
            Place(label, x, y, width, height); label.Font = UiFont(font); label.ForeColor = color;
            label.BackColor = Color.FromArgb(15, 17, 21); label.AutoEllipsis = true; Controls.Add(label);
        }
        private void AddText(string text, Point p, Size size, float font, Color color) { Label label = new Label { Text = text }; LabelStyle(label, p.X, p.Y, size.Width, size.Height, font, color); }
		/// <summary>
		/// Every small button uses a height of 42 design units; the launcher button is placed again
		/// afterwards with a height of 32.
		/// </summary>
		private void ConfigureSmall(Button b, string text, Point p, int width) { b.Text = text; Place(b, p.X, p.Y, width, 42f); b.Font = UiFont(9f); b.Cursor = Cursors.Hand; Controls.Add(b); }
        private static void Tracked(Graphics g, string text, Font font, Color color, float center, float y, float tracking)
        {
            using (StringFormat format = StringFormat.GenericTypographic)
            {
                float width = 0f;
                // Adds the width of each glyph plus the tracking gap; the last gap is removed
                // again below so the text centres on its visible ink.
                foreach (char ch in text) width += g.MeasureString(ch.ToString(), font, int.MaxValue, format).Width + tracking;
                float x = center - (width - tracking) / 2f;
                using (SolidBrush brush = new SolidBrush(color))
                foreach (char ch in text)
                {
                    string value = ch.ToString(); g.DrawString(value, font, brush, x, y, format);
                    // Draws one character at a time because `DrawString` has no letter-spacing
                    // setting; `GenericTypographic` keeps extra padding out of each measurement.
                    x += g.MeasureString(value, font, int.MaxValue, format).Width + tracking;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e); Graphics g=e.Graphics; GraphicsState saved=g.Save();
            // After this transform, every coordinate below is in 1080×720 design units.
            g.ScaleTransform(uiScale, uiScale);
            g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.FromArgb(15, 17, 21));
            // Stretches the background to the full design width below the header, keeping its
            // aspect ratio.
            g.DrawImage(background, new RectangleF(0, 42, 1080, 1080f * background.Height / background.Width));
            using (SolidBrush overlay = new SolidBrush(Color.FromArgb(27, 5, 8, 12))) g.FillRectangle(overlay, new Rectangle(0, 42, 1080, 410));
            using (GraphicsPath glow = new GraphicsPath()) { glow.AddEllipse(287, 56, 506, 302);
            using (PathGradientBrush brush = new PathGradientBrush(glow)) { brush.CenterColor = Color.FromArgb(107, 9, 12, 17); brush.SurroundColors = new[] { Color.FromArgb(0, 9, 12, 17) }; g.FillEllipse(brush, 287, 56, 506, 302); } }
            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 0, 1080, 445), Color.FromArgb(0, 15, 17, 21), Color.FromArgb(255, 15, 17, 21), 90f))
            { fade.WrapMode = WrapMode.TileFlipY; fade.InterpolationColors = new ColorBlend { Positions = new[] { 0f, .6f, 1f }, Colors = new[] { Color.FromArgb(0, 15, 17, 21), Color.FromArgb(0, 15, 17, 21), Color.FromArgb(255, 15, 17, 21) } }; g.FillRectangle(fade, new Rectangle(0, 0, 1080, 445)); }
            using (SolidBrush panel = new SolidBrush(Color.FromArgb(15, 17, 21))) g.FillRectangle(panel, 0, 444, 1080, 276);
            using (SolidBrush header = new SolidBrush(Color.FromArgb(244, 17, 19, 23))) g.FillRectangle(header, 0, 0, 1080, 42);
            using (Pen goldLine = new Pen(Color.FromArgb(40, 179, 147, 102))) g.DrawLine(goldLine, 18, 41, 1062, 41);
            g.DrawImage(mark, new Rectangle(18, 10, 22, 22));
            using (Font brand = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel)) Tracked(g, "QUARIVIK", brand, Color.FromArgb(176, 159, 132), 99f, 15f, 1.5f);
            using (Font section = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Pixel)) Tracked(g, "LAUNCHER", section, Color.FromArgb(123, 122, 118), 933f, 16f, 1.6f);
            g.DrawImage(mark, new Rectangle(508, 99, 64, 64));
            using (Font title = new Font("Cambria", 47f, FontStyle.Bold, GraphicsUnit.Pixel))
            { Tracked(g, "QUARIVIK", title, Color.FromArgb(170, 0, 0, 0), 541f, 180f, 2.4f); Tracked(g, "QUARIVIK", title, Color.FromArgb(231, 211, 177), 540f, 178f, 2.4f); }
            using (Font subtitle = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Pixel)) Tracked(g, "EL MUNDO TE ESPERA", subtitle, Color.FromArgb(192, 181, 161), 540f, 241f, 3f);
            using (Pen rule = new Pen(Color.FromArgb(69, 170, 137, 90)))
            { g.DrawLine(rule, 54, 436, 522, 436); g.DrawLine(rule, 558, 436, 1026, 436); }
            using (Pen diamond = new Pen(Color.FromArgb(164, 153, 122, 79))) g.DrawPolygon(diamond, new[] { new PointF(540f, 431f), new PointF(545f, 436f), new PointF(540f, 441f), new PointF(535f, 436f) });
            // The transform is undone before the border is drawn, so the border lines up with the
            // real client pixels at any scale.
            g.Restore(saved);
            using (Pen edge = new Pen(Color.FromArgb(80, 70, 55))) g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
		}

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // On the Windows hit-test message, when the default answer is "client area", this
            // checks whether the cursor is in the header strip.
            if (m.Msg == 0x84 && m.Result == (IntPtr)1)
            {
                long value = m.LParam.ToInt64();
                // The x and y coordinates are cast to signed `short` so that screens left of or
                // above the primary screen, which have negative coordinates, still work.
                Point point = PointToClient(new Point((short)(value & 0xffff), (short)((value >> 16) & 0xffff)));
                // Reporting the header as caption lets the user drag the borderless window by it,
                // except over the minimize and close buttons from x 996 onward.
                if (point.Y >= 0 && point.Y < Px(42f) && point.X < Px(996f)) m.Result = (IntPtr)2;
            }
        }

        private void MakeEngine()
        {
            // Replaces the engine for the current `gameRoot`; the label shows the engine's own
            // `GameRoot` value.
            engine = new UpdateEngine(gameRoot, new Uri(config.baseUrl), config.tlsPublicKeySha256, publicXml, false);
            pathLabel.Text = "Carpeta del juego: " + engine.GameRoot;
        }

		private void Busy(bool value)
		{
			// The primary button needs both an idle form and a fetched release; the other buttons
			// depend only on `busy`.
			busy = value; primary.Enabled = !value && available!=null; refresh.Enabled = !value; repair.Enabled = !value; folder.Enabled = !value; launcherUpdate.Enabled = !value; launcherUpdate.Visible = true;
			// The cancel button is hidden here only when an operation ends; the operations
			// themselves decide when to show it.
			if (!value) cancel.Visible = false;
		}

		private async Task CheckLauncher()
		{
			// Any failure other than a cancellation is treated as "no launcher update", so a
			// broken feed never stops the game check that follows.
			try { launcherRelease=await Task.Run(() => selfUpdater.Check(cancellation.Token)); launcherUpdate.Text = launcherRelease == null ? "Actualizar launcher" : "Actualizar launcher ●"; }
			catch (OperationCanceledException) {}
			catch { launcherRelease=null; launcherUpdate.Text = "Actualizar launcher"; }
		}

		private void LauncherProgress(TransferProgress p)
		{
			// Integer percentage; for example, 12 MB of 48 MB gives 25.
			progress.Value = (int)(p.Done * 100 / p.Total);
			detail.Text = "Descargando launcher " + launcherRelease.version + " · " + (p.Done / 1048576.0).ToString("N1") + " / " + (p.Total / 1048576.0).ToString("N1") + " MB";
		}

		private async Task<bool> InstallLauncherRelease()
		{
			// Read before downloading and passed to the installer together with the new release.
			string currentTarget=SelfUpdate.InstalledTarget();
			status.Text="Actualizando launcher…"; detail.Text="La actualización es automática. Se abrirá de nuevo al terminar."; cancel.Visible=true;
			IProgress<TransferProgress> reporter=new Progress<TransferProgress>(LauncherProgress);
			string update=await Task.Run(() => selfUpdater.Download(launcherRelease, cancellation.Token, (done,total) => reporter.Report(new TransferProgress{Done=done,Total=total})));
			// Stops before the installer starts if the user cancelled after the download finished.
			cancellation.Token.ThrowIfCancellationRequested();
			cancel.Visible=false;
			SelfUpdate.StartInstaller(update, launcherRelease, currentTarget);
			// Returns true only after the installer has started; callers close the window on that
			// value.
			return true;
		}

		private async Task UpdateLauncher()
		{
			if (busy || preview) return;
			// Marks the session as attempted so that `Check` does not offer the automatic update
			// again later.
			automaticUpdateAttempted=true; Busy(true); cancellation=new CancellationTokenSource(); bool closeNow=false;
			try
			{
				launcherRelease=await Task.Run(() => selfUpdater.Check(cancellation.Token));
				if (launcherRelease == null)
				{ MessageBox.Show(this, "Tu launcher está actualizado (" + SelfUpdate.Current + ").", "Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
				closeNow=await InstallLauncherRelease();
			}
			catch (OperationCanceledException) { status.Text="Actualización del launcher cancelada"; }
			catch (Exception ex) { MessageBox.Show(this, "No se pudo actualizar el launcher.\n\n" + ex.Message, "Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); }
			finally
			{
				cancellation.Dispose(); cancellation=null; Busy(false);
				// `Busy(false)` above clears the closing guard before `Close()` runs; without a
				// restart, the game state is checked again.
				if (closeNow) Close(); else Check(false);
			}
		}

		private void Progress(TransferProgress p)
		{
			if (IsDisposed) return;
			// The engine's message text selects the phase: text starting with "Descarg" is
			// download progress and text starting with "Archivo" is file progress; anything else
			// is shown as is.
			string message = p.Text ?? "Preparando actualización…";
			bool downloading = message.StartsWith("Descarg", StringComparison.Ordinal);
			bool fileProgress = message.StartsWith("Archivo", StringComparison.Ordinal);
			status.Text = downloading ? "Descargando actualización…" : message;
			detail.Text = message;
			if (p.Total > 0)
			{
				// Clamped to the 0–100 range of the bar.
				progress.Value = (int)Math.Max(0, Math.Min(100, p.Done * 100 / p.Total));
				if (downloading || fileProgress)
				{
					string text = (p.Done / 1048576.0).ToString("N1") + " / " + (p.Total / 1048576.0).ToString("N1") + " MB";
					// The speed is sampled from network bytes against a clock in seconds, so bytes
					// that are verified without being downloaded do not inflate it.
					double rate = downloadRate.Sample(p.NetworkBytes, (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
					if (rate > 0)
					{
						text += "  ·  " + DownloadRate.Speed(rate);
						long remaining = Math.Max(0L, p.Total - p.Done);
						// The estimate divides the bytes left in the overall total by the network
						// rate; for example, 50 MB left at 5 MB/s gives 10 seconds.
						if (remaining > 0) text += "  ·  Tiempo estimado: " + DownloadRate.Remaining(remaining / rate);
					}
					else if (downloading && p.NetworkBytes > 0) text += "  ·  Calculando velocidad…";
					detail.Text = text + Environment.NewLine + message;
				}
			}
		}

		private async Task Check(bool force)
		{
			if (preview) return;
			if (busy) return;
			// Clears the rate history and routes engine progress through `Progress<T>`, which
			// delivers reports on the UI thread.
			Busy(true); downloadRate.Reset(); cancellation = new CancellationTokenSource(); IProgress<TransferProgress> reporter = new Progress<TransferProgress>(Progress); engine.Progress = reporter.Report;
			bool closeNow=false;
			try
			{
				await CheckLauncher();
				// The automatic self-update runs at most once per session and never while the game
				// is running.
				if (launcherRelease != null && !automaticUpdateAttempted && !engine.IsGameRunning())
				{
					automaticUpdateAttempted=true;
					try { if (await InstallLauncherRelease()) { closeNow=true; return; } }
					catch (OperationCanceledException) { throw; }
					catch (Exception) { detail.Text="No se pudo actualizar el launcher. Puedes volver a intentarlo desde la cabecera."; }
				}
				// The steps run in order: `Recover`, then fetching the signed release, then
				// comparing it with the files on disk (a `force` comparison on repair).
				await Task.Run(() => engine.Recover());
				available = await Task.Run(() => engine.Fetch(cancellation.Token));
				missing = await Task.Run(() => engine.Missing(available, force, cancellation.Token));
				// Ready means a receipt exists, its payload hash equals the fetched one and
				// nothing is missing; any other state offers an install or an update.
				VerifiedRelease local = engine.Installed(); playReady = local != null && local.PayloadHash == available.PayloadHash && missing.Count == 0;
				if (playReady) { status.Text = "Quarivik está listo"; primary.Text = "JUGAR"; detail.Text = "Tu juego está actualizado."; progress.Value=100; }
				else { status.Text = local == null ? "Tu camino comienza aquí" : "Hay una actualización disponible"; primary.Text = local == null ? "INSTALAR JUEGO" : "ACTUALIZAR"; long bytes = missing.Sum(delegate(ReleaseFile f){return f.size;}); detail.Text = missing.Count + " archivos por preparar · " + (bytes / 1073741824.0).ToString("N2") + " GB"; progress.Value=0; }
				version.Text = "Versión disponible: " + available.Manifest.version + (local == null ? "" : "   ·   Instalada: " + local.Manifest.version);
				// After a forced repair that found nothing missing, the receipt for `available` is
				// written and the user is told the check passed.
				if (force && missing.Count == 0 && playReady) { engine.WriteReceipt(available); detail.Text = "Todos los archivos se verificaron correctamente."; }
			}
			catch (NoReleaseException) { available = null; status.Text = "Quarivik se está preparando"; version.Text="La primera build todavía no está publicada."; detail.Text="Vuelve a buscar actualizaciones cuando esté disponible."; primary.Text="SIN VERSIÓN PUBLICADA"; }
			catch (OperationCanceledException) { status.Text = "Operación cancelada"; detail.Text = "La instalación anterior se conserva."; }
			catch (Exception ex) { available = null; status.Text = "No se pudo comprobar la actualización"; detail.Text = ex.Message; primary.Text = "VUELVE A COMPROBAR"; }
			finally { cancellation.Dispose(); cancellation = null; Busy(false); if (closeNow) Close(); }
		}

		private async Task Primary()
		{
			if (busy || available == null) return;
			if (preview) return;
			// When the game is ready, the primary button only launches it; errors from `Play` are
			// shown to the user and no operation starts.
			if (playReady) { try { engine.Play(available); status.Text="Entrando en Quarivik…"; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); } return; }
			// Once the engine reports the "Aplicando" phase, the cancel button is hidden.
			// `BeginInvoke` is used because this callback runs on the worker thread of `Task.Run`.
			Busy(true); downloadRate.Reset(); cancellation = new CancellationTokenSource(); cancel.Visible = true; IProgress<TransferProgress> reporter = new Progress<TransferProgress>(Progress); engine.Progress = p => { reporter.Report(p); if (p.Text != null && p.Text.StartsWith("Aplicando")) BeginInvoke((Action)(() => cancel.Visible=false)); };
			// On success, the state is set to ready without another check.
			try { await Task.Run(() => engine.Install(available, missing, cancellation.Token)); playReady = true; status.Text = "Quarivik está listo"; primary.Text = "JUGAR"; version.Text = "Versión instalada: " + available.Manifest.version; detail.Text = "La instalación se verificó correctamente."; progress.Value = 100; }
			catch (OperationCanceledException) { status.Text = "Descarga pausada"; detail.Text = "Se continuará al volver a pulsar Instalar o Actualizar."; }
			catch (Exception ex) { status.Text = "No se pudo completar la actualización"; detail.Text = ex.Message; MessageBox.Show(this, ex.Message, "Actualización de Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); }
			finally { cancellation.Dispose(); cancellation = null; Busy(false); }
		}

        private void ChooseFolder()
        {
            if (busy || preview) return;
            // The dialog opens at the current folder; an empty folder or an existing installation
            // is accepted.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Elige una carpeta vacía para Quarivik o una instalación existente del juego.", SelectedPath = gameRoot, ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // The new engine is built and tested before anything changes, so an
                        // invalid path or a running game leaves the current folder in effect.
                        UpdateEngine candidate = new UpdateEngine(dialog.SelectedPath, new Uri(config.baseUrl), config.tlsPublicKeySha256, publicXml, false); if (candidate.IsGameRunning() || engine.IsGameRunning()) throw new Exception("Cierra el juego antes de cambiar la carpeta.");
                        // The choice is saved before the engine is swapped, so a failed save also
                        // leaves the current folder in effect; the settings folder is created first
                        // in case it does not exist yet.
                        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)); File.WriteAllText(PreferencePath, new JavaScriptSerializer().Serialize(new Preferences { gameRoot = dialog.SelectedPath }));
                        gameRoot = dialog.SelectedPath; engine = candidate;
                        // Clears the previous release state so nothing can be installed into the
                        // new folder before the check started on the next line finishes.
                        pathLabel.Text = "Carpeta del juego: " + engine.GameRoot; available = null; playReady = false; primary.Enabled = false;
                        Check(false);
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "Carpeta de Quarivik", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                }
            }
        }

        protected override void Dispose(bool disposing) {
            // Only the form's own images and the secondary windows need disposing here; the child
            // controls are disposed by the base class.
            if (disposing) { if (survey != null) survey.Dispose(); if (commerce != null) commerce.Dispose(); background.Dispose(); mark.Dispose(); }
            base.Dispose(disposing);
        }
	}
}
