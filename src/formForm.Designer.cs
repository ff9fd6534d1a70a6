using System.Windows.Forms;

namespace EmailSentry
{
    partial class formForm : Form
    {
        //This form is used to create the interface to the customer

        // The components variable is needed

        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formForm));
        this.buttonSend = new System.Windows.Forms.Button();
        this.buttonDelete = new System.Windows.Forms.Button();
        this.progressbarPB = new System.Windows.Forms.ProgressBar();
        this.labelTitle = new System.Windows.Forms.Label();
        this.buttonChange = new System.Windows.Forms.Button();
        this.linklabelMoreInformation = new System.Windows.Forms.LinkLabel();
        this.richtextboxTB = new System.Windows.Forms.RichTextBox();
        this.linklabelExtra = new System.Windows.Forms.LinkLabel();
        this.textboxVersion = new System.Windows.Forms.TextBox();
        this.pictureboxLogo = new System.Windows.Forms.PictureBox();
        this.buttonEncrypt = new System.Windows.Forms.Button();
        this.buttonTurnOff = new System.Windows.Forms.Button();
        ((System.ComponentModel.ISupportInitialize)(this.pictureboxLogo)).BeginInit();
        this.SuspendLayout();
        // 
        // buttonSend
        // 
        this.buttonSend.DialogResult = System.Windows.Forms.DialogResult.Ignore;
        this.buttonSend.Location = new System.Drawing.Point(24, 308);
        this.buttonSend.Margin = new System.Windows.Forms.Padding(6);
        this.buttonSend.Name = "buttonSend";
        this.buttonSend.Size = new System.Drawing.Size(608, 44);
        this.buttonSend.TabIndex = 10;
        this.buttonSend.Text = "&Send This Email Anyway";
        this.buttonSend.UseVisualStyleBackColor = true;
        this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
        // 
        // buttonDelete
        // 
        this.buttonDelete.DialogResult = System.Windows.Forms.DialogResult.Abort;
        this.buttonDelete.Location = new System.Drawing.Point(24, 196);
        this.buttonDelete.Margin = new System.Windows.Forms.Padding(6);
        this.buttonDelete.Name = "buttonDelete";
        this.buttonDelete.Size = new System.Drawing.Size(608, 44);
        this.buttonDelete.TabIndex = 9;
        this.buttonDelete.Text = "&Delete This Email";
        this.buttonDelete.UseVisualStyleBackColor = true;
        this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
        // 
        // progressbarPB
        // 
        this.progressbarPB.Location = new System.Drawing.Point(24, 413);
        this.progressbarPB.Margin = new System.Windows.Forms.Padding(6);
        this.progressbarPB.Name = "progressbarPB";
        this.progressbarPB.Size = new System.Drawing.Size(608, 29);
        this.progressbarPB.Step = 1;
        this.progressbarPB.TabIndex = 11;
        this.progressbarPB.Click += new System.EventHandler(this.progressbarPB_Click);
        // 
        // labelTitle
        // 
        this.labelTitle.Enabled = false;
        this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.labelTitle.Location = new System.Drawing.Point(15, 50);
        this.labelTitle.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
        this.labelTitle.Name = "labelTitle";
        this.labelTitle.Size = new System.Drawing.Size(611, 37);
        this.labelTitle.TabIndex = 7;
        this.labelTitle.Text = "Checking Recipient Security";
        this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // buttonChange
        // 
        this.buttonChange.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.buttonChange.Location = new System.Drawing.Point(24, 140);
        this.buttonChange.Margin = new System.Windows.Forms.Padding(6);
        this.buttonChange.Name = "buttonChange";
        this.buttonChange.Size = new System.Drawing.Size(608, 44);
        this.buttonChange.TabIndex = 8;
        this.buttonChange.Text = "&Change This Email";
        this.buttonChange.UseVisualStyleBackColor = true;
        this.buttonChange.Click += new System.EventHandler(this.buttonChange_Click);
        // 
        // linklabelMoreInformation
        // 
        this.linklabelMoreInformation.Location = new System.Drawing.Point(24, 383);
        this.linklabelMoreInformation.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
        this.linklabelMoreInformation.Name = "linklabelMoreInformation";
        this.linklabelMoreInformation.Size = new System.Drawing.Size(602, 25);
        this.linklabelMoreInformation.TabIndex = 13;
        this.linklabelMoreInformation.TabStop = true;
        this.linklabelMoreInformation.Text = "More Information";
        this.linklabelMoreInformation.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.linklabelMoreInformation.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.More_Information_LinkClicked);
        // 
        // richtextboxTB
        // 
        this.richtextboxTB.Location = new System.Drawing.Point(24, 454);
        this.richtextboxTB.Margin = new System.Windows.Forms.Padding(6);
        this.richtextboxTB.Name = "richtextboxTB";
        this.richtextboxTB.Size = new System.Drawing.Size(604, 246);
        this.richtextboxTB.TabIndex = 14;
        this.richtextboxTB.TabStop = false;
        this.richtextboxTB.Text = "Checking:";
        // 
        // linklabelExtra
        // 
        this.linklabelExtra.Enabled = false;
        this.linklabelExtra.Location = new System.Drawing.Point(24, 358);
        this.linklabelExtra.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
        this.linklabelExtra.Name = "linklabelExtra";
        this.linklabelExtra.Size = new System.Drawing.Size(608, 25);
        this.linklabelExtra.TabIndex = 15;
        this.linklabelExtra.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.linklabelExtra.Visible = false;
        this.linklabelExtra.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.Extra_Link_LinkClicked);
        // 
        // textboxVersion
        // 
        this.textboxVersion.BackColor = System.Drawing.SystemColors.Control;
        this.textboxVersion.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.textboxVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.textboxVersion.Location = new System.Drawing.Point(543, 703);
        this.textboxVersion.Margin = new System.Windows.Forms.Padding(6);
        this.textboxVersion.Name = "textboxVersion";
        this.textboxVersion.Size = new System.Drawing.Size(83, 22);
        this.textboxVersion.TabIndex = 16;
        this.textboxVersion.TabStop = false;
        this.textboxVersion.Text = "V00.00";
        this.textboxVersion.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        // 
        // pictureboxLogo
        // 
        this.pictureboxLogo.Image = ((System.Drawing.Image)(resources.GetObject("pictureboxLogo.Image")));
        this.pictureboxLogo.Location = new System.Drawing.Point(24, 23);
        this.pictureboxLogo.Margin = new System.Windows.Forms.Padding(6);
        this.pictureboxLogo.Name = "pictureboxLogo";
        this.pictureboxLogo.Size = new System.Drawing.Size(184, 106);
        this.pictureboxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        this.pictureboxLogo.TabIndex = 17;
        this.pictureboxLogo.TabStop = false;
        this.pictureboxLogo.Visible = false;
        // 
        // buttonEncrypt
        // 
        this.buttonEncrypt.DialogResult = System.Windows.Forms.DialogResult.Ignore;
        this.buttonEncrypt.Enabled = false;
        this.buttonEncrypt.Location = new System.Drawing.Point(24, 252);
        this.buttonEncrypt.Margin = new System.Windows.Forms.Padding(6);
        this.buttonEncrypt.Name = "buttonEncrypt";
        this.buttonEncrypt.Size = new System.Drawing.Size(608, 44);
        this.buttonEncrypt.TabIndex = 18;
        this.buttonEncrypt.Text = "&Encrypt This Email";
        this.buttonEncrypt.UseVisualStyleBackColor = true;
        this.buttonEncrypt.Visible = false;
        this.buttonEncrypt.Click += new System.EventHandler(this.buttonEncrypt_Click);
        // 
        // buttonTurnOff
        // 
        this.buttonTurnOff.Cursor = System.Windows.Forms.Cursors.Default;
        this.buttonTurnOff.DialogResult = System.Windows.Forms.DialogResult.Ignore;
        this.buttonTurnOff.Enabled = false;
        this.buttonTurnOff.Location = new System.Drawing.Point(24, 308);
        this.buttonTurnOff.Margin = new System.Windows.Forms.Padding(6);
        this.buttonTurnOff.Name = "buttonTurnOff";
        this.buttonTurnOff.Size = new System.Drawing.Size(608, 44);
        this.buttonTurnOff.TabIndex = 19;
        this.buttonTurnOff.Text = "&Turn Off EmailSentry (Send All Emails)";
        this.buttonTurnOff.UseVisualStyleBackColor = true;
        this.buttonTurnOff.Visible = false;
        this.buttonTurnOff.Click += new System.EventHandler(this.buttonTurnOff_Click);
        // 
        // formForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(656, 727);
        this.ControlBox = false;
        this.Controls.Add(this.buttonTurnOff);
        this.Controls.Add(this.buttonEncrypt);
        this.Controls.Add(this.pictureboxLogo);
        this.Controls.Add(this.textboxVersion);
        this.Controls.Add(this.linklabelExtra);
        this.Controls.Add(this.richtextboxTB);
        this.Controls.Add(this.linklabelMoreInformation);
        this.Controls.Add(this.buttonSend);
        this.Controls.Add(this.buttonDelete);
        this.Controls.Add(this.progressbarPB);
        this.Controls.Add(this.labelTitle);
        this.Controls.Add(this.buttonChange);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Margin = new System.Windows.Forms.Padding(6);
        this.Name = "formForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "EmailSentry";
        this.Load += new System.EventHandler(this.Form_Load);
        ((System.ComponentModel.ISupportInitialize)(this.pictureboxLogo)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    #endregion
    }
}
