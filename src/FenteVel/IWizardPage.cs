/*
 * Defines what a wizard page provides: the panel holding its controls, and callbacks for each
 * wizard navigation button.
 */
using System.Windows.Forms;

namespace FenteVel
{
    public interface IWizardPage
    {
        Panel MainPanel { get; }

        void OnVisible();

        bool OnNext();

        bool OnBack();

        bool OnCancel();

        string OnHelp();
    }
}
