/*
 * Tests the image-shrinking window by showing a real frmShrink and invoking its private event
 * handlers by reflection, with the form itself as sender. Each test gets a fresh form and a fresh
 * random temp folder, and Dispose deletes both. The tests write small pictures into that folder,
 * fill the list or the text boxes, and call a handler through Call. Call keeps a timer running for
 * the whole handler, so any modal window the handler opens is closed or answered and the run can
 * go on. Output files and recorded message texts are then checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ShrinkImages;
using Xunit;

/// <summary>
/// Drives a shown frmShrink through its own handlers, as its controls call them. Modal windows are
/// closed by a WinForms timer: message boxes are recorded in messages, a file dialog is answered.
/// </summary>
public class FrmShrinkTests : IDisposable
{
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	readonly frmShrink form = new frmShrink();
	/// <summary>
	/// A random folder name keeps parallel or leftover runs from colliding; recursive delete in
	/// Dispose removes every output file as well.
	/// </summary>
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	readonly List<string> messages = new List<string>();

	public FrmShrinkTests()
	{
		form.Show();
	}

	public void Dispose()
	{
		form.Dispose();
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// Reads a private instance field of the form by name and casts it to T.
	/// </summary>
	T Field<T>(string name)
	{
		return (T)typeof(frmShrink).GetField(name, Private).GetValue(form);
	}

	ListView List { get { return Field<ListView>("listView1"); } }

	/// <summary>
	/// A WinForms timer ticks on the UI thread while a modal loop pumps messages, so it can act on
	/// dialogs opened inside the invoked handler. The finally block disposes the timer so it cannot
	/// fire during a later call.
	/// </summary>
	void Call(string handler, EventArgs e, string dialogAnswer = null)
	{
		var timer = new Timer { Interval = 50 };
		timer.Tick += (s, a) => {
			// The list is copied with ToList because closing a form changes Application.OpenForms
			// while it is being enumerated.
			foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) {
				FieldInfo text = open.GetType().GetField("msgbox_text", Private);
				// A window without a msgbox_text field is taken to be the file dialog. Its
				// editable combo box gets dialogAnswer as the path, and its Open button is
				// clicked.
				if (text == null) {
					Control[] all = Descendants(open).ToArray();
					all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = dialogAnswer;
					all.OfType<Button>().First(b => b.Text == "Open").PerformClick();
				} else {
					messages.Add((string)text.GetValue(open));
					open.Close();
				}
			}
		};
		timer.Start();
		try {
			typeof(frmShrink).GetMethod(handler, Private).Invoke(form, new object[] { form, e });
		} finally {
			timer.Dispose();
		}
	}

	static IEnumerable<Control> Descendants(Control parent)
	{
		// Depth-first, pre-order: each control comes before its own children.
		return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
	}

	string Picture(string name, int width, int height, ImageFormat format)
	{
		string file = Path.Combine(dir, name);
		using (var bmp = new Bitmap(width, height)) {
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.Clear(Color.White);
			}
			bmp.Save(file, format);
		}
		return file;
	}

	void Shrink(params string[] files)
	{
		List.Items.Clear();
		foreach (string file in files) {
			List.Items.Add(file);
		}
		Call("cmdGo_Click", EventArgs.Empty);
	}

	static Size SizeOf(string file)
	{
		using (var img = Image.FromFile(file)) {
			return img.Size;
		}
	}

	void Drop(params string[] files)
	{
		// The same event args object goes to both handlers. DragEnter must set Effect to All
		// before DragDrop runs, and the assertion checks this.
		var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
		Call("listView1_DragEnter", e);
		Assert.Equal(DragDropEffects.All, e.Effect);
		Call("listView1_DragDrop", e);
	}

	string[] Listed()
	{
		return List.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
	}

	/// <summary>
	/// The title is compared as an exact string, so the leading space in the expected text matters.
	/// </summary>
	[Fact]
	public void Window_OpensWithItsImagesAndIcon()
	{
		ImageList images = Field<ImageList>("imgList");
		Assert.Equal(new[] { "Add32.png", "Add16.png" }, images.Images.Keys.Cast<string>());
		Assert.NotNull(Field<Button>("btnAdd").Image);
		Assert.NotNull(form.Icon);
		Assert.NotNull(Field<ToolStripMenuItem>("removeItemToolStripMenuItem").Image);
		Assert.Equal(" Shrink Images - by Alex Morgan", form.Text);
	}

	[Fact]
	public void AddImages_ListsTheFileChosenInTheDialogOnce()
	{
		string file = Picture("chosen.jpg", 4, 4, ImageFormat.Jpeg);
		// The dialog is answered with the same path twice; the list must still hold it only once.
		Call("btnAdd_Click", EventArgs.Empty, file);
		Call("btnAdd_Click", EventArgs.Empty, file);
		Assert.Equal(new[] { file }, Listed());
		Assert.Empty(messages);
	}

	[Fact]
	public void DroppedFiles_AreListedOnceEach()
	{
		Drop("/pics/a.jpg", "/pics/b.jpg");
		Drop("/pics/b.jpg", "/pics/c.jpg");
		Assert.Equal(new[] { "/pics/a.jpg", "/pics/b.jpg", "/pics/c.jpg" }, Listed());
	}

	[Fact]
	public void RemoveItem_RemovesTheSelectedRows_OrSaysNoneIsSelected()
	{
		Drop("/pics/a.jpg", "/pics/b.jpg", "/pics/c.jpg");
		Call("removeItemToolStripMenuItem_Click", EventArgs.Empty);
		// With no row selected, nothing is removed and only the prompt is recorded.
		Assert.Equal(new[] { "Please select an item to remove from the list." }, messages);
		Assert.Equal(3, List.Items.Count);

		List.Items[0].Selected = true;
		List.Items[2].Selected = true;
		Call("removeItemToolStripMenuItem_Click", EventArgs.Empty);
		Assert.Equal(new[] { "/pics/b.jpg" }, Listed());
		Assert.Single(messages);
	}

	[Fact]
	public void Shrink_FitsALargeImageIntoANewCopyBesideIt()
	{
		string file = Picture("big.jpg", 40, 30, ImageFormat.Jpeg);
		Field<TextBox>("txtWidth").Text = "20";
		Field<TextBox>("txtHeight").Text = "20";
		Shrink(file);
		Shrink(file);
		Assert.Equal(new[] { "Images have been modified successfully.", "Images have been modified successfully." }, messages);
		// 40x30 into 20x20 takes the smaller ratio, 20/40 = 0.5 rather than 20/30, which gives
		// 20x15. The copy gets an "a" suffix, and the second run writes "a1" instead of
		// overwriting it.
		Assert.Equal(new Size(20, 15), SizeOf(Path.Combine(dir, "biga.jpg")));
		Assert.True(File.Exists(Path.Combine(dir, "biga1.jpg")));
		using (var copy = new Bitmap(Path.Combine(dir, "biga.jpg"))) {
			// The bottom-right pixel stays near white, which shows the drawing fills the whole new
			// canvas.
			Assert.True(copy.GetPixel(19, 14).R > 200);
		}
	}

	[Fact]
	public void Shrink_NeverEnlarges_AndZeroKeepsTheSize()
	{
		string small = Picture("small.png", 10, 8, ImageFormat.Png);
		string big = Picture("big.png", 40, 30, ImageFormat.Png);
		Field<TextBox>("txtWidth").Text = "20";
		Field<TextBox>("txtHeight").Text = "20";
		Shrink(small);
		Field<TextBox>("txtWidth").Text = "0";
		// Width 0 with height 20 leaves the 40x30 image unchanged. The 10x8 image under 20x20 was
		// not enlarged either.
		Shrink(big);
		Assert.Equal(new Size(10, 8), SizeOf(Path.Combine(dir, "smalla.png")));
		Assert.Equal(new Size(40, 30), SizeOf(Path.Combine(dir, "biga.png")));
	}

	[Fact]
	public void Shrink_ReplaceOriginalFile_WritesOverIt()
	{
		string file = Picture("photo.jpg", 40, 30, ImageFormat.Jpeg);
		Field<TextBox>("txtWidth").Text = "20";
		Field<CheckBox>("chkReplace").Checked = true;
		Shrink(file);
		Assert.Equal(new[] { file }, Directory.GetFiles(dir));
		Assert.Equal(new Size(20, 15), SizeOf(file));

		// An icon can be read but not written back in its own format: the original stays.
		string icon = Path.Combine(dir, "logo.ico");
		using (var stream = File.Create(icon)) {
			form.Icon.Save(stream);
		}
		byte[] before = File.ReadAllBytes(icon);
		Shrink(icon);
		// One success message from the photo plus the messages from the icon run.
		Assert.Equal(3, messages.Count);
		Assert.Equal(before, File.ReadAllBytes(icon));
	}

	[Fact]
	public void Shrink_ConvertToJpg_WritesAJpegCopy()
	{
		string file = Picture("shot.png", 10, 8, ImageFormat.Png);
		Field<CheckBox>("chkConvert").Checked = true;
		Shrink(file);
		byte[] data = File.ReadAllBytes(Path.Combine(dir, "shota.jpg"));
		// 0xFF 0xD8 is the JPEG start-of-image marker.
		Assert.Equal(new byte[] { 0xFF, 0xD8 }, data.Take(2));
	}

	[Fact]
	public void Shrink_SavesAtTheCompressionQuality()
	{
		string file = Path.Combine(dir, "noise.jpg");
		using (var bmp = new Bitmap(32, 32)) {
			for (int i = 0; i < 32 * 32; i++) {
				// Every pixel gets a colour computed from its index, so the two qualities yield
				// files of different sizes.
				bmp.SetPixel(i % 32, i / 32, Color.FromArgb(i * 7919 % 256, i * 104729 % 256, i * 31 % 256));
			}
			bmp.Save(file, ImageFormat.Jpeg);
		}
		Field<TextBox>("txtCompression").Text = "30";
		Shrink(file);
		Field<TextBox>("txtCompression").Text = "100";
		Shrink(file);
		Assert.True(new FileInfo(Path.Combine(dir, "noisea.jpg")).Length < new FileInfo(Path.Combine(dir, "noisea1.jpg")).Length);
	}

	[Fact]
	public void Shrink_SetsOutOfRangeBoxesBack()
	{
		Field<TextBox>("txtCompression").Text = "0";
		Field<TextBox>("txtWidth").Text = "-5";
		Field<TextBox>("txtHeight").Text = "-1";
		// An empty list still runs the range checks on the boxes: compression 0 becomes 70, and
		// negative sizes become 0.
		Shrink();
		Assert.Equal(new[] { "70", "0", "0" }, new[] { Field<TextBox>("txtCompression").Text, Field<TextBox>("txtWidth").Text, Field<TextBox>("txtHeight").Text });
		Field<TextBox>("txtCompression").Text = "150";
		Shrink();
		Assert.Equal("100", Field<TextBox>("txtCompression").Text);
		Assert.Empty(messages);
	}

	[Fact]
	public void Shrink_ReportsAFileThatIsNoImage_AndGoesOn()
	{
		string text = Path.Combine(dir, "notes.jpg");
		File.WriteAllText(text, "not an image");
		string file = Picture("next.jpg", 10, 8, ImageFormat.Jpeg);
		Shrink(text, file);
		// The bad file adds its own message, and the run goes on to process the valid file.
		Assert.Equal(2, messages.Count);
		Assert.Equal("Images have been modified successfully.", messages[1]);
		Assert.True(File.Exists(Path.Combine(dir, "nexta.jpg")));
	}
}
