/*
 * An empty Windows Forms window that only sets its caption.
 */
namespace VerbaPadServiceConfig
{
    using System.Windows.Forms;

    public class frmTestes : Form
    {
        public frmTestes()
        {
            this.Text = "Testes";
        }
    }
}
