/*
 * Exposes two fixed RGB colors as shared, static read-only values.
 */
using System.Drawing;

namespace GalbeNor
{
    internal class Colors
    {
        public static readonly Color accent1 = Color.FromArgb(68, 114, 196);
        public static readonly Color accent3 = Color.FromArgb(165, 165, 165);
    }
}
