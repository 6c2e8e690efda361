/*
 * Runs a ten-question quiz in a borderless window and turns the answers into class affinities.
 * SurveyAnswers holds the chosen option per question and the current page, and the caller can pass
 * one in. SurveyContent supplies the texts and two tables that map each question and option to a
 * class index. VocationSurveyForm rebuilds its scrolling body on every Render call, either as one
 * question with four toggle buttons or, on page 10, as the result computed from SurveyAnswers. A
 * user close only hides the form, so its state stays with the instance.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NorveRia {
  /// <summary>
  /// Choices holds one option index from 0 to 3 per question, with -1 meaning unanswered. Page runs
  /// from 0 to 9 for questions and is 10 for the result.
  /// </summary>
  sealed class SurveyAnswers {
    internal readonly int[] Choices = Enumerable.Repeat(-1, 10).ToArray();
    internal int Page;

    /// <summary>
    /// True only when all ten answers lie in 0 to 3; Scores, and so Percentages and Leaders, throw
    /// until then.
    /// </summary>
    internal bool Complete { get { return Choices.All(delegate (int x) { return x >= 0 && x < 4; }); } }
    /// <summary>
    /// Clears every answer and returns to the first question.
    /// </summary>
    internal void Reset() { for (int i = 0; i < Choices.Length; i++) Choices[i] = -1; Page = 0; }
    /// <summary>
    /// Throws ArgumentOutOfRangeException for a question outside 0 to 9 or an option outside 0 to
    /// 3.
    /// </summary>
    internal void Set(int question, int option) { if (question < 0 || question >= 10 || option < 0 || option >= 4) throw new ArgumentOutOfRangeException(); Choices[question] = option; }
    /// <summary>
    /// Each answer adds 3 points to the class in Primary and 1 to the class in Secondary, so the
    /// four scores always total 40. For example, option 0 on question 0 gives class 1 three points
    /// and class 0 one point.
    /// </summary>
    internal int[] Scores() { if (!Complete) throw new InvalidOperationException("Responde las diez preguntas antes de ver tu afinidad."); var value = new int[4]; for (int question = 0; question < 10; question++) { value[SurveyContent.Primary[question, Choices[question]]] += 3; value[SurveyContent.Secondary[question, Choices[question]]]++; } return value; }
    /// <summary>
    /// Floors each share of 40 to a whole percent, then gives the missing points to the classes
    /// with the largest remainders, ties going to the lower index. Example: scores 13, 11, 9, 7
    /// floor to 32, 27, 22, 17, which sum to 98. All remainders are 20, so classes 0 and 1 each get
    /// one point, giving 33, 28, 22, 17. Each floor loses less than one, so at most three points
    /// are missing.
    /// </summary>
    internal int[] Percentages() { int[] scores = Scores(); int[] value = scores.Select(delegate (int x) { return x * 100 / 40; }).ToArray(); int missing = 100 - value.Sum(); foreach (int i in Enumerable.Range(0, 4).OrderByDescending(delegate (int i) { return scores[i] * 100 % 40; }).ThenBy(delegate (int i) { return i; }).Take(missing)) value[i]++; return value; }
    /// <summary>
    /// Returns every class tied for the highest score in index order, so a tie yields more than one
    /// leader.
    /// </summary>
    internal int[] Leaders() { int[] scores = Scores(); return Enumerable.Range(0, 4).Where(delegate (int i) { return scores[i] == scores.Max(); }).ToArray(); }
  }

  /// <summary>
  /// Index 0 to 3 in Names and Descriptions is the class index used throughout. Questions and
  /// Options are indexed by question, and Primary and Secondary by question and then option.
  /// </summary>
  static class SurveyContent {
    internal static readonly string[] Names = { "Guardián", "Druida", "Brujo", "Rastreadora" };
    internal static readonly string[] Descriptions = {
      "Te atrae dar continuidad a lo importante y actuar con decisión. El Guardián lleva esa iniciativa al combate cercano, con resistencia, protección propia y golpes encadenados.",
      "Tiendes a adaptarte y a tener presentes a los demás. El Druida combina ataques a distancia y apoyo a sus aliados; alternar ambas facetas puede encajar contigo.",
      "Disfrutas comprender lo que no es evidente y explorar posibilidades. El Brujo propone un estilo de magia a distancia que combina daño inmediato y sostenido, y decisiones sobre cómo encadenar sus recursos.",
      "Te gusta observar, decidir a tu ritmo y cuidar los detalles. La Rastreadora conecta con la precisión a distancia y con elegir posición y momento para apuntar sus flechas."
    };
    internal static readonly string[] Questions = {
      "Un plan que organizaste con varias personas cambia a última hora. ¿Qué te sale primero?",
      "Cuando empiezas a aprender algo que te interesa, prefieres…",
      "Dos personas cercanas interpretan de forma distinta lo que ha pasado. Tiendes a…",
      "Al conocer un lugar nuevo, disfrutas especialmente…",
      "Una persona de confianza no sabe qué decisión tomar. ¿Cómo sueles ayudarla?",
      "¿Qué suele dejarte una sensación más satisfactoria al terminar el día?",
      "Cuando compartes una tarea con otras personas, terminas aportando sobre todo…",
      "Recibes una noticia que cambia bastante tus planes. Después de asimilarla, prefieres…",
      "Tienes una tarde libre y ninguna obligación. ¿Qué te atrae más habitualmente?",
      "Cuando una situación sigue siendo incierta, te resulta más natural…"
    };
    internal static readonly string[][] Options = {
      new[] { "Hablar con todos para entender qué les vendría mejor.", "Mirar las posibilidades por mi cuenta antes de decidir.", "Proponer un nuevo orden para que podamos seguir adelante.", "Aprovechar el cambio para probar algo diferente." },
      new[] { "Observar un poco y practicar a mi manera.", "Entender cómo funciona y probar otras posibilidades.", "Tener una base clara y avanzar con constancia.", "Relacionarlo con experiencias y compartir lo que descubro." },
      new[] { "Ayudar a concretar qué ocurrió y qué compromiso permitiría avanzar.", "Buscar una explicación que ninguna de las dos haya considerado.", "Escuchar qué necesita expresar cada una.", "Tomar cierta distancia y fijarme en los detalles antes de intervenir." },
      new[] { "Encontrar algo inesperado que despierte mi curiosidad.", "Tener lo esencial resuelto para disfrutar sin pendientes.", "Recorrerlo a mi ritmo y descubrir pequeños detalles.", "Compartir la experiencia y adaptarnos a lo que apetezca." },
      new[] { "Dándole espacio para ordenar lo que siente y necesita.", "Ayudándola a concretar un siguiente paso que pueda sostener.", "Animándola a comprobar por sí misma qué alternativa le encaja.", "Planteándole otra forma de mirar el problema." },
      new[] { "Haber resuelto por mi cuenta algo que requería atención.", "Haber contribuido a que alguien se sintiera mejor.", "Haber entendido o descubierto algo que antes no veía.", "Haber cumplido algo importante para mí, incluso si costaba." },
      new[] { "Continuidad: que lo acordado avance y llegue a terminarse.", "Atención: detectar detalles que pueden mejorar el resultado.", "Flexibilidad: ayudar a que las personas se entiendan y colaboren.", "Perspectiva: encontrar una manera distinta de hacer las cosas." },
      new[] { "Explorar las posibilidades nuevas que abre.", "Ver cómo nos afecta a quienes estamos implicados.", "Reconstruir una base clara desde la que continuar.", "Reunir información y elegir con calma mi siguiente movimiento." },
      new[] { "Compartir un rato tranquilo con alguien cercano.", "Seguir una curiosidad para la que nunca encuentro tiempo.", "Salir a descubrir algo a mi ritmo, sin tener que coordinarme.", "Dedicar tiempo a una actividad que disfruto practicar con constancia." },
      new[] { "Observar las señales y decidir cuándo conviene actuar.", "Elegir un paso concreto y mantenerlo mientras tenga sentido.", "Hacer una prueba pequeña para descubrir una posibilidad distinta.", "Ajustarme a lo que vaya ocurriendo, teniendo presentes a los demás." }
    };
    /// <summary>
    /// Rows are questions, columns are the chosen option, and each value is the class index that
    /// gets 3 points.
    /// </summary>
    internal static readonly int[,] Primary = {
      { 1, 3, 0, 2 }, { 3, 2, 0, 1 }, { 0, 2, 1, 3 }, { 2, 0, 3, 1 }, { 1, 0, 3, 2 },
      { 3, 1, 2, 0 }, { 0, 3, 1, 2 }, { 2, 1, 0, 3 }, { 1, 2, 3, 0 }, { 3, 0, 2, 1 }
    };
    /// <summary>
    /// Same layout as Primary; the class named here gets 1 point.
    /// </summary>
    internal static readonly int[,] Secondary = {
      { 0, 2, 1, 3 }, { 0, 1, 3, 2 }, { 2, 0, 3, 1 }, { 3, 1, 2, 0 }, { 2, 3, 0, 1 },
      { 1, 3, 0, 2 }, { 1, 2, 0, 3 }, { 1, 2, 3, 0 }, { 3, 0, 1, 2 }, { 2, 1, 3, 0 }
    };
  }

  sealed class VocationSurveyForm : Form {
    readonly SurveyAnswers answers;
    /// <summary>
    /// Factor applied to every coordinate and font size, all of which are written for an 800 by 720
    /// design.
    /// </summary>
    readonly float scale;
    readonly Panel body = new Panel();
    readonly GoldButton next = new GoldButton();
    readonly GhostButton back = new GhostButton();
    readonly Label step = new Label();
    readonly BronzeProgress progress = new BronzeProgress();
    readonly Color gold = Color.FromArgb(207, 175, 125);
    readonly Color cream = Color.FromArgb(239, 230, 211);
    readonly Color muted = Color.FromArgb(171, 167, 155);

    internal VocationSurveyForm(float requestedScale) : this(new SurveyAnswers(), requestedScale) {
    }

    internal VocationSurveyForm(SurveyAnswers state, float requestedScale) {
      if (state == null) throw new ArgumentNullException("state");
      answers = state;
      var area = Screen.FromPoint(Cursor.Position).WorkingArea;
      // Uses the requested scale unless the window plus margins would not fit the work area of the
      // screen under the cursor, and never goes below 0.65. Example: a 1366 by 728 area gives
      // min(1336/800, 668/720), about 0.93, so a request of 1.25 becomes about 0.93.
      scale = Math.Max(0.65f, Math.Min(requestedScale, Math.Min((area.Width - 30) / 800f, (area.Height - 60) / 720f)));
      Text = "Quarivik · Descubre tu vocación";
      // Automatic scaling is off because all sizing goes through Px and UiFont.
      AutoScaleMode = AutoScaleMode.None;
      FormBorderStyle = FormBorderStyle.None;
      BackColor = Color.FromArgb(15, 17, 21);
      ForeColor = cream;
      DoubleBuffered = true;
      ClientSize = new Size(Px(800), Px(720));
      StartPosition = FormStartPosition.CenterScreen;
      // KeyPreview lets the form see Escape before the focused control does.
      KeyPreview = true;

      var close = new ChromeButton { CloseGlyph = true, AccessibleName = "Cerrar encuesta" };
      // The close button fills the right end of the top bar from 752 onward, and the drag area
      // handled in WndProc stops at the same x.
      Place(close, 752, 0, 48, 42); close.Click += delegate { Close(); }; Controls.Add(close);

      AddLabel(Controls, "QUARIVIK   /   MIENTRAS ESPERAS", 30, 18, 680, 22, 8, gold, false);
      AddLabel(Controls, "Descubre tu vocación", 30, 56, 740, 45, 26, cream, true);
      AddLabel(Controls, "Esta ventana no interrumpe tu descarga.", 30, 110, 740, 25, 11, gold, false);
      AddLabel(Controls, "Elige lo que más se parezca a ti. No hay respuestas correctas.", 30, 142, 740, 26, 10, muted, false);
      Place(step, 30, 182, 740, 24); step.Font = UiFont(9); step.ForeColor = gold; Controls.Add(step);
      Place(progress, 30, 216, 740, 3); Controls.Add(progress);
      Place(body, 30, 235, 740, 390); body.AutoScroll = true; Controls.Add(body);

      Place(back, 30, 650, 180, 44); back.Font = UiFont(10); back.Text = "ANTERIOR";
      back.Click += delegate { if (answers.Page > 0) { answers.Page--; Render(); } }; Controls.Add(back);
      Place(next, 530, 650, 240, 44); next.Font = UiFont(10, FontStyle.Bold);
      // On the result page the button restarts the quiz. Elsewhere it advances only when the
      // current question has an answer, and Enter triggers it through AcceptButton.
      next.Click += delegate {
        if (answers.Page == 10) { answers.Reset(); Render(); }
        else if (answers.Choices[answers.Page] >= 0) { answers.Page++; Render(); }
      }; Controls.Add(next); AcceptButton = next;
      KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } };
      // User-initiated closes are cancelled and turned into Hide, so the instance and its answers
      // remain for the next Show.
      FormClosing += delegate(object sender, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };

      Render();
    }

    /// <summary>
    /// Rounds a design coordinate to pixels at the current scale; for example, 752 at scale 1.5
    /// becomes 1128.
    /// </summary>
    int Px(float n) { return (int)Math.Round(n * scale); }
    /// <summary>
    /// Converts points to pixels at 96 per inch and then applies scale. GraphicsUnit.Pixel makes
    /// text size follow scale alone, so 10 points at scale 1 is about 13.3 pixels.
    /// </summary>
    Font UiFont(float points, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", points * 96f / 72f * scale, style, GraphicsUnit.Pixel); }
    void Place(Control c, float x, float y, float w, float h) { c.Bounds = new Rectangle(Px(x), Px(y), Px(w), Px(h)); }
    /// <summary>
    /// Coordinates are in design units and pass through Place. A title label uses Cambria instead
    /// of Segoe UI.
    /// </summary>
    Label AddLabel(Control.ControlCollection target, string text, int x, int y, int w, int h, float font, Color color, bool title = false) {
      var label = new Label { Text = text, ForeColor = color, BackColor = Color.Transparent, Font = title ? new Font("Cambria", font * 96f / 72f * scale, FontStyle.Regular, GraphicsUnit.Pixel) : UiFont(font) };
      Place(label, x, y, w, h); target.Add(label); return label;
    }
    /// <summary>
    /// Disposes each child and its own font as it is removed and resets the scroll extent and
    /// position, so each rebuilt page starts at the top without leftover controls.
    /// </summary>
    void ClearBody() {
      while (body.Controls.Count > 0) { var c = body.Controls[0]; var font = c.Font; body.Controls.RemoveAt(0); c.Dispose(); if (font != body.Font) font.Dispose(); }
      body.AutoScrollMinSize = Size.Empty;
      body.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// Rebuilds the body from SurveyAnswers alone. An out-of-range page falls back to 0, and a
    /// result page with unanswered questions jumps to the first gap. Progress adds 10 per answer,
    /// so it runs from 0 to 100.
    /// </summary>
    internal void Render() {
      if (answers.Page < 0 || answers.Page > 10) answers.Page = 0;
      if (answers.Page == 10 && !answers.Complete) answers.Page = Array.FindIndex(answers.Choices, delegate (int x) { return x < 0; });
      ClearBody(); back.Enabled = answers.Page > 0; progress.Value = answers.Choices.Count(delegate (int x) { return x >= 0; }) * 10;
      if (answers.Page == 10) { RenderResult(); return; }
      int question = answers.Page;
      step.Text = "PREGUNTA " + (question + 1) + " DE 10";
      AddLabel(body.Controls, SurveyContent.Questions[question], 0, 0, 715, 88, 17, cream, true);
      for (int i = 0; i < 4; i++) {
        // Copies the loop variable so each handler keeps its own option index rather than the
        // final value of i.
        int option = i;
        var radio = new RadioButton { Text = SurveyContent.Options[question][i], Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Px(15), Px(5), Px(12), Px(5)), Font = UiFont(11), Cursor = Cursors.Hand, UseVisualStyleBackColor = false, AccessibleName = SurveyContent.Options[question][i] };
        // Checked is set before the handler is attached, so restoring a saved answer does not call
        // Set again.
        Place(radio, 0, 100 + i * 70, 715, 60); radio.FlatAppearance.BorderSize = 1; radio.Checked = answers.Choices[question] == i; StyleOption(radio);
        // Radio buttons in body uncheck each other, so this runs for both the old and the new
        // choice; only the checked one records the answer and enables Next.
        radio.CheckedChanged += delegate { StyleOption(radio); if (radio.Checked) { answers.Set(question, option); next.Enabled = true; progress.Value = answers.Choices.Count(delegate (int x) { return x >= 0; }) * 10; } };
        body.Controls.Add(radio);
      }
      // Next stays disabled until this question is answered, and on the last question it leads to
      // the result.
      next.Text = question == 9 ? "VER MI AFINIDAD" : "SIGUIENTE"; next.Enabled = answers.Choices[question] >= 0;
    }
    void StyleOption(RadioButton radio) { radio.ForeColor = radio.Checked ? cream : muted; radio.BackColor = radio.Checked ? Color.FromArgb(49, 42, 32) : Color.FromArgb(23, 25, 29); radio.FlatAppearance.BorderColor = radio.Checked ? gold : Color.FromArgb(66, 60, 49); radio.FlatAppearance.CheckedBackColor = Color.FromArgb(49, 42, 32); radio.FlatAppearance.MouseOverBackColor = Color.FromArgb(41, 38, 32); }

    /// <summary>
    /// Reached only from Render once every answer exists, since the scoring calls throw otherwise.
    /// y tracks the layout in design units, and each block adds its height plus a gap.
    /// </summary>
    void RenderResult() {
      step.Text = "TU AFINIDAD · 10 RESPUESTAS"; next.Text = "VOLVER A EMPEZAR"; next.Enabled = true;
      int[] scores = answers.Scores();
      int[] percentages = answers.Percentages();
      int[] leaders = answers.Leaders();
      // A tie shows a shared heading with the names on a second line, which moves the description
      // start from 54 to 90.
      string label = leaders.Length > 1 ? "Tu afinidad está compartida" : "Tu mayor afinidad: " + string.Join(" y ", leaders.Select(delegate (int i) { return SurveyContent.Names[i]; }).ToArray());
      AddLabel(body.Controls, label, 0, 0, 715, 42, 21, cream, true);
      int y = leaders.Length > 1 ? 90 : 54;
      if (leaders.Length > 1) AddLabel(body.Controls, string.Join(" y ", leaders.Select(delegate (int i) { return SurveyContent.Names[i]; }).ToArray()), 0, 44, 715, 42, 17, gold, true);
      string description = string.Join("\n\n", leaders.Select(delegate (int i) { return SurveyContent.Descriptions[i]; }).ToArray());
      var measured = UiFont(10);
      // Measures the text at the scaled width in pixels, then divides by scale to get design
      // units, because AddLabel scales the height again; 12 extra units pad the label.
      int descriptionHeight = (int)Math.Ceiling(TextRenderer.MeasureText(description, measured, new Size(Px(700), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height / scale) + 12;
      measured.Dispose();
      AddLabel(body.Controls, description, 0, y, 710, descriptionHeight, 10, muted);
      y += descriptionHeight + 15;

      // Classes 2 and 3 are labelled as not available. When every leader is one of them, the best
      // of classes 0 and 1 is also named, and both are named if they tie.
      bool allUnavailable = leaders.All(delegate (int i) { return i >= 2; });
      if (allUnavailable) {
        int availableBest = Math.Max(scores[0], scores[1]);
        string available = string.Join(" y ", Enumerable.Range(0, 2).Where(delegate (int i) { return scores[i] == availableBest; }).Select(delegate (int i) { return SurveyContent.Names[i]; }).ToArray());
        AddLabel(body.Controls, "Tu afinidad principal está en preparación. Entre las vocaciones disponibles, tu mayor afinidad es: " + available + ".", 0, y, 700, 60, 10, gold, false);
        y += 68;
      }

      // Rows run from the highest score down, with ties in index order. Each row takes 58 units
      // for name, percentage and bar.
      foreach (int i in Enumerable.Range(0, 4).OrderByDescending(delegate (int i) { return scores[i]; }).ThenBy(delegate (int i) { return i; })) {
        string state = i >= 2 ? " · En preparación (no disponible)" : " · Disponible";
        AddLabel(body.Controls, SurveyContent.Names[i] + state, 0, y, 570, 25, 11, cream);
        AddLabel(body.Controls, percentages[i] + " %", 615, y, 85, 25, 11, gold);
        var bar = new BronzeProgress { Value = percentages[i] };
        Place(bar, 0, y + 32, 700, 6);
        body.Controls.Add(bar);
        y += 58;
      }
      // OrderByDescending keeps index order on ties, so with a single leader sorted[0] is that
      // leader and sorted[1] the runner-up. A gap of 2 or less, such as 14 against 12, adds the
      // closeness note.
      int[] sorted = Enumerable.Range(0, 4).OrderByDescending(delegate (int i) { return scores[i]; }).ToArray();
      if (leaders.Length == 1 && scores[sorted[0]] - scores[sorted[1]] <= 2) { AddLabel(body.Controls, "También tienes una afinidad cercana con " + SurveyContent.Names[sorted[1]] + ".", 0, y, 700, 48, 10, gold); y += 53; }
      AddLabel(body.Controls, "Los porcentajes expresan afinidades relativas según tus respuestas. Es una recomendación para explorar, no una evaluación psicológica. Puedes elegir cualquier vocación disponible. Tus respuestas sólo se conservan mientras el launcher está abierto.", 0, y, 700, 95, 9, muted);
      // The scroll extent covers the final 95-unit label plus a margin, so the body can scroll to
      // its end.
      body.AutoScrollMinSize = new Size(0, Px(y + 108));
    }
    /// <summary>
    /// Draws a one-pixel border just inside the client area, since the form has no system frame.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var pen = new Pen(Color.FromArgb(102, 83, 54))) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); }
    // Arrastre de la página por su barra superior.
    protected override void WndProc(ref Message m) {
      base.WndProc(ref m);
      // After default handling, the point is taken from the low and high 16-bit words of LParam as
      // signed shorts, so negative screen coordinates stay negative. The result becomes 2 only
      // inside the top 42 design units and left of the close button.
      if (m.Msg == 0x84 && m.Result == (IntPtr)1) {
        long lp = m.LParam.ToInt64();
        Point pt = PointToClient(new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff)));
        if (pt.Y < Px(42) && pt.X < Px(752)) m.Result = (IntPtr)2;
      }
    }
  }
}
