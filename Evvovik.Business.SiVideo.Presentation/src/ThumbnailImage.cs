/*
 * Shows one screenshot thumbnail inside a coloured panel, with a number label and a checkbox drawn
 * as an image button. Clicking the picture or the panel raises ItemSelected carrying this
 * control's Key. The control never sets IsSelected itself; the highlight changes only when
 * IsSelected is set from outside. Setting Key relabels the thumbnail with Key + 1. The checkbox
 * starts checked, and its state is exposed as IsSelectedforImport.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace Evvovik.Business.SiVideo.Presentation
{	
	/// <summary>
	/// This control presents a thumbnail of each selected screenshot.
	/// </summary>
	public class ThumbnailImage : UserControl
	{
		#region Private Constitutent varaibles
		/// <summary>
		/// Global bitmap indicating the current image control.
		/// </summary>
		private Bitmap sourceImage;
        
        /// <summary>
        /// This flag indicating whether the current image control 
        /// is selected or unselected.
        /// </summary>
        private bool isSelected = false;

		/// <summary>
		/// This constitutent stores the thumbnail key information
		/// </summary>
		private int key;
        /// <summary>
        /// The IsSelected setter applies these colours; idleColor matches the 82, 84, 86 background
        /// the designer gives the control and the picture box.
        /// </summary>
        private Color selectedColor = System.Drawing.Color.Orange;
        private Color idleColor = System.Drawing.Color.FromArgb(82, 84, 86);
        private Color selectedNumberColor = Color.Black;
        private Color idleNumberColor = Color.Silver;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// The child controls are created in InitializeComponent, and every property setter uses
        /// them, so the constructor must run it before any property is set.
        /// </summary>
        private CheckBox checkBoxSelected;
        private PictureBox pictureBoxThumbnail;
        private Panel panelParent;
        private Label labelNumber;
        private ImageList imageListCheckBox;
        #endregion

		#region Events
        /// <summary>
        /// This event is fired when an item is selected
        /// </summary>
        public event EventHandler<int> ItemSelected;
		#endregion

		#region Properites
		/// <summary>
		/// Gets or sets whether the current image control is selected or unselected.
		/// </summary>
		public bool IsSelected
		{
			get
			{
				return this.isSelected;
			}
			set
			{
                // The panel is recoloured on every set, even when the value is unchanged; until
                // the first set, the label keeps the designer's DarkGray rather than
                // idleNumberColor.
                if (value)
                {
                    this.panelParent.BackColor = this.selectedColor;
                    this.labelNumber.ForeColor = this.selectedNumberColor;
                }
                else
                {
                    this.panelParent.BackColor = this.idleColor;
                    this.labelNumber.ForeColor = this.idleNumberColor;
                }

                this.isSelected = value;
                // Update repaints any invalidated area at once, so the new highlight shows before
                // control returns to the caller.
                this.Update();
			}
		}

		/// <summary>
		/// Gets or sets the thumbnail bitmap.
		/// </summary>
		public Bitmap Image
		{
			get
			{
				return this.sourceImage;
			}
			set
			{
				this.sourceImage = value;
				// The field and the picture box hold the same bitmap reference; Zoom mode fits it
				// inside the 130 by 105 box and keeps its aspect ratio.
				this.pictureBoxThumbnail.Image = this.sourceImage;
			}
		}

		/// <summary>
		/// Gets or sets the thumbnail key information.
		/// </summary>
		public int Key
		{
			get
			{
				return key;
			}
			set
			{
				key = value;
                // The label is refreshed only through this setter; the designer's initial text "1"
                // agrees with the default key of 0.
                UpdateUI();
			}
		}

        /// <summary>
        /// This property indicates whether the image is selected or not
        /// for importing
        /// </summary>
        public bool IsSelectedforImport
        {
            get
            {
                return this.checkBoxSelected.Checked;
            }
            set
            {
                // Checked raises CheckedChanged only when the value actually changes, so the
                // handler's write back to this property with the same value does not recurse.
                this.checkBoxSelected.Checked = value;
            }
        }
		#endregion

		#region Constructors
		/// <summary>
		/// This contructor initializes an instance of the ThumbnailImage class.
		/// </summary>
		public ThumbnailImage()
		{
			InitializeComponent();
		}
		#endregion

        #region Events

        private void  checkBoxSelected_CheckedChanged(object sender, EventArgs e)
        {
            if (this.checkBoxSelected.Checked)
            {
                // Index 0 holds the checked image and index 1 the unchecked one, as named in
                // InitializeComponent.
                this.checkBoxSelected.ImageIndex = 0;
            }
            else
            {
                this.checkBoxSelected.ImageIndex = 1;
            }

            this.IsSelectedforImport = this.checkBoxSelected.Checked;
        }

        /// <summary>
        /// This event is fired when the picturebox is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pictureBoxThumbnail_Click(object sender, EventArgs e)
        {
            this.OnItemSelected();
        }

        /// <summary>
        /// This event is fired when the panel is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void panelParent_Click(object sender, EventArgs e)
        {
            this.OnItemSelected();
        }
        #endregion
        private void OnItemSelected()
        {
            // With no subscribers, a click does nothing.
            if (this.ItemSelected != null)
            {
                this.ItemSelected(this, this.Key);
            }
        }

        private void UpdateUI()
        {
            // Key 4 displays "5"; in the default unchecked context, int.MaxValue wraps to a
            // negative number.
            this.labelNumber.Text = (this.key + 1).ToString();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // The components container owns the image list, so this call releases it.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ThumbnailImage));
            this.checkBoxSelected = new System.Windows.Forms.CheckBox();
            this.pictureBoxThumbnail = new System.Windows.Forms.PictureBox();
            this.panelParent = new System.Windows.Forms.Panel();
            this.labelNumber = new System.Windows.Forms.Label();
            this.imageListCheckBox = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxThumbnail)).BeginInit();
            this.panelParent.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxSelected
            // 
            this.checkBoxSelected.Appearance = System.Windows.Forms.Appearance.Button;
            this.checkBoxSelected.BackColor = System.Drawing.Color.Transparent;
            this.checkBoxSelected.Checked = true;
            this.checkBoxSelected.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSelected.FlatAppearance.BorderSize = 0;
            this.checkBoxSelected.FlatAppearance.CheckedBackColor = System.Drawing.Color.Transparent;
            this.checkBoxSelected.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.checkBoxSelected.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.checkBoxSelected.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.checkBoxSelected.ImageIndex = 0;
            this.checkBoxSelected.ImageList = this.imageListCheckBox;
            this.checkBoxSelected.Location = new System.Drawing.Point(-2, 1);
            this.checkBoxSelected.Name = "checkBoxSelected";
            this.checkBoxSelected.Size = new System.Drawing.Size(30, 36);
            this.checkBoxSelected.TabIndex = 0;
            this.checkBoxSelected.UseVisualStyleBackColor = false;
            this.checkBoxSelected.CheckedChanged += new System.EventHandler(this.checkBoxSelected_CheckedChanged);
            // 
            // pictureBoxThumbnail
            // 
            this.pictureBoxThumbnail.BackColor = System.Drawing.Color.FromArgb(82, 84, 86);
            this.pictureBoxThumbnail.Location = new System.Drawing.Point(34, 4);
            this.pictureBoxThumbnail.Name = "pictureBoxThumbnail";
            this.pictureBoxThumbnail.Size = new System.Drawing.Size(130, 105);
            this.pictureBoxThumbnail.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxThumbnail.TabIndex = 1;
            this.pictureBoxThumbnail.TabStop = false;
            this.pictureBoxThumbnail.Click += new System.EventHandler(this.pictureBoxThumbnail_Click);
            // 
            // panelParent
            // 
            this.panelParent.Controls.Add(this.labelNumber);
            this.panelParent.Controls.Add(this.checkBoxSelected);
            this.panelParent.Controls.Add(this.pictureBoxThumbnail);
            this.panelParent.Location = new System.Drawing.Point(0, 0);
            this.panelParent.Name = "panelParent";
            this.panelParent.Size = new System.Drawing.Size(166, 114);
            this.panelParent.TabIndex = 2;
            this.panelParent.Click += new System.EventHandler(this.panelParent_Click);
            // 
            // labelNumber
            // 
            this.labelNumber.AutoSize = true;
            this.labelNumber.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelNumber.ForeColor = System.Drawing.Color.DarkGray;
            this.labelNumber.Location = new System.Drawing.Point(5, 89);
            this.labelNumber.Name = "labelNumber";
            this.labelNumber.Size = new System.Drawing.Size(15, 15);
            this.labelNumber.TabIndex = 2;
            this.labelNumber.Text = "1";
            // 
            // imageListCheckBox
            // 
            this.imageListCheckBox.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListCheckBox.ImageStream")));
            this.imageListCheckBox.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListCheckBox.Images.SetKeyName(0, "Checked30.png");
            this.imageListCheckBox.Images.SetKeyName(1, "Unchecked30.png");
            // 
            // ThumbnailImage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(82, 84, 86);
            this.Controls.Add(this.panelParent);
            this.Name = "ThumbnailImage";
            this.Size = new System.Drawing.Size(166, 114);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxThumbnail)).EndInit();
            this.panelParent.ResumeLayout(false);
            this.panelParent.PerformLayout();
            this.ResumeLayout(false);
        }
   }
}
