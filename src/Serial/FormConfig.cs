using System.Drawing;
using System.Windows.Forms;

namespace BelnoRel.Serial
{
    /// <summary>
    /// Settings dialog: a PropertyGrid that fills the form and edits pg.SelectedObject in place.
    /// </summary>
    public class FormConfig : Form
    {
        public PropertyGrid pg;

        public FormConfig()
        {
            pg = new PropertyGrid();
            pg.Dock = DockStyle.Fill;
            Controls.Add(pg);
            ClientSize = new Size(400, 480);
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
