// Stand-in for DevExpress's XtraEditors.Controls (editor buttons, their event and the editors'
// option types), written for this project from the calls in src/: plain classes, no vendor code.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines
    {
        Ellipsis,
        Combo
    }

    public enum EditValueChangedFiringMode
    {
        Default,
        Buffered
    }

    public class EditorButton
    {
        public EditorButton()
            : this(ButtonPredefines.Ellipsis)
        {
        }

        public EditorButton(ButtonPredefines kind)
        {
            Kind = kind;
        }

        public ButtonPredefines Kind { get; }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button)
        {
            Button = button;
        }

        public EditorButton Button { get; }
    }

    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    /// <summary>Colours of an editor's look; kept and ignored, the WinForms control draws itself.</summary>
    public class AppearanceObject
    {
        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public Color ForeColor { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
    }

    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
        public bool UseForeColor { get; set; }
    }

    public class MaskProperties
    {
        public string EditMask { get; set; }
    }

    public class EditorButtonCollection : List<EditorButton>
    {
    }
}
