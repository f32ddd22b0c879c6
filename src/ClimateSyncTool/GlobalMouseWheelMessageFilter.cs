/*
 * Stops mouse-wheel messages from changing combo boxes, up-down fields, track bars and date
 * pickers, and scrolls their nearest scrollable ancestor instead. It walks up from the window the
 * message targets to find such a control. It then forwards the original wParam and lParam with
 * user32 SendMessage.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClimateSyncTool;

internal sealed class GlobalMouseWheelMessageFilter : IMessageFilter
{
    private const int WM_MOUSEWHEEL = 0x020A;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Returning true consumes the message, so the value control never sees it. This happens even
    /// when no scrollable parent is found or its handle isn't created yet, and then the wheel is
    /// simply dropped.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_MOUSEWHEEL)
        {
            return false;
        }

        var hoveredControl = Control.FromHandle(m.HWnd);
        if (hoveredControl is null)
        {
            return false;
        }

        var wheelValueControl = FindWheelValueControl(hoveredControl);
        if (wheelValueControl is null)
        {
            return false;
        }

        var scrollableParent = FindScrollableParent(wheelValueControl);
        if (scrollableParent is not null && scrollableParent.IsHandleCreated)
        {
            try
            {
                _ = SendMessage(scrollableParent.Handle, WM_MOUSEWHEEL, m.WParam, m.LParam);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return false; // no user32 (Mono): the wheel takes its plain path
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the control itself first and then each ancestor, so a message sent to a child window
    /// inside an up-down control still matches.
    /// </summary>
    private static Control? FindWheelValueControl(Control control)
    {
        for (var current = control; current is not null; current = current.Parent)
        {
            if (IsWheelValueControl(current))
            {
                return current;
            }
        }

        return null;
    }

    private static bool IsWheelValueControl(Control control)
    {
        return control is ComboBox
            || control is UpDownBase
            || control is TrackBar
            || control is DateTimePicker
            || control is DomainUpDown;
    }

    /// <summary>
    /// The search starts at the parent, so the value control itself is never returned. FindForm is
    /// the fallback when no ancestor is a ScrollableControl, and it may be null.
    /// </summary>
    private static ScrollableControl? FindScrollableParent(Control control)
    {
        for (var current = control.Parent; current is not null; current = current.Parent)
        {
            if (current is ScrollableControl scrollable)
            {
                return scrollable;
            }
        }

        return control.FindForm();
    }
}
