using System;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Radio button drawn in Spirit's style: UserPaint, OnPaint -> SpiritBoxPaint.Draw (RoundButton.cs).
    public class SpiritRadioButton : RadioButton
    {
        private bool _hover;

        public SpiritRadioButton()
        {
            // All drawing happens in OnPaint and is double-buffered; ResizeRedraw repaints the
            // whole control on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // base.OnPaint is never called, so only SpiritBoxPaint draws; the focus cue shows only
            // while focused with keyboard cues on.
            SpiritBoxPaint.Draw(e.Graphics, this, Checked, _hover, Focused && ShowFocusCues);
        }
    }
}
