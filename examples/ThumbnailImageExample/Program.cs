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
        var form = new Form { Text = "Thumbnails", ClientSize = new Size(3 * 172, 120) };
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
            var tile = new ThumbnailImage { Key = key, Image = bitmap, Location = new Point(3 + key * 172, 3) };
            tile.ItemSelected += (sender, selectedKey) =>
            {
                foreach (ThumbnailImage other in tiles)
                    other.IsSelected = other.Key == selectedKey;
                Console.WriteLine("Selected tile {0}", selectedKey);
            };
            tiles.Add(tile);
            form.Controls.Add(tile);
        }
        Application.Run(form);
    }
}
