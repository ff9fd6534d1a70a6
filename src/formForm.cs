/*
 * A choice dialog: the change, delete, encrypt and send buttons each set their own public flag and
 * close the form, so code that shows it reads the flags to learn which was chosen. The two link
 * labels start whatever targets are stored in gsMoreInfoURL and gsExtraLinkURL and show a message
 * box if starting one throws. BoolParser turns text such as " Yes " or "t" into true, and null or
 * anything else into false.
 */
using System.Diagnostics;
using System.Windows.Forms;

using System;

namespace EmailSentry
{
    public partial class formForm : Form
    {
        internal Button buttonSend;
        internal Button buttonDelete;
        internal ProgressBar progressbarPB;
        internal Label labelTitle;
        internal Button buttonChange;
        public LinkLabel linklabelMoreInformation;
        public RichTextBox richtextboxTB;
        public LinkLabel linklabelExtra;
        public TextBox textboxVersion;
        public PictureBox pictureboxLogo;
        internal Button buttonEncrypt;
        internal Button buttonTurnOff;

        /// <summary>
        /// All flags start false and only the matching button handler sets one; they are public so
        /// code outside the form can read them.
        /// </summary>
        public bool gbChange = false;
        public bool gbDelete = false;
        public bool gbEncrypt = false;
        public bool gbSend = false;
        public bool gbTurnOff = false;

        /// <summary>
        /// Both start empty and are passed to Process.Start unchanged, so they must be assigned
        /// before a link is clicked.
        /// </summary>
        public string gsMoreInfoURL = "";
        public string gsExtraLinkURL = "";

        public formForm()
        {
            InitializeComponent();
            StartPosition = FormStartPosition.CenterParent;
        }

        private void buttonChange_Click(object sender, EventArgs e)
        {
            gbChange = true;
            Close();
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            gbDelete = true;
            Close();
        }

        private void buttonEncrypt_Click(object sender, EventArgs e)
        {
            gbEncrypt = true;   // Not used here but in EmailSentry
            Close();
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            gbSend = true;
            Close();
        }

        private void progressbarPB_Click(object sender, EventArgs e)
        {
        }

        private void TextBox1_TextChanged(object sender, EventArgs e)
        {
        }

        private void More_Information_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try {
                linklabelMoreInformation.LinkVisited = true;
                // Any exception from Process.Start, for example with an empty target, is caught
                // and reported instead of leaving the click handler.
                Process.Start(gsMoreInfoURL);
            }
            catch(Exception) {
                MessageBox.Show("More Information not available");
            }
        }

        private void Extra_Link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try {
                linklabelExtra.LinkVisited = true;
                Process.Start(gsExtraLinkURL);
            } catch(Exception) {
                MessageBox.Show("Extra Link not available");
            }
        }

        private void Form_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Unlike the other button handlers, this one only sets its flag and does not call Close.
        /// </summary>
        private void buttonTurnOff_Click(object sender, EventArgs e)
        {
            gbTurnOff = true;
        }
    }

    // This is needed to parse a bool value from text

    public static class BoolParser
    {
        // aliases for IsTrue
        public static bool GetValue(string value) { return IsTrue(value); }
        public static bool IsFalse(string value) { return !IsTrue(value); }
        /// <summary>
        /// Example: " YES " is trimmed and lowercased to "yes" and returns true; "no", "2" and ""
        /// all return false.
        /// </summary>
        public static bool IsTrue(string value)
        {
            try {
                if (value == null) {
                    return false;
                }

                // clean up the input a bit
                value = value.Trim();
                value = value.ToLower();

                // these are the common ways that people might indicate a true value in XML
                if (value == "true") { return true; }
                if (value == "t") { return true; }
                if (value == "1") { return true; }
                if (value == "yes") { return true; }
                if (value == "y") { return true; }
                return false;

            } catch {
                // Any exception during the checks yields false, so callers never need their own
                // try block.
                return false;
            }
        }
    }
}
