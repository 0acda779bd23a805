namespace cSharpSpectrum
{
    partial class frmKeyboard
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmKeyboard));
            this.label1 = new System.Windows.Forms.Label();
            this.panCapsShift = new System.Windows.Forms.Panel();
            this.panSymbolShift = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(349, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(238, 19);
            this.label1.TabIndex = 1;
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panCapsShift
            // 
            this.panCapsShift.BackColor = System.Drawing.Color.Transparent;
            this.panCapsShift.Location = new System.Drawing.Point(34, 306);
            this.panCapsShift.Name = "panCapsShift";
            this.panCapsShift.Size = new System.Drawing.Size(66, 36);
            this.panCapsShift.TabIndex = 2;
            this.panCapsShift.Visible = false;
            this.panCapsShift.MouseClick += new System.Windows.Forms.MouseEventHandler(this.panCapsShift_MouseClick);
            // 
            // panSymbolShift
            // 
            this.panSymbolShift.BackColor = System.Drawing.Color.Transparent;
            this.panSymbolShift.Location = new System.Drawing.Point(579, 306);
            this.panSymbolShift.Name = "panSymbolShift";
            this.panSymbolShift.Size = new System.Drawing.Size(53, 36);
            this.panSymbolShift.TabIndex = 3;
            this.panSymbolShift.Visible = false;
            this.panSymbolShift.MouseClick += new System.Windows.Forms.MouseEventHandler(this.panSymbolShift_MouseClick);
            // 
            // frmKeyboard
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(750, 381);
            this.Controls.Add(this.panSymbolShift);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panCapsShift);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "frmKeyboard";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Keyboard";
            this.Load += new System.EventHandler(this.frmKeyboard_Load);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.frmKeyboard_MouseUp);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.frmKeyboard_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmKeyboard_MouseDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.frmKeyboard_KeyUp);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmKeyboard_FormClosing);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.frmKeyboard_MouseMove);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmKeyboard_KeyDown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panCapsShift;
        private System.Windows.Forms.Panel panSymbolShift;
    }
}
