/*
 * Provides an owner-drawn image button for Windows Forms whose look follows the mouse. Setting
 * Image pre-renders hover, pressed and disabled bitmaps by copying the source and swapping exact
 * colors from the ButtonDisplay palette with the two pixel-rewrite helpers. Mouse handlers move
 * State between None, Hover and Pushed and invalidate, and OnPaint draws the bitmap matching
 * State. The setter reads Display, so palette edits made after Image is set reach the variants
 * only when Image is assigned again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Dravonor.Synapse.Drawing;

namespace Dravonor.Synapse.UI {
	/// <summary>
	/// Palette for the button. Background and Foreground act as exact match keys against pixels of
	/// the source image, so a pixel differing by even one channel value is not recolored.
	/// </summary>
	public class ButtonDisplay {
		public Color Background { get; set; }
		public Color Foreground { get; set; }
		public Color DisabledForeground { get; set; }
		public Color HoverBackground { get; set; }
		public Color HoverForeground { get; set; }
		public Color DepressedBackground { get; set; }
		public Color DepressedForeground { get; set; }
		public Font Font { get; set; }

		public Color Frame { get; set; }
		public Color HoverFrame { get; set; }

		public ButtonDisplay() {
			Background = Color.FromArgb(16, 34, 33);
			Foreground = Color.FromArgb(185, 185, 185);
			DisabledForeground = Color.FromArgb(85, 85, 85);
			HoverBackground = Color.FromArgb(83, 98, 97);
			HoverForeground = Color.FromArgb(255, 255, 255);
			DepressedBackground = Color.FromArgb(83, 98, 97);
			DepressedForeground = Color.FromArgb(255, 255, 255);
			Font = SystemFonts.MenuFont;
			Frame = Color.FromArgb(0, 0, 0);
			HoverFrame = Color.FromArgb(42, 129, 51);
		}
	}
	public class Button : Control {
		public enum ButtonState {
			None, Hover, Pushed, Toggled, ToggledHover
		}

		private Image HoverImage;
		private Image DepressedImage;
		private Image DisabledImage;
		private Image ToggledImage;

		public ButtonState State { get; set; }
		public ButtonDisplay Display { get; private set; }
		/// <summary>
		/// Null clears the image and leaves the old variant bitmaps in place; OnPaint then draws
		/// nothing because it checks Image first.
		/// </summary>
		public Image Image {
			get { return image; }
			set {
				image = value;
				if(value == null) {
					return;
				}
				var rect = new Rectangle(0, 0, Image.Width, Image.Height);
				// Graphics.FromImage cannot draw onto an indexed-format bitmap, so indexed sources
				// get 32-bit ARGB copies instead.
				var format = (Image.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format32bppArgb : Image.PixelFormat;
				var hoverImage = new Bitmap(rect.Width, rect.Height, format);
				hoverImage.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
				HoverImage = hoverImage;
				var hoverGraphics = Graphics.FromImage(HoverImage);
				hoverGraphics.DrawImage(Image, 0, 0, rect, GraphicsUnit.Pixel);
				// Swaps pixels equal to Background for HoverBackground and pixels equal to
				// Foreground for HoverForeground.
				HoverImage = ModifyColor((Bitmap)HoverImage, Display.Background, Display.HoverBackground, Display.Foreground, Display.HoverForeground);
				var depressedImage = new Bitmap(rect.Width, rect.Height, format);
				depressedImage.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
				DepressedImage = depressedImage;
				var depressedGraphics = Graphics.FromImage(DepressedImage);
				depressedGraphics.FillRectangle(new SolidBrush(Display.DepressedBackground), rect);
				// The copy is drawn one pixel right and down over a DepressedBackground fill, so
				// the icon appears to sink when pressed.
				depressedGraphics.DrawImage(Image, 1, 1, rect, GraphicsUnit.Pixel);
				DepressedImage = ModifyColor((Bitmap)DepressedImage, Display.Background, Display.DepressedBackground, Display.Foreground, Display.DepressedForeground);
				var disabledImage = new Bitmap(rect.Width, rect.Height, format);
				disabledImage.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
				DisabledImage = disabledImage;
				var disabledGraphics = Graphics.FromImage(DisabledImage);
				disabledGraphics.DrawImage(Image, 0, 0, rect, GraphicsUnit.Pixel);
				DisabledImage = ModifyColor((Bitmap)DisabledImage, Display.Foreground, Display.DisabledForeground);
				// After Foreground becomes DisabledForeground, every other pixel becomes
				// Background, leaving a two-tone image.
				DisabledImage = ModifyColorOthers((Bitmap)DisabledImage, Display.DisabledForeground, Display.Background); 
				var toggledImage = new Bitmap(rect.Width, rect.Height, format);
				toggledImage.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
				ToggledImage = toggledImage;
				var toggledGraphics = Graphics.FromImage(ToggledImage);
				toggledGraphics.DrawImage(Image, 0, 0, rect, GraphicsUnit.Pixel);
			}
		}
		private Image image { get; set; }
		public Button() {
			State = ButtonState.None;
			Display = new ButtonDisplay();
			InitializeComponent();
			MouseMove += Button_OnMouseMove;
			MouseLeave += Button_OnMouseLeave;
			MouseDown += Button_OnMouseDown;
			MouseUp += Button_OnMouseUp;
			Cursor = Cursors.Hand;
		}
		/// <summary>
		/// Messages with ID 0x0014 are swallowed rather than passed to the base control; all others
		/// go through unchanged.
		/// </summary>
		protected override void WndProc(ref Message m) {
			if(m.Msg != 0x0014) {
				base.WndProc(ref m);
			}
		}
		protected override void OnPaint(PaintEventArgs e) {
			if(Image != null) {
				var image = Image;
				// Toggled and ToggledHover fall to the default case, as does None. Hover and
				// Pushed ignore Enabled.
				switch(State) {
					case ButtonState.Hover:
						image = HoverImage;
						break;
					case ButtonState.Pushed:
						image = DepressedImage;
						break;
					default:
						image = Enabled ? Image : DisabledImage;
						break;
				}
				e.Graphics.DrawImage(image, new Point(0, 0));
			}
		}
		/// <summary>
		/// Only None moves to Hover, so moving while pushed keeps the Pushed look.
		/// </summary>
		protected void Button_OnMouseMove(Object sender, MouseEventArgs e) {
			if(State == ButtonState.None) {
				State = ButtonState.Hover;
				Invalidate();
			}
		}
		/// <summary>
		/// Leaving resets any state, including Pushed, so a later left release outside the control
		/// finds State None and does nothing.
		/// </summary>
		protected void Button_OnMouseLeave(Object sender, EventArgs e) {
			State = ButtonState.None;
			Invalidate();
		}
		protected void Button_OnMouseDown(Object sender, MouseEventArgs e) {
			if(e.Button == MouseButtons.Left) {
				State = ButtonState.Pushed;
				Invalidate();
			}
		}
		/// <summary>
		/// Requires Pushed, so a release not preceded by a left press on this control changes
		/// nothing.
		/// </summary>
		protected void Button_OnMouseUp(Object sender, MouseEventArgs e) {
			if(State == ButtonState.Pushed && e.Button == MouseButtons.Left) {
				State = ButtonState.None;
				Invalidate();
			}
		}
		
		/// <summary>
		/// Rewrites the bitmap in place and returns it. Each pixel equal to mask1 becomes color1;
		/// only pixels that did not match mask1 are tested against mask2, and color2 must be
		/// non-null whenever mask2 is. Locking as 24bpp RGB gives three bytes per pixel in blue,
		/// green, red order.
		/// </summary>
		public unsafe Bitmap ModifyColor(Bitmap bitmap, Color mask1, Color color1, Color? mask2 = null, Color? color2 = null) {
			BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			int stride = bmd.Stride;
			byte* scan0_p = (byte*)bmd.Scan0.ToPointer();
			// Rows are padded to Stride; for a width of 5, a row holds 15 pixel bytes, and with a
			// stride of 16 one padding byte is skipped after each row.
			int nOffset = stride - bitmap.Width * 3;
			int xCount = bitmap.Width;

			for (int i = 0; i < bitmap.Height; ++i) {
				for (int j = 0; j < xCount; ++j) {
					if (scan0_p[0] == mask1.B && scan0_p[1] == mask1.G && scan0_p[2] == mask1.R) {
						scan0_p[0] = color1.B;
						scan0_p[1] = color1.G;
						scan0_p[2] = color1.R;
					}
					else if(mask2 != null) {
						if(scan0_p[0] == mask2.Value.B && scan0_p[1] == mask2.Value.G && scan0_p[2] == mask2.Value.R) {
							scan0_p[0] = color2.Value.B;
							scan0_p[1] = color2.Value.G;
							scan0_p[2] = color2.Value.R;
						}
					}
					scan0_p += 3;
				}
				scan0_p += nOffset;
			}
			bitmap.UnlockBits(bmd);
			return bitmap;
		}

		/// <summary>
		/// Inverse match: each pixel not equal to mask1 in all three channels becomes color1, and
		/// pixels equal to mask1 are kept. Walks the rows exactly as ModifyColor does.
		/// </summary>
		public unsafe Bitmap ModifyColorOthers(Bitmap bitmap, Color mask1, Color color1) {
			BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			int stride = bmd.Stride;
			byte* scan0_p = (byte*)bmd.Scan0.ToPointer();
			int nOffset = stride - bitmap.Width * 3;
			int xCount = bitmap.Width;

			for (int i = 0; i < bitmap.Height; ++i) {
				for (int j = 0; j < xCount; ++j) {
					if (scan0_p[0] != mask1.B || scan0_p[1] != mask1.G || scan0_p[2] != mask1.R) {
						scan0_p[0] = color1.B;
						scan0_p[1] = color1.G;
						scan0_p[2] = color1.R;
					}
					scan0_p += 3;
				}
				scan0_p += nOffset;
			}
			bitmap.UnlockBits(bmd);
			return bitmap;
		}

		/// <summary>
		/// Releases the container created by InitializeComponent before the base control disposes.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region 德橕義堤 曃晪掓
		private System.ComponentModel.IContainer components = null;

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
