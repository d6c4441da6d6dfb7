/*
 * Replaces the standard progress bar painting with a system-styled track and an inset fill in a
 * fixed colour.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ApplicationUpdater
{
  public class CustomProgressBar : ProgressBar
  {
    public CustomProgressBar()
    {
      this.SetStyle(ControlStyles.UserPaint, true);
      this.SetStyle(ControlStyles.DoubleBuffer, true);
      this.brush =
      new SolidBrush(ColorTranslator.FromHtml("#FE7205"));
    }
    private SolidBrush brush;

    protected override void OnPaint(PaintEventArgs e)
    {
      Rectangle r = ClientRectangle;
      // Fill width is the Value/Maximum share of the width less a 2-pixel margin on each side,
      // e.g. 204 wide at 50 of 100 gives 98.
      r.Width = (int)(r.Width * ((double)Value / Maximum)) - 4;
      if (ProgressBarRenderer.IsSupported)
        ProgressBarRenderer.DrawHorizontalBar(e.Graphics, ClientRectangle);
      r.Height = r.Height - 4;

      e.Graphics.FillRectangle(brush, 2, 2, r.Width, r.Height);
    }
  }


}
