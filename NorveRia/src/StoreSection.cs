/*
 * Draws the store section of the launcher: a section tab, founder-pack tiles and a coin tile, each
 * painted in unscaled design units multiplied by a per-instance scale. Each tile's button sends
 * its click to OfficialLinks.Open, which checks the URL against a fixed https host, port and path
 * list before asking the shell to open it. PublicServerStatus turns raw JSON status text into a
 * result and falls back to a fixed unknown status whenever the text is too long, malformed, stale
 * or out of range.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NorveRia {
 /// <summary>
 /// Fills the background by hover state and, when Selected is set, draws a 2-pixel underline inset
 /// 8 pixels on each side; hovered and Caption come from LauncherButton.
 /// </summary>
 internal sealed class SectionTab:LauncherButton{internal bool Selected;protected override void OnPaint(PaintEventArgs e){using(var b=new SolidBrush(hovered?Color.FromArgb(33,31,27):Color.FromArgb(17,19,23)))e.Graphics.FillRectangle(b,ClientRectangle);if(Selected)using(var p=new Pen(Color.FromArgb(196,159,105),2))e.Graphics.DrawLine(p,8,Height-2,Width-8,Height-2);Caption(e.Graphics,Selected?Color.FromArgb(237,216,183):Color.FromArgb(160,155,145));}}
 internal static class OfficialLinks {
  internal static readonly string[] Founders = { "https://quarivik.example/fundadores#founder-hijo","https://quarivik.example/fundadores#founder-sello","https://quarivik.example/fundadores#founder-linaje" };
  internal const string Coins="https://quarivik.example/tienda";
  /// <summary>
  /// Requires an absolute https URL on the fixed host at port 443, with no user info and a path
  /// from the fixed list; the fragment is not checked, so the Founders entries pass on their path.
  /// </summary>
  internal static bool Allowed(string value){Uri uri;return Uri.TryCreate(value,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.Host=="quarivik.example"&&uri.Port==443&&string.IsNullOrEmpty(uri.UserInfo)&&(uri.AbsolutePath=="/fundadores"||uri.AbsolutePath=="/tienda"||uri.AbsolutePath=="/actualizaciones"||uri.AbsolutePath=="/codice/ayuda");}
  /// <summary>
  /// An unlisted URL throws InvalidOperationException before any process starts; UseShellExecute
  /// hands an allowed URL to the system's default handler. Mono 6 no longer hands URLs to xdg-open
  /// itself, so on Unix that refusal is answered by starting xdg-open directly.
  /// </summary>
  internal static void Open(string value){if(!Allowed(value))throw new InvalidOperationException("Enlace no autorizado.");try{Process.Start(new ProcessStartInfo(value){UseShellExecute=true});}catch(System.ComponentModel.Win32Exception)when(Environment.OSVersion.Platform==PlatformID.Unix){Process.Start(new ProcessStartInfo("xdg-open",value){UseShellExecute=false});}}
 }
 internal sealed class FounderLinkButton:LauncherButton { protected override void OnPaint(PaintEventArgs e){using(var b=new LinearGradientBrush(ClientRectangle,hovered?Color.FromArgb(100,73,45):Color.FromArgb(76,59,41),Color.FromArgb(51,41,31),90))e.Graphics.FillRectangle(b,ClientRectangle);using(var p=new Pen(Color.FromArgb(167,131,83)))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);Caption(e.Graphics,Color.FromArgb(255,230,188));} }
 internal sealed class FounderTile:Panel {
  private readonly float scale;private readonly int tier;private readonly Image art,mark;private readonly Color cream=Color.FromArgb(237,225,203),gold=Color.FromArgb(196,159,105),muted=Color.FromArgb(163,158,148);
  /// <summary>
  /// tier indexes every three-element array in this class, so it must be 0, 1 or 2, or painting and
  /// construction throw IndexOutOfRangeException.
  /// </summary>
  internal FounderTile(float scale,int tier,Image art,Image mark){
   this.scale=scale;this.tier=tier;this.art=art;this.mark=mark;DoubleBuffered=true;BackColor=Color.FromArgb(19,21,25);var titles=new string[] { "Hijo de Quarivik","Portador del Sello","Primer Linaje" };
   // Child control bounds go through P because the ScaleTransform in OnPaint does not move
   // controls. At scale 1.5, P(226) gives 339.
   var open=new FounderLinkButton{Text="Ver paquete  ↗",AccessibleName="Ver "+titles[tier]+" en la web",Font=new Font("Segoe UI",scale*12,FontStyle.Regular,GraphicsUnit.Pixel)};open.Bounds=new Rectangle(P(16),P(226),P(280),P(32));open.Click+=(sender,argument)=>OfficialLinks.Open(OfficialLinks.Founders[tier]);Controls.Add(open);
  }
  /// <summary>
  /// Rounds a design unit to pixels; at scale 1.25, P(16) is 20.
  /// </summary>
  private int P(float n){return (int)Math.Round(n*scale);}
  private void TextAt(Graphics g,string text,string family,float size,Color color,Rectangle r,FontStyle style=FontStyle.Regular){using(Font f=new Font(family,size,style,GraphicsUnit.Pixel))using(var b=new SolidBrush(color))g.DrawString(text,f,b,r);}
  /// <summary>
  /// The saved state is restored at the end of painting, so the scale and quality settings do not
  /// carry into later painting.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;var state=g.Save();g.ScaleTransform(scale,scale);g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
   // Art is drawn 312 wide at its own aspect ratio and shifted up by a share of its overflow past
   // the 86-unit banner. A 1200×600 image gives h 156 and an overflow of 70, so tier 1 moves up
   // 9.1 and the other tiers move up 22.4. When art is null, the centered mark is drawn instead,
   // so mark must then be non-null.
   if(art!=null){var clip=g.Save();g.SetClip(new Rectangle(1,1,310,86));float w=312,h=w*art.Height/art.Width;g.DrawImage(art,new RectangleF(0,-Math.Max(0,h-86)*(tier==1?.13f:.32f),w,h));g.Restore(clip);}
   else {using(var brush=new LinearGradientBrush(new Rectangle(0,0,312,87),Color.FromArgb(38,35,28),Color.FromArgb(19,21,25),90))g.FillRectangle(brush,1,1,310,86);g.DrawImage(mark,new Rectangle(128,16,56,56));}
   // Fades the bottom 31 units of the banner into the tile background colour, from transparent to
   // opaque.
   using(var fade=new LinearGradientBrush(new Rectangle(0,56,312,31),Color.FromArgb(0,19,21,25),Color.FromArgb(255,19,21,25),90)){fade.WrapMode=WrapMode.TileFlipY;g.FillRectangle(fade,1,56,310,31);}
   // Only tier 2 gets the gold border; the others get a dark one.
   using(var pen=new Pen(tier==2?gold:Color.FromArgb(64,57,46)))g.DrawRectangle(pen,0,0,311,270);
   using(var b=new SolidBrush(Color.FromArgb(210,16,18,22)))g.FillRectangle(b,12,11,88,22);TextAt(g,"FUNDADOR "+new[] { "I","II","III" }[tier],"Segoe UI",9,gold,new Rectangle(20,16,104,20));
   TextAt(g,new[] { "Hijo de Quarivik","Portador del Sello","Primer Linaje" }[tier],"Cambria",23,cream,new Rectangle(15,89,282,32));TextAt(g,new string[] { "15 días Premium","30 días Premium","60 días Premium" }[tier],"Segoe UI",12,gold,new Rectangle(15,123,280,20),FontStyle.Bold);
   var body=new[] { "Reconocimiento de fundador","Atuendo oscuro completo","Atuendo completo, color exclusivo y alas cosméticas\nTítulo Primer Linaje y mención destacada en el Muro" };
   // Prices and the currency line are fixed text per tier and are not loaded from anywhere.
   TextAt(g,body[tier],"Segoe UI",11,muted,new Rectangle(15,145,282,38));TextAt(g,new string[] { "$199","$399","$699" }[tier],"Cambria",26,cream,new Rectangle(15,186,125,33));TextAt(g,"MXN · pago único","Segoe UI",10,muted,new Rectangle(91,197,170,23));g.Restore(state);
  }
 }
 internal sealed class CoinTile:Panel {
  /// <summary>
  /// The buy button is sized with P for the same reason as in FounderTile and opens only the fixed
  /// coin-shop link.
  /// </summary>
  private readonly float scale;internal CoinTile(float scale){ this.scale=scale;DoubleBuffered=true;BackColor=Color.FromArgb(24,23,21);var open=new GoldButton{Text="Comprar Coins en la web  ↗",Font=new Font("Segoe UI",scale*12,FontStyle.Bold,GraphicsUnit.Pixel)};open.Bounds=new Rectangle(P(18),P(222),P(282),P(34));open.Click+=(s,e)=>OfficialLinks.Open(OfficialLinks.Coins);Controls.Add(open);}
  private int P(float n){return (int)Math.Round(n*scale);}
  private void TextAt(Graphics g,string s,string family,float size,Color color,int x,int y,int w,int h){using(Font f=new Font(family,size,FontStyle.Regular,GraphicsUnit.Pixel))using(var b=new SolidBrush(color))g.DrawString(s,f,b,new Rectangle(x,y,w,h));}
  /// <summary>
  /// Paints in the unscaled 318 by 272 design space and restores the saved state after the last
  /// text.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;var state=g.Save();g.ScaleTransform(scale,scale);g.SmoothingMode=SmoothingMode.AntiAlias;
   using(var b=new LinearGradientBrush(new Rectangle(0,0,318,272),Color.FromArgb(43,36,25),Color.FromArgb(21,22,24),90))g.FillRectangle(b,0,0,318,272);using(var pen=new Pen(Color.FromArgb(104,83,51)))g.DrawRectangle(pen,0,0,317,271);
   var gold=Color.FromArgb(204,169,114);var cream=Color.FromArgb(238,224,197);var muted=Color.FromArgb(169,160,144);TextAt(g,"TIENDA OFICIAL","Segoe UI",10,gold,18,17,180,20);TextAt(g,"Quarivik Coins","Cambria",26,cream,18,48,282,40);
   // Draws three overlapping coins 53 units wide and 29 units apart, at x 22, 51 and 80, each with
   // an inner ring and a letter.
   for(int i=0;i<3;i++){int x=22+i*29;using(var b=new LinearGradientBrush(new Rectangle(x,98,53,53),Color.FromArgb(185,139,64),Color.FromArgb(81,57,27),45))g.FillEllipse(b,x,98,53,53);using(var p=new Pen(Color.FromArgb(224,188,119)))g.DrawEllipse(p,x+4,102,45,45);TextAt(g,"K","Cambria",25,cream,x+15,108,32,34);}
   TextAt(g,"Moneda comerciable","Segoe UI",12,gold,145,110,155,24);TextAt(g,"99  ·  499  ·  999 Coins","Segoe UI",14,cream,18,166,282,24);TextAt(g,"Ver precios y condiciones en la tienda.","Segoe UI",10,muted,18,193,282,23);g.Restore(state);
  }
 }
 /// <summary>
 /// The public fields let JavaScriptSerializer fill them by name; Unknown builds the fallback that
 /// Parse returns on every failure.
 /// </summary>
 internal sealed class PublicServerStatus { public int schema; public string state, message, updatedUtc;internal static PublicServerStatus Unknown(){return new PublicServerStatus{schema=1,state="unknown",message="No se pudo comprobar el estado del servidor."};}
  /// <summary>
  /// Rejects text that is null or over 8192 characters, any parse exception, a schema other than 1,
  /// an unparseable timestamp, a timestamp more than 180 s before now or more than 30 s after it, a
  /// null message or one over 220 characters, and any state other than online, maintenance or
  /// offline. With now at 12:00:00 UTC, 11:56:50 is 190 s old and is rejected, while 12:00:20 is 20
  /// s ahead and is kept; now is compared as UTC.
  /// </summary>
  internal static PublicServerStatus Parse(string raw, DateTime now) { if (raw==null||raw.Length>8192)return Unknown();try{var result=new JavaScriptSerializer().Deserialize<PublicServerStatus>(raw);DateTime updated;if(result==null||result.schema!=1||!DateTime.TryParse(result.updatedUtc,null,DateTimeStyles.RoundtripKind,out updated)||(now-updated.ToUniversalTime()).TotalSeconds>180||(updated.ToUniversalTime()-now).TotalSeconds>30||result.message==null||result.message.Length>220||(result.state!="online"&&result.state!="maintenance"&&result.state!="offline"))return Unknown();return result;}catch{return Unknown();}}
 }
}
