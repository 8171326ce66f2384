using System.Drawing;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms;

/// <summary>
/// Common base of the tray app's popups, a plain class so the designer can open the forms built
/// on it. The designers were laid out with Segoe UI 9 (AutoScaleDimensions 7x15), while a net48
/// form's default font is smaller, so AutoScaleMode.Font would shrink every control and cut off
/// button captions. Setting that font before InitializeComponent keeps the designed sizes.
/// </summary>
public class BaseForm : Form
{
    public BaseForm()
    {
        Font = new Font("Segoe UI", 9F);
    }
}
