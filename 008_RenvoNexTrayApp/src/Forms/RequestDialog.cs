using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms;

/// <summary>
/// Modeless prompt for the service's "yesno", "message" and "pin" requests. Each button sends the
/// matching tray/complete… command; a PIN the service refuses leaves the dialog open with the
/// service's error shown.
/// </summary>
public class RequestDialog : BaseForm
{
    /// <summary>
    /// The open dialogs of every service. Each is keyed by its service, type and id, so services
    /// with different sessions do not close each other's prompts.
    /// </summary>
    private static readonly List<RequestDialog> dialogs = new List<RequestDialog>();

    private readonly FiscalCoreWrapper fiscalCoreWrapper;
    private readonly TextBox txtPin;

    private RequestDialog(FiscalCoreWrapper wrapper, string type, string id, string message)
    {
        fiscalCoreWrapper = wrapper;
        Type = type;
        Id = id;

        Text = type == "pin" ? "Авторизация" : "Внимание";
        Font = new Font("Arial", 14F);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ControlBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;

        var label = new Label()
        {
            Text = message,
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Location = new Point(15, 15)
        };
        Controls.Add(label);
        Size labelSize = label.GetPreferredSize(new Size(500, 0));
        int top = label.Top + labelSize.Height + 15;

        if (type == "pin")
        {
            txtPin = new TextBox()
            {
                UseSystemPasswordChar = true,
                Location = new Point(15, top),
                Width = 250
            };
            Controls.Add(txtPin);
            top += txtPin.Height + 15;
        }

        var buttons = new List<Button>();
        switch (type)
        {
            case "yesno":
                buttons.Add(CreateButton("Да", () => SendResult("tray/completeYesNoRequest/", new JObject() { ["result"] = true })));
                buttons.Add(CreateButton("Нет", () => SendResult("tray/completeYesNoRequest/", new JObject() { ["result"] = false })));
                break;
            case "pin":
                buttons.Add(CreateButton("ОК", () => SendResult("tray/completePinRequest/", new JObject() { ["pin"] = txtPin.Text })));
                // An empty PIN completes the request without a user.
                buttons.Add(CreateButton("Отмена", () => SendResult("tray/completePinRequest/", new JObject() { ["pin"] = string.Empty })));
                break;
            default:
                buttons.Add(CreateButton("ОК", () => SendResult("tray/completeMessagePopup/", new JObject())));
                break;
        }

        int width = Math.Max(300, Math.Max(labelSize.Width, buttons.Count * 135 - 15) + 30);
        for (int i = 0; i < buttons.Count; i++)
        {
            // Right-aligned in one row, first button leftmost.
            buttons[i].Location = new Point(width - (buttons.Count - i) * 135, top);
            Controls.Add(buttons[i]);
        }

        AcceptButton = buttons[0];
        ClientSize = new Size(width, top + buttons[0].Height + 15);
    }

    public string Type { get; }

    public string Id { get; }

    private Button CreateButton(string text, Func<Task> onClick)
    {
        var button = new Button()
        {
            Text = text,
            Size = new Size(120, 40),
            UseVisualStyleBackColor = true
        };
        button.Click += async (object sender, EventArgs e) => await onClick();
        return button;
    }

    /// <summary>
    /// On success the dialog is only hidden: it stays listed until the service drops the id, so a
    /// poll read before the answer arrived does not open it again.
    /// </summary>
    private async Task SendResult(string command, JObject request)
    {
        request["id"] = Id;
        // MakeRequest enables the form again when it finishes.
        Enabled = false;
        if (await fiscalCoreWrapper.MakeRequest(this, command, request) != null)
        {
            Hide();
        }
    }

    /// <summary>
    /// Opens a dialog for each listed request of this service that has none, and closes this
    /// service's dialogs whose request is gone (answered, timed out or aborted).
    /// </summary>
    public static void Sync(FiscalCoreWrapper wrapper, JObject[] requests)
    {
        foreach (JObject request in requests)
        {
            string type = request.Value<string>("type");
            string id = request.Value<string>("id");
            if (!dialogs.Any(d => d.fiscalCoreWrapper == wrapper && d.Type == type && d.Id == id))
            {
                var dialog = new RequestDialog(wrapper, type, id, request.Value<string>("message"));
                dialogs.Add(dialog);
                dialog.Show();
            }
        }

        foreach (RequestDialog dialog in dialogs.Where(d => d.fiscalCoreWrapper == wrapper
                     && !requests.Any(r => r.Value<string>("type") == d.Type && r.Value<string>("id") == d.Id)).ToList())
        {
            dialogs.Remove(dialog);
            dialog.Close();
        }
    }
}
