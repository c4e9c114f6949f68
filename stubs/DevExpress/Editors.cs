// Stand-in for DevExpress's XtraEditors (the editors of MonolitControl), written for this project
// from the calls in src/: each editor is a thin subclass of the WinForms control doing its work.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    /// <summary>An editor's Properties: what InitializeComponent sets; only the editors' own extras act.</summary>
    public class EditorProperties : ISupportInitialize
    {
        private EditorProperties vistaTimeProperties;

        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
        public AppearanceObject AppearanceReadOnly { get; } = new AppearanceObject();
        public EditValueChangedFiringMode EditValueChangedFiringMode { get; set; }
        public MaskProperties Mask { get; } = new MaskProperties();

        public EditorProperties VistaTimeProperties
        {
            get { return vistaTimeProperties ?? (vistaTimeProperties = new EditorProperties()); }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class ComboBoxProperties : EditorProperties
    {
        internal ComboBoxProperties(ComboBox owner)
        {
            Items = owner.Items;
        }

        public ComboBox.ObjectCollection Items { get; }
    }

    public class CheckEditProperties : EditorProperties
    {
        private readonly CheckBox owner;

        internal CheckEditProperties(CheckBox owner)
        {
            this.owner = owner;
        }

        public string Caption
        {
            get { return owner.Text; }
            set { owner.Text = value; }
        }
    }

    public class XtraUserControl : UserControl
    {
    }

    public class LabelControl : Label
    {
        public LabelControl()
        {
            AutoSize = true;
        }
    }

    public class SimpleButton : Button
    {
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>A progress bar that keeps filling while visible: Mono draws no Marquee style, so a timer moves it.</summary>
    public class MarqueeProgressBarControl : ProgressBar
    {
        private readonly Timer timer = new Timer { Interval = 100 };

        public MarqueeProgressBarControl()
        {
            timer.Tick += (sender, e) => Value = (Value + 5) % (Maximum + 1);
        }

        public object EditValue { get; set; }
        public EditorProperties Properties { get; } = new EditorProperties();

        protected override void OnVisibleChanged(EventArgs e)
        {
            timer.Enabled = Visible;
            base.OnVisibleChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class ComboBoxEdit : ComboBox
    {
        public ComboBoxEdit()
        {
            // Typing into the box is switched off here, whereas a DevExpress ComboBoxEdit lets the
            // user type text by default.
            DropDownStyle = ComboBoxStyle.DropDownList;
            Properties = new ComboBoxProperties(this);
        }

        public ComboBoxProperties Properties { get; }
    }

    public class CheckEdit : CheckBox
    {
        public CheckEdit()
        {
            Properties = new CheckEditProperties(this);
        }

        public CheckEditProperties Properties { get; }
    }

    /// <summary>A date-time picker whose EditValue may be null (then it shows blank).</summary>
    public abstract class DateTimeEditBase : DateTimePicker
    {
        private readonly string format;
        private bool empty;

        protected DateTimeEditBase(string format, bool upDown)
        {
            this.format = format;
            Format = DateTimePickerFormat.Custom;
            CustomFormat = format;
            ShowUpDown = upDown;
        }

        public EditorProperties Properties { get; } = new EditorProperties();

        public object EditValue
        {
            get { return empty ? null : (object)Value; }
            set
            {
                if (value == null)
                {
                    empty = true;
                    CustomFormat = " ";
                }
                else
                {
                    SetValue(Convert.ToDateTime(value));
                }
            }
        }

        protected void SetValue(DateTime value)
        {
            Value = value;
            empty = false;
            CustomFormat = format;
        }

        protected override void OnValueChanged(EventArgs eventargs)
        {
            empty = false;
            CustomFormat = format;
            base.OnValueChanged(eventargs);
        }
    }

    public class DateEdit : DateTimeEditBase
    {
        public DateEdit()
            : base(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, false)
        {
        }

        public DateTime DateTime
        {
            // When EditValue is null, this returns the last date the picker held, whereas a
            // DevExpress DateEdit gives DateTime.MinValue.
            get { return Value; }
            set { SetValue(value); }
        }
    }

    public class TimeEdit : DateTimeEditBase
    {
        public TimeEdit()
            : base("HH:mm", true)
        {
        }

        public DateTime Time
        {
            get { return Value; }
            set { SetValue(value); }
        }
    }

    /// <summary>A text box with a "..." button on its right that raises ButtonPressed.</summary>
    public class ButtonEdit : Panel
    {
        private readonly TextBox textBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Button button = new Button { Dock = DockStyle.Right, Width = 24, Text = "..." };

        public ButtonEdit()
        {
            Controls.Add(textBox);
            Controls.Add(button);
            // Properties.Buttons starts empty in this stub, so the event carries a null button
            // unless code adds one, whereas a DevExpress ButtonEdit starts with one ellipsis
            // button. The single "..." button is drawn whatever kind the collection holds.
            button.Click += (sender, e) => OnButtonPressed(
                new ButtonPressedEventArgs(Properties.Buttons.Count > 0 ? Properties.Buttons[0] : null));
        }

        public event ButtonPressedEventHandler ButtonPressed;

        public EditorProperties Properties { get; } = new EditorProperties();

        public override string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        protected virtual void OnButtonPressed(ButtonPressedEventArgs e)
        {
            ButtonPressed?.Invoke(this, e);
        }
    }
}
