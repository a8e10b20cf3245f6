namespace TextBits
{
    partial class frmMain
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
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.btnSave = new System.Windows.Forms.ToolStripButton();
            this.btnCheckUpdates = new System.Windows.Forms.ToolStripButton();
            this.lblVersion = new System.Windows.Forms.ToolStripLabel();
            this.dgvBits = new System.Windows.Forms.DataGridView();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvBits)).BeginInit();
            this.SuspendLayout();
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnSave,
            this.btnCheckUpdates,
            this.lblVersion});
            this.toolStrip1.Name = "toolStrip1";
            this.btnSave.Name = "btnSave";
            this.btnSave.Text = "Save";
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            this.btnCheckUpdates.Name = "btnCheckUpdates";
            this.btnCheckUpdates.Text = "Check for updates";
            this.btnCheckUpdates.Click += new System.EventHandler(this.btnCheckUpdates_Click);
            this.lblVersion.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.lblVersion.Name = "lblVersion";
            this.dgvBits.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvBits.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvBits.Name = "dgvBits";
            this.ClientSize = new System.Drawing.Size(640, 400);
            this.Controls.Add(this.dgvBits);
            this.Controls.Add(this.toolStrip1);
            this.Name = "frmMain";
            this.Text = "Important Text Bits";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvBits)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        internal System.Windows.Forms.ToolStripButton btnSave;
        internal System.Windows.Forms.ToolStripButton btnCheckUpdates;
        private System.Windows.Forms.ToolStripLabel lblVersion;
        internal System.Windows.Forms.DataGridView dgvBits;
    }
}
