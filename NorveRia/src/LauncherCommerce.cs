/*
 * Builds the launcher's tabbed pages on top of an existing form and swaps them in place. The
 * constructor records the form's home-only controls, adds the tabs, status line, home news box,
 * shared page panel and download line, and then opens the founders page. ShowPage is the single
 * switch: it disposes whatever the shared panel holds and rebuilds it for the chosen page.
 * Headlines, and in a normal run the server status, arrive in the background once the form is
 * shown, and a one-minute timer moves through PageOrder while the window is active and the user is
 * not pointing at anything. The news page, the home headline and PreviewMaintenance all read the
 * shared notes, newsStatus and headline fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorveRia
{
    internal sealed class LauncherCommerce : IDisposable
    {
        private const string UpdatesUrl = "https://quarivik.example/actualizaciones";
        private const string StatusUrl = "https://quarivik.example/estado.json";

        private readonly LauncherForm form;
        private readonly float scale;
        private readonly Panel page = new Panel();
        private readonly Panel homeNews = new Panel();
        private readonly Label server = new Label();
        private readonly Label status;
        private readonly Label detail;
        private readonly Label download = new Label();
        private readonly List<Control> homeOnly = new List<Control>();
        private readonly Dictionary<string, SectionTab> tabs = new Dictionary<string, SectionTab>();
        private readonly Color gold = Color.FromArgb(196, 159, 105);
        private readonly Color cream = Color.FromArgb(239, 230, 211);
        private readonly Color muted = Color.FromArgb(166, 161, 151);
        private readonly Color dark = Color.FromArgb(15, 17, 21);
        /// <summary>
        /// Sets the rotation cycle; after "news" the modulo in RotatePage wraps back to "founders".
        /// </summary>
        private static readonly string[] PageOrder = { "founders", "home", "coins", "news" };
        private string[] notes = new string[0];
        private string newsStatus = "Cargando notas de la web…";
        private readonly Image armor;
        private readonly Image wings;
        private readonly Image mark;
        /// <summary>
        /// Fires once a minute. Activation, a tab click or a selection restarts it, so a page
        /// always stays up for a full minute before the next rotation.
        /// </summary>
        private readonly Timer rotation = new Timer { Interval = 60000 };
        private string current = "home";
        private Label headline;

        internal LauncherCommerce(LauncherForm form, float scale, Label status, Label detail)
        {
            this.form = form;
            this.scale = scale;
            this.status = status;
            this.detail = detail;
            armor = Resource("Quarivik.FounderArmor.jpg");
            wings = Resource("Quarivik.FounderWings.jpg");
            mark = Resource("Quarivik.Icon.png");

            // This runs before the class adds any control of its own, so it only captures the
            // form's existing controls. It keeps those that lie wholly between the scaled heights
            // 451 and 591 (677 and 887 at scale 1.5), and ShowPage shows them only on home.
            foreach (Control c in form.Controls)
                if (c.Top >= P(451) && c.Bottom <= P(591))
                    homeOnly.Add(c);

            Nav("Fundadores", 200, 108, "founders");
            Nav("Inicio", 318, 74, "home");
            Nav("Coins", 402, 80, "coins");
            Nav("Noticias", 492, 94, "news");

            server.Text = "●  Estado por comprobar";
            server.ForeColor = muted;
            server.BackColor = dark;
            server.Font = Font(9f);
            Place(server, 24, 43, 260, 18);
            form.Controls.Add(server);

            homeNews.BackColor = Color.FromArgb(17, 19, 23);
            Place(homeNews, 385, 282, 310, 106);
            form.Controls.Add(homeNews);
            Label(homeNews, "ÚLTIMA ACTUALIZACIÓN", 16, 8, 280, 18, 8, gold, false);
            headline = Label(homeNews, "Actualizaciones del juego", 16, 29, 280, 48, 13, cream, true);
            headline.AutoEllipsis = true;
            var allNews = Button(homeNews, "Ver novedades  →", 153, 79, 139, 22, false);
            allNews.Font = Font(8f);
            allNews.Click += (s, e) => SelectPage("news");
            form.Shown += LoadNews;

            page.BackColor = dark;
            Place(page, 38, 68, 1004, 494);
            form.Controls.Add(page);
            page.Visible = false;

            download.BackColor = dark;
            download.ForeColor = muted;
            download.Font = Font(8f);
            Place(download, 54, 583, 972, 13);
            download.Visible = false;
            form.Controls.Add(download);
            // Mirrors the two form labels into one line, for example status "Descargando" and
            // detail "50%" plus a new line and "10 MB" give "Descargando · 50% · 10 MB". The
            // initial call fills the line before either label changes.
            EventHandler refresh = (s, e) => download.Text = status.Text + " · " + detail.Text.Replace(Environment.NewLine, " · ");
            status.TextChanged += refresh;
            detail.TextChanged += refresh;
            refresh(null, EventArgs.Empty);

            rotation.Tick += RotatePage;
            form.Shown += (s, e) => rotation.Start();
            form.Activated += (s, e) => { rotation.Stop(); rotation.Start(); };
            form.Deactivate += (s, e) => rotation.Stop();
            ShowPage("founders");
        }

        /// <summary>
        /// Runs on the form's Shown event. The fetch runs on a worker thread and the rest continues
        /// on the UI thread, where it can touch controls. Only network and read failures are turned
        /// into a message for the news page.
        /// </summary>
        private async void LoadNews(object sender, EventArgs args)
        {
            try { notes = await Task.Run(() => ReadNotes()); newsStatus = notes.Length == 0 ? "Consulta las notas en la web oficial." : ""; }
            catch (WebException) { newsStatus = "No se pudo conectar con las noticias."; }
            catch (IOException) { newsStatus = "No se pudo leer la sección de noticias."; }
            // The fetch can take up to the eight second timeouts, and the window may close while
            // it runs.
            if (form.IsDisposed || form.Disposing) return;
            // PreviewMaintenance may already have disposed this label along with the rest of the
            // home box.
            if (!headline.IsDisposed) headline.Text = notes.Length > 0 ? notes[0] : "Actualizaciones del juego";
            // Rebuilds the news page if it is open, so the headlines replace the loading message
            // without another click.
            if (current == "news") ShowPage("news");
        }

        /// <summary>
        /// A GET to the official site that follows no redirect and gives up after eight seconds.
        /// </summary>
        private static HttpWebRequest Request(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            return request;
        }

        /// <summary>
        /// Runs once the window is shown in a normal run; a failed read shows the unknown status.
        /// </summary>
        internal async void LoadStatus()
        {
            PublicServerStatus value;
            try { value = PublicServerStatus.Parse(await Task.Run(() => ReadStatus()), DateTime.UtcNow); }
            catch (WebException) { value = PublicServerStatus.Unknown(); }
            catch (IOException) { value = PublicServerStatus.Unknown(); }
            if (!form.IsDisposed && !server.IsDisposed) ShowServerStatus(value);
        }

        /// <summary>
        /// Reads one character past the 8192 that PublicServerStatus.Parse accepts, so a longer
        /// answer is still refused there.
        /// </summary>
        internal static string ReadStatus()
        {
            using (var response = (HttpWebResponse)Request(StatusUrl).GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                char[] buffer = new char[8193];
                return new string(buffer, 0, stream.ReadBlock(buffer, 0, buffer.Length));
            }
        }

        /// <summary>
        /// Returns at most three article titles from the updates page. Any status other than 200
        /// that comes back rather than being thrown, such as a redirect that is not followed, gives
        /// an empty array.
        /// </summary>
        internal static string[] ReadNotes()
        {
            using (var response = (HttpWebResponse)Request(UpdatesUrl).GetResponse())
            using (var stream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                if (response.StatusCode != HttpStatusCode.OK) return new string[0];
                char[] buffer = new char[256 * 1024];
                // Reads at most 256K characters, so a longer page is cut off, and ReadBlock's
                // count keeps the unused part of the buffer out of the string.
                string html = new string(buffer, 0, stream.ReadBlock(buffer, 0, buffer.Length));
                var titles = new List<string>();
                // Each part begins just after an "<article" tag. Text before the first article can
                // never start with " class=", so it is always skipped.
                foreach (string part in Regex.Split(html, "<article\\b", RegexOptions.IgnoreCase))
                {
                    int close = part.IndexOf("</article>", StringComparison.OrdinalIgnoreCase);
                    if (close < 0 || !part.Contains("k-update-entry")) continue;
                    // The marker must appear before the first '>', which means inside the opening
                    // tag's attributes and not in the article body.
                    if (part.IndexOf("k-update-entry", StringComparison.Ordinal) > part.IndexOf('>')) continue;
                    if (!part.StartsWith(" class=")) continue;
                    string body = part.Substring(0, close);
                    Match h = Regex.Match(body, "<h2[^>]*>(.*?)</h2>", RegexOptions.Singleline);
                    if (!h.Success) continue;
                    // Removes inner tags, decodes entities and trims. A heading that ends up empty
                    // is dropped and does not count toward the three.
                    string title = WebUtility.HtmlDecode(Regex.Replace(h.Groups[1].Value, "<[^>]+>", "")).Trim();
                    if (title.Length > 0) titles.Add(title);
                    if (titles.Count == 3) break;
                }
                return titles.ToArray();
            }
        }

        internal bool ShowingFounders { get { return current == "founders"; } }

        private static Image Resource(string name)
        {
            // The bitmap is copied so the stream can be closed, since an image read from a stream
            // depends on that stream for as long as the image is used.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (Image source = Image.FromStream(stream)) return new Bitmap(source);
        }

        /// <summary>
        /// Converts a layout value given at scale 1 to pixels, for example 322 at scale 1.25 gives
        /// 403.
        /// </summary>
        private int P(float n) { return (int)Math.Round(n * scale); }
        private Font Font(float size, bool title = false)
        {
            // Converts points to pixels at 96 DPI and then applies the scale, so 9 points gives 12
            // pixels at scale 1 and 15 at 1.25.
            return new Font(title ? "Cambria" : "Segoe UI", size * 96f / 72f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        private void Place(Control c, float x, float y, float w, float h)
        {
            c.Bounds = new Rectangle(P(x), P(y), P(w), P(h));
        }
        private Label Label(Control parent, string text, float x, float y, float w, float h, float size, Color color, bool title = false)
        {
            // Copies the parent's background so the label blends into it.
            var l = new Label { Text = text, ForeColor = color, BackColor = parent.BackColor, Font = Font(size, title) };
            Place(l, x, y, w, h); parent.Controls.Add(l); return l;
        }
        private Button Button(Control parent, string text, float x, float y, float w, float h, bool goldButton)
        {
            Button button = goldButton ? (Button)new GoldButton() : new GhostButton();
            button.Text = text; button.Font = Font(9f);
            Place(button, x, y, w, h); parent.Controls.Add(button); return button;
        }
        private void Nav(string text, int x, int w, string name)
        {
            var tab = new SectionTab { Text = text, Font = Font(9f), AccessibleName = "Abrir " + text };
            Place(tab, x, 5, w, 32);
            form.Controls.Add(tab); tabs.Add(name, tab);
            tab.Click += (s, e) => SelectPage(name);
        }
        /// <summary>
        /// Used for user clicks. It restarts the timer so the chosen page is not rotated away at
        /// once.
        /// </summary>
        private void SelectPage(string name) { ShowPage(name); rotation.Stop(); rotation.Start(); }
        private void RotatePage(object sender, EventArgs args)
        {
            // Skips a tick when the form disallows rotation, when a mouse button is held down, or
            // when the pointer is over a button or a tile on the page. The page then stays until
            // the next tick.
            if (!form.CanRotateCommerce) return;
            Control hovered = page.GetChildAtPoint(page.PointToClient(Cursor.Position));
            if (Control.MouseButtons != MouseButtons.None || hovered is Button || hovered is FounderTile || hovered is CoinTile) return;
            ShowPage(PageOrder[(Array.IndexOf(PageOrder, current) + 1) % PageOrder.Length]);
        }

        internal void ShowPage(string name)
        {
            // Rejects unknown names before any state changes, so current always holds one of the
            // four page names.
            if (name != "home" && name != "founders" && name != "coins" && name != "news") throw new ArgumentException("Unknown page");
            current = name;
            page.Visible = name != "home"; download.Visible = name != "home"; homeNews.Visible = name == "home"; server.Visible = true;
            foreach (var pair in tabs) { pair.Value.Selected = pair.Key == name; pair.Value.Invalidate(); }
            foreach (Control c in homeOnly) c.Visible = name == "home";
            // Every switch disposes the previous page's controls and builds new ones, so nothing
            // from an earlier page lives on.
            while (page.Controls.Count > 0) { Control c = page.Controls[0]; page.Controls.RemoveAt(0); c.Dispose(); }
            if (name == "home") return;
            // The founders layout uses a taller panel that starts higher, at 62 with height 514
            // compared with 68 and 494 on the other pages.
            if (ShowingFounders) Place(page, 38, 62, 1004, 514); else Place(page, 38, 68, 1004, 494);
            // Puts the panel above the home-only controls it covers, then puts the download line
            // back above the panel.
            page.BringToFront(); download.BringToFront();

            if (name == "founders")
            {
                Label(page, "PAQUETES DE FUNDADOR DISPONIBLES", 24, 18, 940, 15, 8, gold);
                Label(page, "Fundadores de Quarivik", 24, 32, 950, 47, 29, cream, true);
                Label(page, "Apoya un mundo donde cada cacería cuenta y cada nivel se gana.", 24, 81, 956, 23, 10.5f, cream);
                var band = new Panel { BackColor = Color.FromArgb(33, 29, 25) };
                Place(band, 24, 111, 956, 60); page.Controls.Add(band);
                Label(band, "Beneficios Premium desde hoy", 12, 8, 329, 20, 10, gold);
                Label(band, "+20% XP · Banco de 40 espacios · Hasta 6 personajes", 12, 31, 329, 20, 8.5f, cream);
                Label(band, "Días Premium desde la apertura", 362, 8, 315, 20, 10, gold);
                Label(band, "Conserva completos tus 15, 30 o 60 días", 362, 31, 315, 20, 8.5f, cream);
                Label(band, "24 h de acceso anticipado", 704, 8, 244, 20, 10, gold);
                Label(band, "Antes de la apertura al público", 704, 31, 244, 20, 8.5f, cream);
                Label(page, "Todos incluyen título de fundador, insignia en Discord y aparición opcional en el Muro de Fundadores.", 24, 179, 956, 20, 8.5f, cream);
                for (int i = 0; i < 3; i++) {
                    // The second tile gets the armor image, the first gets none and the third gets
                    // the wings image. All three share mark.
                    var tile = new FounderTile(scale, i, i == 1 ? armor : i == 0 ? null : wings, mark);
                    Place(tile, 24 + i * 322, 205, 312, 271);
                    page.Controls.Add(tile);
                }
                Label(page, "Premium tras confirmar el pago. Reconecta para aplicarlo. Consulta la entrega de recompensas en cada ficha. Imágenes conceptuales.", 24, 484, 960, 21, 8, muted);
            }
            else if (name == "coins")
            {
                Label(page, "TIENDA OFICIAL", 20, 10, 600, 22, 8, gold);
                Label(page, "Quarivik Coins", 20, 34, 750, 48, 26, cream, true);
                Label(page, "Moneda comerciable entre jugadores dentro de Quarivik.", 20, 89, 950, 25, 10, muted);
                var coin = new CoinTile(scale); Place(coin, 20, 124, 318, 272); page.Controls.Add(coin);
                Label(page, "¿Para qué sirven?", 386, 128, 580, 34, 20, cream, true);
                Label(page, "Úsalas para comprar tiempo Premium, cosméticos y otros artículos en la tienda del juego. También puedes comerciarlas con otros jugadores en el mercado de Coins. Tu saldo se comparte entre tus personajes.", 386, 170, 560, 72, 11, cream);
                Label(page, "99 Coins   ·   $99 MXN\n499 Coins ·   $479 MXN\n999 Coins ·   $929 MXN", 386, 252, 570, 85, 14, cream);
                Label(page, "El 50 % de tiempo extra aplica a las compras directas de Premium.", 386, 364, 575, 35, 10, gold);
                Label(page, "Pago único. Consulta los precios y condiciones en la tienda oficial.", 20, 429, 960, 44, 9, muted);
            }
            else
            {
                Label(page, "QUARIVIK.EXAMPLE", 20, 12, 600, 22, 8, gold);
                Label(page, "Últimas actualizaciones", 20, 40, 940, 50, 26, cream, true);
                // Until headlines arrive, or if none could be read, the page shows the loading or
                // error text that LoadNews set.
                if (notes.Length == 0)
                    Label(page, newsStatus, 24, 120, 920, 38, 13, muted);
                for (int i = 0; i < notes.Length; i++) { var headline = Label(page, notes[i], 24, 116 + 82 * i, 934, 65, 18, cream, true); headline.AutoEllipsis = true; }
                // This link opens the same address that ReadNotes fetches.
                Button(page, "Leer notas en la web  →", 24, 385, 254, 48, true).Click += (s, e) => OfficialLinks.Open(UpdatesUrl);
            }
        }

        internal void PreviewMaintenance()
        {
            // Switches to home and replaces the news box's contents with a maintenance notice. The
            // headline label is disposed here, and LoadNews checks for that.
            ShowPage("home"); server.Text = "●  Servidor en mantenimiento"; server.ForeColor = gold;
            while (homeNews.Controls.Count > 0) { Control c = homeNews.Controls[0]; homeNews.Controls.RemoveAt(0); c.Dispose(); }
            Label(homeNews, "MANTENIMIENTO", 16, 12, 280, 18, 8, gold); Label(homeNews, "Volveremos pronto.", 16, 36, 280, 30, 17, cream, true);
            Label(homeNews, "La descarga del juego sigue disponible.", 16, 75, 280, 24, 8.5f, muted);
        }

        internal void ShowServerStatus(PublicServerStatus value)
        {
            // Any state other than online, maintenance or offline, including a missing one, shows
            // that the check failed, in the muted color.
            server.Text = value.state == "online" ? "●  Servidor en línea" : value.state == "maintenance" ? "●  Servidor en mantenimiento" : value.state == "offline" ? "●  Servidor no disponible" : "●  No se pudo comprobar el estado";
            server.ForeColor = value.state == "online" ? Color.FromArgb(139, 178, 143) : value.state == "maintenance" ? gold : muted;
        }

        public void Dispose()
        {
            // Releases only the images and the timer. The controls belong to the form's control
            // tree.
            armor.Dispose(); wings.Dispose(); mark.Dispose(); rotation.Dispose();
        }
    }
}
