/*
 * Replaces the standard Button rendering with a custom painted one, in either a filled mode (one
 * of two color pairs chosen by IsRedButton, bold white text) or a link mode (white background,
 * regular text in linkColor). The property setters and the hover, focus and enabled handlers all
 * route through SetNormalColor or SetLinkColor. Those set BackColor, Font and Cursor and then
 * invalidate, and OnPaint draws from those values plus the focus flag.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Drawing;

namespace SelvoNia.Controls
{
    public class HPButton : System.Windows.Forms.Button
    {
        private Color hpBlueNormal = ColorTranslator.FromHtml("#0096D6");
        private Color hpBlueHiLite = ColorTranslator.FromHtml("#006699");
        private Color hpRedNormal = ColorTranslator.FromHtml("#FFD7410B");
        private Color hpRedHiLite = ColorTranslator.FromHtml("#C1401A");
        private Color linkColor = ColorTranslator.FromHtml("#007DBA");
        private Font normalFont = new Font(new FontFamily("Arial"), 9.75F, FontStyle.Bold);
        private Font linkFont = new Font(new FontFamily("Arial"), 9.75F, FontStyle.Regular);
        private bool _IsRedButton;
        private bool _IsLinkButton;
        /// <summary>
        /// Set on focus only while the button is enabled, and cleared on losing focus; DrawButton
        /// reads it to decide whether to add the dotted border.
        /// </summary>
        private bool _gotFocus;
        public bool IsRedButton
        {
            get
            {
                return _IsRedButton;
            }
            set
            {
                // Re-applies the current mode at once, so the new color shows without waiting for
                // a hover or an enabled change.
                _IsRedButton = value;
                if (_IsLinkButton)
                    SetLinkColor();
                else
                    SetNormalColor();
            }
        }
        public bool IsLinkButton
        {
            get
            {
                return _IsLinkButton;
            }
            set
            {
                _IsLinkButton = value;
                if (value)
                    SetLinkColor();
                else
                    SetNormalColor();
            }
        }

        private void SetLinkColor()
        {
            this.Font = linkFont;
            this.BackColor = Color.White;
            this.Cursor = Cursors.Hand;
            this.Invalidate();
        }
        public HPButton()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.MouseEnter += new System.EventHandler(this.HPButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.HPButton_MouseLeave);
            this.GotFocus += new System.EventHandler(this.HPButton_GotFocus);
            this.LostFocus += new EventHandler(this.HPButton_LostFocus);
            this.EnabledChanged += new EventHandler(this.HPButton_EnabledChanged);

            SetNormalColor();

            this.Font = normalFont;
        }

        private void HPButton_GotFocus(object sender, EventArgs e)
        {
            if (this.Enabled)
                _gotFocus = true;
        }
        private void HPButton_LostFocus(object sender, EventArgs e)
        {
            _gotFocus = false;
        }
        private void HPButton_EnabledChanged(object sender, EventArgs e)
        {
            if (IsLinkButton)
                SetLinkColor();
            else
                SetNormalColor();
            
        }
        /// <summary>
        /// The base paint is not called, so the default button look is never drawn; DrawButton
        /// paints the whole client area itself.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            this.SuspendLayout();
            Graphics g = pe.Graphics;
            DrawButton(g); //normal
            this.ResumeLayout();

        }

        private void DrawButton(System.Drawing.Graphics g)
        {

            // Worked case for a 100 by 30 button: shadowSize is 6, and the two fills cover
            // (0,0)-(94,24) and (6,6)-(100,30). That leaves 6 pixel notches at the top right and
            // bottom left, which the 12 pixel ellipses at (88,0) and (0,18) then round off.
            int shadowSize = this.Height / 5;
            g.Clear(Color.White);
            // draw button
            SolidBrush buttonBrush = new SolidBrush(this.BackColor);
            g.FillRectangle(buttonBrush, 0, 0, this.Width - shadowSize, this.Height - shadowSize);
            g.FillRectangle(buttonBrush, shadowSize, shadowSize, this.Width - shadowSize, this.Height - shadowSize);
            
            // draw focus
            if (_gotFocus)
            {
                // Create rectangle for border.
                Rectangle borderRect = new Rectangle(new Point(0, 0), new Size(this.Width, this.Height));
                // Drawn before the corner ellipses, which can paint over the border where they
                // overlap it.
                ControlPaint.DrawBorder(g, borderRect, Color.Black, ButtonBorderStyle.Dotted); 
            }
            // round corner
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(buttonBrush, this.Width - shadowSize*2, 0, shadowSize*2, shadowSize*2);
            g.FillEllipse(buttonBrush, 0, this.Height - shadowSize * 2, shadowSize*2, shadowSize*2);
            buttonBrush.Dispose();

            // draw text
            SolidBrush textBrush = IsLinkButton ? new SolidBrush(linkColor) : new SolidBrush(Color.White);
            SizeF textSize = g.MeasureString(this.Text, this.Font);
            g.DrawString(this.Text, this.Font, textBrush, this.Width / 2 - textSize.Width / 2,//x
                this.Height / 2 - textSize.Height / 2);
            textBrush.Dispose();

        }

        /// <summary>
        /// Hover darkens only a filled button, and a link button stays white; nothing changes while
        /// the button is disabled.
        /// </summary>
        private void HPButton_MouseEnter(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                if (IsLinkButton)
                    this.BackColor = Color.White;
                else
                    this.BackColor = _IsRedButton ? hpRedHiLite : hpBlueHiLite;
                this.Invalidate();
            }

        }

        private void SetNormalColor()
        {
            // Clears the link flag, so any call here leaves the button in filled mode.
            _IsLinkButton = false;
            this.Font = normalFont;
            if (this.Enabled)
            {
                this.BackColor = _IsRedButton ? hpRedNormal : hpBlueNormal;
                this.Cursor = System.Windows.Forms.Cursors.Hand;
            }
            else
            {
                // Disabled filled buttons turn gray with the default cursor. SetLinkColor has no
                // such branch, so a disabled link button keeps its white look and hand cursor.
                this.BackColor = Color.Gray;
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
                
            this.Invalidate();
        }
        private void HPButton_MouseLeave(object sender, EventArgs e)
        {
            if (IsLinkButton)
                SetLinkColor();
            else
                SetNormalColor();
        }

    }
}
