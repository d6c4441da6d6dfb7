/*
 * Turns a picture box into an image button. The mouse handlers track pressed and hovered flags and
 * invalidate, and painting then picks the matching image and centres the control's text on top.
 * Pressed wins over hovered, which wins over the plain background image, and a missing image falls
 * through to the next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ApplicationUpdater
{
  public class CustomButton : PictureBox
  {
    private Image backgroundImage;
    private Image pressedImage;
    private Image hoveredImage;
    private bool pressed;
    private bool hovered;

    /// <summary>
    /// Hidden with new, so the base picture box never paints this image itself; only OnPaint draws
    /// it.
    /// </summary>
    public new Image BackgroundImage
    {
      get { return this.backgroundImage; }
      set { this.backgroundImage = value; }
    }

    public Image PressedImage
    {
      get { return this.pressedImage; }
      set { this.pressedImage = value; }
    }

    public Image HoveredImage
    {
      get { return this.hoveredImage; }
      set { this.hoveredImage = value; }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      this.pressed = true;
      Invalidate();
      base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      this.pressed = false;
      Invalidate();
      base.OnMouseUp(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
      this.hovered = true;
      Invalidate();
      base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      this.hovered = false;
      Invalidate();
      base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Bitmap img = null;
      if (this.pressed && this.pressedImage != null)
      {
        img = new Bitmap(this.pressedImage);
      }
      else if (this.hovered && this.hoveredImage != null)
      {
        img = new Bitmap(this.hoveredImage);
      }
      else if (this.backgroundImage != null)
      {
        img = new Bitmap(this.backgroundImage);
      }

      if (img != null)
      {
        // Copies a client-sized source rectangle at pixel scale, so a larger image is cropped
        // rather than shrunk.
        e.Graphics.DrawImage(img, 0, 0, ClientRectangle, GraphicsUnit.Pixel);
        img.Dispose();
      }

      if (Text.Length > 0)
      {
        SizeF size = e.Graphics.MeasureString(Text, Font);

        using (SolidBrush brush = new SolidBrush(ForeColor))
        {
          // Centres the text, e.g. a 100x30 button with 60x14 text starts drawing at (20, 8).
          e.Graphics.DrawString(Text, Font
            , brush
            , (ClientSize.Width - size.Width) / 2f
            , (ClientSize.Height - size.Height) / 2f
            );
        }
      }
      // Called last so Paint event handlers draw over the image and text.
      base.OnPaint(e);
    }
  }
}
