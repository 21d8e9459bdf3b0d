/*
 * Display data for one menu entry: its title text, size and colour, and an icon with its width and
 * height.
 */
using Xamarin.Forms;

namespace norraRix.Personas.Models
{
    public class MenuItem
    {
        public string MenuTitle { get; set; }
        public double MenuTitleSize { get; set; }
        public Color MenuTitleColor { get; set; }
        public ImageSource MenuIcon { get; set; }
        public double MenuIconWidth { get; set; }
        public double MenuIconHeight { get; set; }
    }
}
