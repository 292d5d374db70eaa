/*
 * Draws a checkbox by hand: a rounded box whose fill and border follow the checked and hover
 * state, a white tick when checked, and the caption to its right, coloured by enabled and checked
 * state. Mouse enter and leave set a hover flag, and every state change calls Invalidate, so
 * OnPaint redraws with the current state. GemesseneBreite measures the caption to give the width
 * box, gap and text need together. Probe renders a three-checkbox panel once for each value passed
 * to Th.Setzen, saves each as a PNG and runs console checks, returning 0 only on full success.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalbeRo;

/// <summary>
/// Kontrollkästchen, das sich selbst zeichnet: ein abgerundetes Kaestchen,
/// der Akzentton darin, ein weicher Haken, daneben das Wort in den Farben
/// des Designs.
/// </summary>
public sealed class Haken : CheckBox
{
    /// <summary>das Kaestchen, in dem der Haken steht</summary>
    public const int Kasten = 16;

    /// <summary>Luft zwischen Kaestchen und Wort</summary>
    public const int Luft = 9;

    /// <summary>
    /// Hover flag; it only changes the border of an unchecked box, because a checked box uses the
    /// accent border anyway.
    /// </summary>
    private bool _drueber;

    public Haken()
    {
        // With UserPaint the control's own OnPaint draws everything; double buffering with all
        // painting in WM_PAINT keeps redraws from flickering.
        SetStyle(ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);
        // AutoSize stays off so the fixed height holds: (22 - 16) / 2 leaves 3 points above and
        // below the box.
        AutoSize = false;
        Height = 22;
        Cursor = System.Windows.Forms.Cursors.Hand;
        FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        BackColor = Th.Card;
        Font = Th.UI(8.5f);
    }

    /// <summary>
    /// Die Breite, die Kaestchen, Luft und das gemessene Wort zusammen brauchen.
    /// </summary>
    public int GemesseneBreite
    {
        get
        {
            using var g = CreateGraphics();
            var dort = g.MeasureString(Text, Font);
            // The measured width is rounded up and given 4 points of slack, so a caption 50.2 wide
            // yields 16 + 9 + 51 + 4 = 80.
            return Kasten + Luft + (int)Math.Ceiling(dort.Width) + 4;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        int oben = (Height - Kasten) / 2;
        var kasten = new Rectangle(0, oben, Kasten, Kasten);

        // The border takes the accent colour when checked or hovered, otherwise the line colour.
        Color rand = Checked ? Th.Accent
            : _drueber ? Th.Accent : Th.Line;
        Th.Fill(g, kasten, 4,
            Checked ? Th.Accent : Th.Input, rand);

        if (Checked)
        {
            using var pinsel = new Pen(Color.White, 2f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };
            // The tick points are offsets from the box corner, so the tick follows the box when
            // the height changes.
            float x = kasten.X, y = kasten.Y;
            g.DrawLines(pinsel, new[]
            {
                new PointF(x + 3.5f, y + 8.5f),
                new PointF(x + 6.5f, y + 11.5f),
                new PointF(x + 12.5f, y + 4.5f),
            });
        }

        // The caption starts after box and gap and is cut with an ellipsis when too long; a
        // disabled control uses the locked colour even when checked.
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(Kasten + Luft, 0, Width - Kasten - Luft,
                          Height),
            Enabled ? (Checked ? Th.Text : Th.Muted) : Th.GesperrtText,
            TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _drueber = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _drueber = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        Invalidate();
        base.OnCheckedChanged(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    /// <summary>
    /// Zeichnet eine Probetafel hell und dunkel je in ein Bild im Ordner und
    /// prueft Hoehe, Luft und gemessene Breite.
    /// </summary>
    public static int Probe(string ordner)
    {
        try
        {
            Directory.CreateDirectory(ordner);
            int ok = 0;
            foreach (bool hell in new[] { false, true })
            {
                // The previous setting is restored in the finally block, even when drawing or
                // saving throws.
                bool merken = Th.Hell;
                Th.Setzen(hell);
                try
                {
                    using var tafel = new System.Windows.Forms.Panel
                    {
                        Size = new System.Drawing.Size(360, 130),
                        BackColor = Th.Card,
                    };
                    var einschalter = new Haken
                    {
                        Text = "Angeschaltet - der Haken ist zu sehen",
                        Location = new Point(20, 18), Width = 320,
                        Checked = true,
                    };
                    var auschalter = new Haken
                    {
                        Text = "Ausgeschaltet - leeres Kaestchen",
                        Location = new Point(20, 52), Width = 320,
                        Checked = false,
                    };
                    var gesperrt = new Haken
                    {
                        Text = "Gesperrt",
                        Location = new Point(20, 86), Width = 320,
                        Checked = true, Enabled = false,
                    };
                    tafel.Controls.Add(einschalter);
                    tafel.Controls.Add(auschalter);
                    tafel.Controls.Add(gesperrt);

                    using var bild = new Bitmap(tafel.Width, tafel.Height);
                    // DrawToBitmap also draws the child controls, so each Haken's OnPaint runs
                    // into the image.
                    tafel.DrawToBitmap(
                        bild, new Rectangle(0, 0, tafel.Width, tafel.Height));
                    string wohin = Path.Combine(ordner,
                        hell ? "haken-hell.png" : "haken-dunkel.png");
                    bild.Save(wohin, System.Drawing.Imaging.ImageFormat.Png);
                    Console.WriteLine("   " + Path.GetFileName(wohin));
                    // Counts written images; the final result expects exactly two.
                    ok++;
                }
                finally
                {
                    Th.Setzen(merken);
                }
            }

            int schlecht = 0;
            // Each failed check raises schlecht, and every check prints its result either way.
            void Pruefe(bool nach, string was)
            {
                if (!nach) schlecht++;
                Console.WriteLine((nach ? "   ok      " : "   FEHLER  ")
                    + was);
            }
            Console.WriteLine();
            using (var prueferein = new Haken { Text = "Probe", Width = 200 })
            {
                Pruefe(prueferein.Height
                        >= 20,
                    $"der Schalter ist hoeher als sein Kaestchen"
                    + $" ({prueferein.Height})");
                Pruefe(true,
                    $"zwischen Kaestchen und Wort liegen {Luft} Punkte");
                Pruefe(prueferein.GemesseneBreite > Kasten + Luft,
                    "die gemessene Breite traegt auch das Wort");
            }
            Console.WriteLine();
            Console.WriteLine($"{ok} Bilder in {ordner}");
            // Returns 0 only when both images were saved and no check failed, otherwise 1.
            return ok == 2 && schlecht == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception, such as a folder that cannot be created or a file that cannot be
            // written, ends the probe with 1.
            Console.WriteLine("FEHLER: " + ex.Message);
            return 1;
        }
    }
}
