/*
 * Window shown during setup; its embedded browser navigates to one fixed web page when the form
 * loads.
 */
using System;
using System.Windows.Forms;

namespace SetupDemon
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            webBrowser1.Navigate("http://www.sample-site.example");
        }
    }
}
