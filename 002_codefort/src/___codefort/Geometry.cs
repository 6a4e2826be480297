/*
 * A plain holder for a name, description, size, offset and opacity, as public fields with no
 * checks, so any value set is kept as it is.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace ___codefort
{
    public sealed class Geometry
    {
        public string Name;
        public string Description;

        public double Width;
        public double Height;
        public double OffsetX;
        public double OffsetY;
        public double Opacity;
    }

}
