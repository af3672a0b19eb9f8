using System.Windows.Forms;

namespace FenteVel
{
    /// <summary>
    /// Placeholder until this page's issue is done.
    /// </summary>
    public class DfuFileSelectionPage : Form, IWizardPage
    {
        private MainForm owner;
        private Panel panel1 = new Panel();

        public DfuFileSelectionPage(MainForm parent)
        {
            owner = parent;
        }

        public Panel MainPanel
        {
            get { return panel1; }
        }

        public void OnVisible()
        {
        }

        public bool OnNext()
        {
            return false;
        }

        public bool OnBack()
        {
            return true;
        }

        public bool OnCancel()
        {
            return true;
        }

        public string OnHelp()
        {
            return null;
        }
    }
}
