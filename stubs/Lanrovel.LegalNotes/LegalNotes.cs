// Stand-in for the vendor's legal-notes library (Lanrovel.Engineering.*, not served here): the product customization
// and a plain WinForms dialog showing the legal notes for it.
using System.Windows.Forms;

namespace Lanrovel.Engineering.Customization.Lanrovel
{
    /// <summary>
    /// Names the product the legal notes are shown for.
    /// </summary>
    public class Customization
    {
        public Customization(string productName)
        {
            ProductName = productName;
        }

        public string ProductName { get; }
    }
}

namespace Lanrovel.Engineering.LegalNotes
{
    using Lanrovel.Engineering.Customization.Lanrovel;

    /// <summary>
    /// Dialog with the legal notes of the customized product and its publisher.
    /// </summary>
    public class LegalNotesForm : Form
    {
        public LegalNotesForm(Customization customization, string publisher)
        {
            Text = "Legal notes - " + customization.ProductName;
            Width = 480;
            Height = 240;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                Text = $"{customization.ProductName}\r\n\r\nPublished by {publisher}. All rights reserved."
            });
        }
    }
}
