/*
 * Stand-in for the Quarivik game (a Unity program that is not rebuilt here): it only shows that it
 * was started and from which folder, on standard output and in a small window.
 */
using System;
using System.Windows.Forms;

static class Program {
  [STAThread]
  static void Main() {
    string text = "Quarivik (juego de prueba) iniciado en " + Environment.CurrentDirectory;
    Console.WriteLine(text);
    Application.Run(new Form { Text = "Quarivik", Width = 640, Height = 120, Controls = { new Label { Text = text, Dock = DockStyle.Fill } } });
  }
}
