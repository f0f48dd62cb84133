using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welberen
{
    // Paints the tray menu light or dark, as Windows paints its own menus.
    internal sealed class MenuTheme : ToolStripProfessionalRenderer
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        private readonly Color highlight;
        private readonly Color line;

        internal MenuTheme(bool dark)
        {
            Back = dark ? Color.FromArgb(43, 43, 43) : Color.FromArgb(249, 249, 249);
            Fore = dark ? Color.FromArgb(255, 255, 255) : Color.FromArgb(26, 26, 26);
            highlight = dark ? Color.FromArgb(65, 65, 65) : Color.FromArgb(229, 229, 229);
            line = dark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(215, 215, 215);
        }

        internal Color Back { get; private set; }

        internal Color Fore { get; private set; }

        // Windows keeps the apps' choice of light or dark here; 0 is dark.  A
        // value that is missing or cannot be read means light, the default.
        internal static bool SystemIsDark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey, false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    return value is int && (int)value == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(Back))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(line))
            {
                Rectangle edge = new Rectangle(Point.Empty, e.ToolStrip.Size);
                edge.Width -= 1;
                edge.Height -= 1;
                e.Graphics.DrawRectangle(pen, edge);
            }
        }

        // Only a command is highlighted: the status lines are not for clicking.
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected && e.Item.Enabled)
            {
                using (SolidBrush brush = new SolidBrush(highlight))
                {
                    e.Graphics.FillRectangle(brush, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
                }
            }
        }

        // Disabled items are the status lines, which are there to be read, so
        // they are drawn in the same colour as the rest.
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, Fore, e.TextFormat);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (Pen pen = new Pen(line))
            {
                int middle = e.Item.Height / 2;
                e.Graphics.DrawLine(pen, 8, middle, e.Item.Width - 8, middle);
            }
        }
    }
}
