using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Evvovik.Business.SiVideo.Presentation;

// Shows three tiles; a click on a tile's picture selects that tile and deselects the others.
// Run under Xvfb: xvfb-run -a mono ThumbnailImageExample.exe
class Program
{
    [STAThread]
    static void Main()
    {
        // The tiles scale with their font, so a FlowLayoutPanel places them by their actual size and the form grows to hold them.
        var form = new Form { Text = "Thumbnails", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        form.Controls.Add(panel);
        var tiles = new List<ThumbnailImage>();
        Color[] colours = { Color.SteelBlue, Color.SeaGreen, Color.IndianRed };
        for (int key = 0; key < 3; key++)
        {
            var bitmap = new Bitmap(130, 105);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(colours[key]);
                graphics.DrawString("Image " + (key + 1), SystemFonts.DefaultFont, Brushes.White, 10, 10);
            }
            var tile = new ThumbnailImage { Key = key, Image = bitmap };
            tile.ItemSelected += (sender, selectedKey) =>
            {
                foreach (ThumbnailImage other in tiles)
                    other.IsSelected = other.Key == selectedKey;
                Console.WriteLine("Selected tile {0}", selectedKey);
            };
            tiles.Add(tile);
            panel.Controls.Add(tile);
        }
        Application.Run(form);
    }
}
