/*
 * Tests build a ThumbnailImage tile, set its public properties or raise clicks, then look up its
 * child controls by name to check their text, colours and image indices. Part finds a named
 * descendant control, and Click raises a child's Click event without a real mouse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Evvovik.Business.SiVideo.Presentation;
using Xunit;

// Needs an X display: the tests run under xvfb-run.
public class ThumbnailImageTests
{
    private static T Part<T>(ThumbnailImage tile, string name) where T : Control
    {
        // Passing true makes Find search nested children as well; indexing [0] throws if no
        // control has that name.
        return (T)tile.Controls.Find(name, true)[0];
    }

    private static void Click(Control control)
    {
        // OnClick is protected on Control, so reflection is used to call it; this raises the
        // control's Click event as a user click would.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void Key_SetsTheNumberLabel()
    {
        var tile = new ThumbnailImage { Key = 4 };
        // The label shows one more than the key, so key 4 displays "5".
        Assert.Equal("5", Part<Label>(tile, "labelNumber").Text);
    }

    [Fact]
    public void IsSelected_SetsSelectedAndIdleColours()
    {
        var tile = new ThumbnailImage { IsSelected = true };
        Assert.Equal(Color.Orange, Part<Panel>(tile, "panelParent").BackColor);
        Assert.Equal(Color.Black, Part<Label>(tile, "labelNumber").ForeColor);
        tile.IsSelected = false;
        Assert.False(tile.IsSelected);
        Assert.Equal(Color.FromArgb(82, 84, 86), Part<Panel>(tile, "panelParent").BackColor);
        Assert.Equal(Color.Silver, Part<Label>(tile, "labelNumber").ForeColor);
    }

    [Fact]
    public void ClicksOnPictureAndPanel_RaiseItemSelected_LabelAndCheckboxDoNot()
    {
        var tile = new ThumbnailImage { Key = 2 };
        var keys = new List<int>();
        tile.ItemSelected += (sender, key) => keys.Add(key);
        Click(Part<PictureBox>(tile, "pictureBoxThumbnail"));
        Click(Part<Panel>(tile, "panelParent"));
        Click(Part<Label>(tile, "labelNumber"));
        Click(Part<CheckBox>(tile, "checkBoxSelected"));
        // Only the picture and panel clicks add an entry, each carrying key 2.
        Assert.Equal(new[] { 2, 2 }, keys);
    }

    [Fact]
    public void UncheckingTheCheckbox_ClearsImportAndShowsUncheckedImage()
    {
        var tile = new ThumbnailImage();
        var checkBox = Part<CheckBox>(tile, "checkBoxSelected");
        // A new tile starts selected for import.
        Assert.True(tile.IsSelectedforImport);
        Assert.Equal(2, checkBox.ImageList.Images.Count);
        Assert.Equal(new Size(30, 30), checkBox.ImageList.Images[1].Size);

        checkBox.Checked = false;
        Assert.False(tile.IsSelectedforImport);
        // Image index 1 shows the unchecked state, and setting the property back to true switches
        // it to index 0.
        Assert.Equal(1, checkBox.ImageIndex);
        tile.IsSelectedforImport = true;
        Assert.Equal(0, checkBox.ImageIndex);
    }
}
