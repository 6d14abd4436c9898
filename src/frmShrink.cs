/*
 * A Windows Forms tool that queues image files in a list view, then rescales and re-encodes each
 * one at a chosen quality. Files enter the queue from a multi-select open dialog or by dropping
 * them onto the list, and a context menu removes selected entries. The Shrink button checks the
 * numeric fields and calls ShrinkImage once per queued path. ShrinkImage reads the form's text
 * boxes and check boxes directly, so the settings shown on screen at click time apply to every
 * file.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace ShrinkImages
{
	public class frmShrink : System.Windows.Forms.Form
	{
		/// <summary>
		/// Initial folder for the open dialog: the user's Personal folder joined with "My
		/// Pictures".
		/// </summary>
		string sDefaultSearchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Pictures");
		private System.ComponentModel.IContainer components;
		internal System.Windows.Forms.TextBox txtHeight;
		internal System.Windows.Forms.Label lblHeight;
		internal System.Windows.Forms.TextBox txtWidth;
		internal System.Windows.Forms.Label lblWidth;
		internal System.Windows.Forms.Button btnGo;
		internal System.Windows.Forms.TextBox txtCompression;
		internal System.Windows.Forms.Label lblCompression;
		private System.Windows.Forms.Label lblPercent;
		private System.Windows.Forms.Label lblUseZero1;
		private System.Windows.Forms.Label lblUseZero2;
		internal System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.ImageList imgList;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader colFiles;
		private System.Windows.Forms.CheckBox chkReplace;
		private System.Windows.Forms.ContextMenuStrip cmsRightClick;
		private System.Windows.Forms.ToolStripMenuItem removeItemToolStripMenuItem;
		private System.Windows.Forms.CheckBox chkConvert;
		
		/// <summary>
		/// Scratch list refilled on each add or drop; the list view items, not this list, form the
		/// queue that is processed.
		/// </summary>
		List<string> sFileNames = new List<string>();
		public frmShrink()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The container owns the image list and the context menu, so disposing it releases
			// both.
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmShrink));
			this.txtHeight = new System.Windows.Forms.TextBox();
			this.lblHeight = new System.Windows.Forms.Label();
			this.txtWidth = new System.Windows.Forms.TextBox();
			this.lblWidth = new System.Windows.Forms.Label();
			this.btnGo = new System.Windows.Forms.Button();
			this.txtCompression = new System.Windows.Forms.TextBox();
			this.lblCompression = new System.Windows.Forms.Label();
			this.lblPercent = new System.Windows.Forms.Label();
			this.lblUseZero1 = new System.Windows.Forms.Label();
			this.lblUseZero2 = new System.Windows.Forms.Label();
			this.imgList = new System.Windows.Forms.ImageList(this.components);
			this.listView1 = new System.Windows.Forms.ListView();
			this.colFiles = new System.Windows.Forms.ColumnHeader();
			this.cmsRightClick = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.removeItemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.chkReplace = new System.Windows.Forms.CheckBox();
			this.btnAdd = new System.Windows.Forms.Button();
			this.chkConvert = new System.Windows.Forms.CheckBox();
			this.cmsRightClick.SuspendLayout();
			this.SuspendLayout();
			//
			// txtHeight
			//
			this.txtHeight.Location = new System.Drawing.Point(86, 60);
			this.txtHeight.Name = "txtHeight";
			this.txtHeight.Size = new System.Drawing.Size(66, 20);
			this.txtHeight.TabIndex = 12;
			this.txtHeight.Text = "768";
			//
			// lblHeight
			//
			this.lblHeight.AutoSize = true;
			this.lblHeight.Location = new System.Drawing.Point(19, 63);
			this.lblHeight.Name = "lblHeight";
			this.lblHeight.Size = new System.Drawing.Size(61, 13);
			this.lblHeight.TabIndex = 11;
			this.lblHeight.Text = "Max Height";
			//
			// txtWidth
			//
			this.txtWidth.Location = new System.Drawing.Point(86, 34);
			this.txtWidth.Name = "txtWidth";
			this.txtWidth.Size = new System.Drawing.Size(66, 20);
			this.txtWidth.TabIndex = 10;
			this.txtWidth.Text = "1024";
			//
			// lblWidth
			//
			this.lblWidth.AutoSize = true;
			this.lblWidth.Location = new System.Drawing.Point(22, 37);
			this.lblWidth.Name = "lblWidth";
			this.lblWidth.Size = new System.Drawing.Size(58, 13);
			this.lblWidth.TabIndex = 9;
			this.lblWidth.Text = "Max Width";
			//
			// btnGo
			//
			this.btnGo.Location = new System.Drawing.Point(457, 57);
			this.btnGo.Name = "btnGo";
			this.btnGo.Size = new System.Drawing.Size(124, 23);
			this.btnGo.TabIndex = 8;
			this.btnGo.Text = "Shrink";
			this.btnGo.UseVisualStyleBackColor = true;
			this.btnGo.Click += new System.EventHandler(this.cmdGo_Click);
			//
			// txtCompression
			//
			this.txtCompression.Location = new System.Drawing.Point(86, 8);
			this.txtCompression.Name = "txtCompression";
			this.txtCompression.Size = new System.Drawing.Size(66, 20);
			this.txtCompression.TabIndex = 14;
			this.txtCompression.Text = "70";
			//
			// lblCompression
			//
			this.lblCompression.AutoSize = true;
			this.lblCompression.Location = new System.Drawing.Point(13, 11);
			this.lblCompression.Name = "lblCompression";
			this.lblCompression.Size = new System.Drawing.Size(67, 13);
			this.lblCompression.TabIndex = 13;
			this.lblCompression.Text = "Compression";
			//
			// lblPercent
			//
			this.lblPercent.AutoSize = true;
			this.lblPercent.Location = new System.Drawing.Point(158, 11);
			this.lblPercent.Name = "lblPercent";
			this.lblPercent.Size = new System.Drawing.Size(166, 13);
			this.lblPercent.TabIndex = 15;
			this.lblPercent.Text = "(30-100) (Use 100 for best quality)";
			//
			// lblUseZero1
			//
			this.lblUseZero1.AutoSize = true;
			this.lblUseZero1.Location = new System.Drawing.Point(158, 37);
			this.lblUseZero1.Name = "lblUseZero1";
			this.lblUseZero1.Size = new System.Drawing.Size(113, 13);
			this.lblUseZero1.TabIndex = 16;
			this.lblUseZero1.Text = "(Use 0 to skip resizing)";
			//
			// lblUseZero2
			//
			this.lblUseZero2.AutoSize = true;
			this.lblUseZero2.Location = new System.Drawing.Point(158, 63);
			this.lblUseZero2.Name = "lblUseZero2";
			this.lblUseZero2.Size = new System.Drawing.Size(113, 13);
			this.lblUseZero2.TabIndex = 17;
			this.lblUseZero2.Text = "(Use 0 to skip resizing)";
			//
			// imgList
			//
			this.imgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgList.ImageStream")));
			this.imgList.TransparentColor = System.Drawing.Color.Transparent;
			this.imgList.Images.SetKeyName(0, @"Add32.png");
			this.imgList.Images.SetKeyName(1, @"Add16.png");
			//
			// listView1
			//
			this.listView1.AllowDrop = true;
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.colFiles
			});
			this.listView1.ContextMenuStrip = this.cmsRightClick;
			this.listView1.Location = new System.Drawing.Point(13, 114);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(568, 196);
			this.listView1.TabIndex = 19;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.DragDrop += new System.Windows.Forms.DragEventHandler(this.listView1_DragDrop);
			this.listView1.DragEnter += new System.Windows.Forms.DragEventHandler(this.listView1_DragEnter);
			//
			// colFiles
			//
			this.colFiles.Text = "Files";
			this.colFiles.Width = 600;
			//
			// cmsRightClick
			//
			this.cmsRightClick.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.removeItemToolStripMenuItem
			});
			this.cmsRightClick.Name = "cmsRightClick";
			this.cmsRightClick.Size = new System.Drawing.Size(145, 26);
			//
			// removeItemToolStripMenuItem
			//
			this.removeItemToolStripMenuItem.Image = global::ShrinkImages.Properties.Resources.Delete16;
			this.removeItemToolStripMenuItem.Name = "removeItemToolStripMenuItem";
			this.removeItemToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
			this.removeItemToolStripMenuItem.Text = "Remove Item";
			this.removeItemToolStripMenuItem.Click += new System.EventHandler(this.removeItemToolStripMenuItem_Click);
			//
			// chkReplace
			//
			this.chkReplace.AutoSize = true;
			this.chkReplace.Location = new System.Drawing.Point(457, 10);
			this.chkReplace.Name = "chkReplace";
			this.chkReplace.Size = new System.Drawing.Size(123, 17);
			this.chkReplace.TabIndex = 20;
			this.chkReplace.Text = "Replace Original File";
			this.chkReplace.UseVisualStyleBackColor = true;
			//
			// btnAdd
			//
			this.btnAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnAdd.ImageKey = @"Add16.png";
			this.btnAdd.ImageList = this.imgList;
			this.btnAdd.Location = new System.Drawing.Point(457, 83);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(124, 23);
			this.btnAdd.TabIndex = 18;
			this.btnAdd.Text = "Add Images";
			this.btnAdd.UseVisualStyleBackColor = true;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			//
			// chkConvert
			//
			this.chkConvert.AutoSize = true;
			this.chkConvert.Location = new System.Drawing.Point(457, 33);
			this.chkConvert.Name = "chkConvert";
			this.chkConvert.Size = new System.Drawing.Size(98, 17);
			this.chkConvert.TabIndex = 21;
			this.chkConvert.Text = "Convert to JPG";
			this.chkConvert.UseVisualStyleBackColor = true;
			//
			// frmShrink
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(593, 322);
			this.Controls.Add(this.chkConvert);
			this.Controls.Add(this.chkReplace);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.lblUseZero2);
			this.Controls.Add(this.btnAdd);
			this.Controls.Add(this.lblUseZero1);
			this.Controls.Add(this.lblPercent);
			this.Controls.Add(this.txtCompression);
			this.Controls.Add(this.lblCompression);
			this.Controls.Add(this.txtHeight);
			this.Controls.Add(this.lblHeight);
			this.Controls.Add(this.txtWidth);
			this.Controls.Add(this.lblWidth);
			this.Controls.Add(this.btnGo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "frmShrink";
			this.Text = " Shrink Images - by Alex Morgan";
			this.cmsRightClick.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		/// <summary>
		/// Adds the chosen files to the list view, skipping any path the list already finds;
		/// errors, including dialog failures, are shown in a message box.
		/// </summary>
		void btnAdd_Click(object sender, EventArgs e)
		{
			try {
				OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
				OpenFileDialog1.InitialDirectory = sDefaultSearchPath;
				OpenFileDialog1.Multiselect = true;
				OpenFileDialog1.Filter = "Image Files|*.bmp;*.jpg;*.tif;*.gif";
				if (DialogResult.OK == OpenFileDialog1.ShowDialog()) {
					sFileNames.Clear();
					sFileNames.AddRange(OpenFileDialog1.FileNames);
					foreach (string strFile in sFileNames) {
						if (listView1.FindItemWithText(strFile) == null) {
							listView1.Items.Add(strFile);
						}
					}
				}
			}
			catch (Exception ex) {
				System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}
		/// <summary>
		/// Compression of 0 or less is reset to 70 and above 100 to 100; height and width of 0 or
		/// less become 0, which turns resizing off.
		/// </summary>
		void cmdGo_Click(object sender, EventArgs e)
		{
			if (Convert.ToInt32(txtCompression.Text) <= 0) {
				txtCompression.Text = "70";
			}
			if (Convert.ToInt32(txtCompression.Text) > 100) {
				txtCompression.Text = "100";
			}
			if (Convert.ToInt32(txtHeight.Text) <= 0) {
				txtHeight.Text = "0";
			}
			if (Convert.ToInt32(txtWidth.Text) <= 0) {
				txtWidth.Text = "0";
			}
			if (listView1.Items.Count > 0) {
				Cursor.Current = Cursors.WaitCursor;
				btnGo.Enabled = false;
				btnAdd.Enabled = false;
				// ShrinkImage catches and reports its own errors, so a bad file does not stop the
				// loop from moving on to the next item.
				for (int i = 0; i < listView1.Items.Count; i++) {
					ShrinkImage(listView1.Items[i].Text);
				}
				btnGo.Enabled = true;
				btnAdd.Enabled = true;
				Cursor.Current = Cursors.Default;
				System.Windows.Forms.MessageBox.Show("Images have been modified successfully.");
			}
		}
		/// <summary>
		/// Builds a resized copy of one file and saves it either over the original or beside it
		/// under a new name.
		/// </summary>
		private void ShrinkImage(string sFile)
		{
			Bitmap objBMP = null;
			Image objImgOriginal = null;

			int intDefaultWidth = 1024;
			int intDefaultHeight = 768;
			
			try {
				objImgOriginal = new Bitmap(sFile);
				// The form's Graphics is passed to the Bitmap constructor so the new bitmap takes
				// the screen resolution; it is disposed once the target bitmap exists.
				Graphics objFormGraphics = CreateGraphics();
				double dblScale = 1;
				double dblTempScaleWidth, dblTempScaleHeight;

				// Resizing happens only when both limits are above zero; if either is 0 the image
				// keeps its size and is only re-encoded.
				if (Convert.ToInt32(txtWidth.Text) > 0 && Convert.ToInt32(txtHeight.Text) > 0) {
					intDefaultWidth = Convert.ToInt32(txtWidth.Text);
					intDefaultHeight = Convert.ToInt32(txtHeight.Text);

					dblScale = 1;
					dblTempScaleWidth = Convert.ToDouble(intDefaultWidth) / Convert.ToDouble(objImgOriginal.Width);
					dblTempScaleHeight = Convert.ToDouble(intDefaultHeight) / Convert.ToDouble(objImgOriginal.Height);

					// The smaller ratio wins so both sides fit. Example: 4000x1000 with limits
					// 1024x768 gives 0.256 and 0.768, so the result is 1024x256.
					if (dblTempScaleWidth < dblTempScaleHeight) {
						dblScale = dblTempScaleWidth;
					}
					else {
						dblScale = dblTempScaleHeight;
					}

					// A scale of 1 or more keeps the original size, so images are never enlarged.
					if (dblScale < 1) {
						objBMP = new Bitmap(
							(int)Math.Round((objImgOriginal.Width * dblScale), MidpointRounding.AwayFromZero),
							(int)Math.Round((objImgOriginal.Height * dblScale), MidpointRounding.AwayFromZero),
							objFormGraphics);
					}
					else {
						objBMP = new Bitmap(objImgOriginal.Width, objImgOriginal.Height, objFormGraphics);
					}
				} 
				else {
					objBMP = new Bitmap(objImgOriginal.Width, objImgOriginal.Height, objFormGraphics);
				}
				objFormGraphics.Dispose();
				
				Graphics objGraphics= Graphics.FromImage(objBMP);
				// Draws the whole original stretched into the target bitmap, which performs the
				// actual scaling.
				objGraphics.DrawImage(objImgOriginal, 0, 0, objBMP.Width, objBMP.Height);
				objGraphics.Dispose();

				EncoderParameters objEncoderParameters = new EncoderParameters(1);
				// The compression field becomes the encoder's quality value.
				objEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Convert.ToInt64(txtCompression.Text));
				ImageCodecInfo objCodecInfo = null;
				if (chkConvert.Checked) {
					objCodecInfo = GetEncoderInfo(ImageFormat.Jpeg);
				} else {
					// Without conversion the codec is matched to the source file's own format;
					// GetEncoderInfo returns null when nothing matches.
					objCodecInfo = GetEncoderInfo(objImgOriginal.RawFormat);
				}

				//Save the file
				if (chkReplace.Checked) {
					// The image is encoded in memory first, so a save that fails leaves the original
					// in place; the source bitmap holds the file open, so it must be disposed before
					// the file can be deleted and overwritten.
					objBMP.Save(new MemoryStream(), objCodecInfo, objEncoderParameters);
					objImgOriginal.Dispose();
					File.Delete(sFile);
				} else {
					int intSuffix = 1;
					string sFilePart = Path.GetFileName(sFile);
					string sNameCheck = Path.GetFileNameWithoutExtension(sFile) + "a";
					// sNameCheck is one character longer than the base name, so this substring
					// starts at the extension's dot. Example: "photo.jpg" gives "photoa" and
					// ".jpg", written as photoa.jpg, then photoa1.jpg, photoa2.jpg if those exist.
					string sNewExt = sFilePart.Substring(sNameCheck.Length - 1);
					if (chkConvert.Checked) { sNewExt = ".jpg"; }
					string sPath = Path.GetDirectoryName(sFile);
					sFile = Path.Combine(sPath, sNameCheck + sNewExt);
					while (File.Exists(sFile)) {
						sFile = Path.Combine(sPath, sNameCheck + intSuffix + sNewExt);
						intSuffix += 1;
					}
				}
				objBMP.Save(sFile, objCodecInfo, objEncoderParameters);
				objBMP.Dispose();
				// In replace mode the original was already disposed before the delete, so it is
				// disposed here only in the other mode.
				if (chkReplace.Checked == false) {
					objImgOriginal.Dispose();
				}
				
			}
			catch (Exception ex) {
				if (objBMP != null) { objBMP.Dispose(); }
				if (objImgOriginal != null) { objImgOriginal.Dispose(); }
				System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}
		void listView1_DragEnter(object sender, DragEventArgs e)
		{
			// Only file-drop data gets an effect; other drags keep the default effect and cannot
			// be dropped.
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false)) {
				e.Effect = DragDropEffects.All;
			}
		}
		void listView1_DragDrop(object sender, DragEventArgs e)
		{
			sFileNames.Clear();
			// FileDrop data is an array of full paths, queued with the same duplicate check as the
			// Add button.
			sFileNames.AddRange((string[])(e.Data.GetData(DataFormats.FileDrop)));
			foreach (string strFile in sFileNames) {
				if (listView1.FindItemWithText(strFile) == null) {
					listView1.Items.Add(strFile);
				}
			}
		}
		
        /// <summary>
        /// Returns the first codec whose format GUID equals the given format's GUID, or null if
        /// none does.
        /// </summary>
        private ImageCodecInfo GetEncoderInfo(ImageFormat format)
        {
            ImageCodecInfo[] _Codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo _info in _Codecs)
            {
                if (_info.FormatID == format.Guid)
                    return _info;
            }
            return null;
        }
		void removeItemToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Needs at least one selected row; with none it shows a prompt and leaves the list
			// unchanged.
			if (listView1.SelectedItems.Count < 1) {
				System.Windows.Forms.MessageBox.Show("Please select an item to remove from the list.");
				return;
			}
			foreach (ListViewItem LVItem in listView1.SelectedItems) {
				listView1.Items.Remove(LVItem);
			}
		}
	}
}
