/*
 * Defines a horizontal two-button toggle for choosing a module type. Clicking a button sets
 * SelectedIndex, which restyles both buttons and raises SelectionChanged. Its font and brushes
 * come from static members of LinuxWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MbgwConfigurator;

internal sealed class ModuleSelector : StackPanel
{
    private readonly Button[] buttons;
    private int selected;

    internal ModuleSelector()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        Margin = new Thickness(0, 10, 0, 12);
        buttons = [new() { Content = "MBGW15" }, new() { Content = "BCMBUS" }];
        for (int i = 0; i < buttons.Length; i++)
        {
            // The index is copied because the for-loop variable is shared across iterations;
            // without the copy, every handler would see the final value.
            int index = i;
            Button button = buttons[i];
            button.FontFamily = LinuxWindow.BrandFont;
            button.FontSize = 20;
            button.FontWeight = FontWeight.Bold;
            button.Padding = new Thickness(20, 9);
            button.MinWidth = 130;
            button.CornerRadius = new CornerRadius(6);
            button.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            button.Click += (_, _) => SelectedIndex = index;
            Children.Add(button);
        }
        // selected starts at 0, so the first button is highlighted and no event is raised.
        UpdateButtons();
    }

    public event EventHandler? SelectionChanged;

    public int SelectedIndex
    {
        get => selected;
        set
        {
            // Out-of-range values and the current value are ignored, so clicking the already
            // selected button raises nothing.
            if (value is < 0 or > 1 || value == selected) return;
            selected = value;
            UpdateButtons();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void UpdateButtons()
    {
        // The selected button gets a teal fill and border, while the other stays white with a
        // muted border.
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].Background = i == selected ? LinuxWindow.Teal : Brushes.White;
            buttons[i].Foreground = LinuxWindow.Ink;
            buttons[i].BorderBrush = i == selected ? LinuxWindow.Teal : LinuxWindow.Muted;
            buttons[i].BorderThickness = new Thickness(1);
        }
    }
}
