/*
 * Lays out twelve buttons from one key array, row by row in a three-column grid, sizes the control
 * to fit that grid exactly, and sends each button's click to one of the three events by the key
 * string it captured.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Controls;

/// <summary>
/// On-screen keypad: digits 0-9 raise OnKey with the digit, "←" raises OnBack and "C" raises
/// OnClear. Its buttons never take the focus, so the text box the user was typing in stays active.
/// </summary>
public class NumPadControl : UserControl
{
    private const int ButtonWidth = 64;
    private const int ButtonHeight = 64;
    private const int GapX = 8;
    private const int GapY = 7;

    public event EventHandler<string> OnKey;
    public event EventHandler OnBack;
    public event EventHandler OnClear;

    public NumPadControl()
    {
        string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "←" };

        SuspendLayout();
        // Index i gives column i % 3 and row i / 3, so "0" at index 10 lands at column 1, row 3,
        // which is x = 72, y = 213.
        for (int i = 0; i < keys.Length; i++)
        {
            // Declared inside the loop so each click handler keeps its own key instead of the
            // shared loop index.
            string key = keys[i];
            var button = new NumPadButton()
            {
                Text = key,
                Font = new Font("Arial", 20F),
                Location = new Point(i % 3 * (ButtonWidth + GapX), i / 3 * (ButtonHeight + GapY)),
                Size = new Size(ButtonWidth, ButtonHeight),
                TabStop = false,
                UseVisualStyleBackColor = true
            };
            button.Click += (sender, e) =>
            {
                if (key == "←")
                    OnBack?.Invoke(this, EventArgs.Empty);
                else if (key == "C")
                    OnClear?.Invoke(this, EventArgs.Empty);
                else
                    OnKey?.Invoke(this, key);
            };
            Controls.Add(button);
        }

        // 208 by 277: three buttons and two gaps across, four buttons and three gaps down, with no
        // trailing gap.
        Size = new Size(3 * ButtonWidth + 2 * GapX, 4 * ButtonHeight + 3 * GapY);
        ResumeLayout(false);
    }

    private class NumPadButton : Button
    {
        public NumPadButton()
        {
            SetStyle(ControlStyles.Selectable, false);
        }
    }
}
