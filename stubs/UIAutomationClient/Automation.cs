/*
 * Stand-in for UIAutomationClient (System.Windows.Automation), which Mono lacks. It answers the
 * members Jev.Observe calls from the Windows Forms controls of this process's windows: a control's
 * text is its Name, its screen rectangle its bounds, and its class gives the control type. A window
 * of another process has no control here, so it shows no text and no children.
 */
using WinForms = System.Windows.Forms;

namespace System.Windows.Automation;

public sealed class ElementNotAvailableException : Exception { }

/// <summary>A control type, compared by reference like the real ones.</summary>
public sealed class ControlType
{
    public static readonly ControlType Button = new("Button"), Hyperlink = new("Hyperlink"), Edit = new("Edit"), ComboBox = new("ComboBox"), CheckBox = new("CheckBox"), RadioButton = new("RadioButton"),
        TabItem = new("TabItem"), MenuItem = new("MenuItem"), ListItem = new("ListItem"), TreeItem = new("TreeItem"), Text = new("Text"), Window = new("Window"), Pane = new("Pane");
    private ControlType(string name) => ProgrammaticName = "ControlType." + name;
    public string ProgrammaticName { get; }
}

/// <summary>One control; Current reads its live properties, as the real cached-free Current does.</summary>
public sealed class AutomationElement
{
    internal readonly WinForms.Control? Control;
    private AutomationElement(WinForms.Control? control) => Control = control;
    public static AutomationElement FromHandle(nint handle) => new(WinForms.Control.FromHandle(handle));
    internal static AutomationElement? Of(WinForms.Control? control) => control is null ? null : new(control);
    public AutomationElement Current => Control is { IsDisposed: false } ? this : throw new ElementNotAvailableException();
    public string Name => Control?.Text ?? "";
    public Rect BoundingRectangle { get { var r = Control is null ? Drawing.Rectangle.Empty : Control.Parent?.RectangleToScreen(Control.Bounds) ?? Control.Bounds; return new(r.X, r.Y, r.Width, r.Height); } }
    public bool IsOffscreen => Control is not { Visible: true };
    public bool IsPassword => Control is WinForms.TextBox { UseSystemPasswordChar: true } or WinForms.TextBox { PasswordChar: not '\0' };
    public bool IsEnabled => Control?.Enabled ?? false;
    public ControlType ControlType => Control switch
    {
        WinForms.CheckBox => ControlType.CheckBox, WinForms.RadioButton => ControlType.RadioButton, WinForms.Button => ControlType.Button,
        WinForms.LinkLabel => ControlType.Hyperlink, WinForms.TextBoxBase => ControlType.Edit, WinForms.ComboBox => ControlType.ComboBox,
        WinForms.TabPage => ControlType.TabItem, WinForms.Label => ControlType.Text, WinForms.Form => ControlType.Window, _ => ControlType.Pane
    };
}

/// <summary>Walks child controls in the order of their parent's Controls collection.</summary>
public sealed class TreeWalker
{
    public static readonly TreeWalker ControlViewWalker = new();
    public AutomationElement? GetFirstChild(AutomationElement e) => AutomationElement.Of(e.Control is { Controls.Count: > 0 } c ? c.Controls[0] : null);
    public AutomationElement? GetNextSibling(AutomationElement e)
    {
        var siblings = e.Control?.Parent?.Controls; var i = siblings?.IndexOf(e.Control!) ?? -1;
        return AutomationElement.Of(i >= 0 && i + 1 < siblings!.Count ? siblings[i + 1] : null);
    }
}
