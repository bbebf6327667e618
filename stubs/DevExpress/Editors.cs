// Stand-in for the DevExpress WinForms editors and skins, which are not served here. The editors
// are built on plain Windows Forms controls and keep only the members that DBConvert calls; the
// skin calls are a plain stand-in of the skin renderer and change nothing on screen.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>
    /// DevExpress defines many more kinds, such as Glyph, Plus, Minus and Close. This stub has only
    /// these two.
    /// </summary>
    public enum ButtonPredefines { Ellipsis, Combo }

    public class EditorButton
    {
        public EditorButton() : this(ButtonPredefines.Ellipsis) { }

        public EditorButton(ButtonPredefines kind)
        {
            this.Kind = kind;
        }

        public ButtonPredefines Kind { get; private set; }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button)
        {
            this.Button = button;
        }

        public EditorButton Button { get; private set; }
    }

    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The Properties of an editor. EndInit hands the buttons to the editor that shows them.
    /// </summary>
    public class RepositoryItem : ISupportInitialize
    {
        internal Action Initialized;

        public RepositoryItem()
        {
            this.Buttons = new List<EditorButton>();
        }

        public List<EditorButton> Buttons { get; private set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            if (this.Initialized != null)
                this.Initialized();
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        private readonly TextBox box;

        internal RepositoryItemTextEdit(TextBox box)
        {
            this.box = box;
        }

        public char PasswordChar
        {
            get { return this.box.PasswordChar; }
            set { this.box.PasswordChar = value; }
        }
    }

    public class RepositoryItemComboBox : RepositoryItem
    {
        internal RepositoryItemComboBox(ComboBox owner)
        {
            this.Items = owner.Items;
        }

        public ComboBox.ObjectCollection Items { get; private set; }
    }
}

namespace DevExpress.XtraEditors
{
    public class TextEdit : UserControl
    {
        protected readonly TextBox Box = new TextBox();

        public TextEdit()
        {
            this.Box.Dock = DockStyle.Fill;
            this.Controls.Add(this.Box);
            this.Properties = new RepositoryItemTextEdit(this.Box);
        }

        public RepositoryItemTextEdit Properties { get; private set; }

        public override string Text
        {
            get { return this.Box.Text; }
            set { this.Box.Text = value; }
        }
    }

    /// <summary>
    /// A text field with one button for each EditorButton in Properties.Buttons; a click raises
    /// ButtonClick with that button.
    /// </summary>
    public class ButtonEdit : TextEdit
    {
        public event ButtonPressedEventHandler ButtonClick;

        public ButtonEdit()
        {
            // Buttons are built only when EndInit runs, so buttons added to Properties.Buttons
            // afterwards never appear. DevExpress shows changes to the button collection at once.
            this.Properties.Initialized = this.CreateButtons;
        }

        private void CreateButtons()
        {
            foreach (EditorButton editorButton in this.Properties.Buttons)
            {
                EditorButton pressed = editorButton;
                // Every button shows "..." whatever its Kind. DevExpress draws a glyph by kind,
                // for example a drop-down arrow for Combo.
                Button button = new Button { Text = "...", Dock = DockStyle.Right, Width = 24 };
                button.Click += delegate
                {
                    if (this.ButtonClick != null)
                        this.ButtonClick(this, new ButtonPressedEventArgs(pressed));
                };
                this.Controls.Add(button);
            }
        }
    }

    public class ComboBoxEdit : ComboBox
    {
        public ComboBoxEdit()
        {
            this.DropDownStyle = ComboBoxStyle.DropDownList;
            this.Properties = new RepositoryItemComboBox(this);
        }

        public RepositoryItemComboBox Properties { get; private set; }
    }

    public class SpinEdit : NumericUpDown
    {
        public SpinEdit()
        {
            // The range stops at the int bounds. A DevExpress SpinEdit, with its MinValue and
            // MaxValue both at 0 by default, has no bound.
            this.Minimum = int.MinValue;
            this.Maximum = int.MaxValue;
            this.Properties = new RepositoryItem();
        }

        public RepositoryItem Properties { get; private set; }

        public object EditValue
        {
            get { return this.Value; }
            set { this.Value = Convert.ToDecimal(value); }
        }
    }
}

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public static readonly UserLookAndFeel Default = new UserLookAndFeel();

        public string SkinName { get; private set; }

        public void SetSkinStyle(string skinName)
        {
            this.SkinName = skinName;
        }
    }
}

namespace DevExpress.UserSkins
{
    public static class BonusSkins
    {
        public static void Register()
        {
        }
    }
}

namespace DevExpress.Skins
{
    public static class SkinManager
    {
        public static void EnableFormSkins()
        {
        }
    }
}
