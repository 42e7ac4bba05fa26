using System;

namespace WelbeTia.Models
{
    /// <summary>A motion-sensor area as fractions (0..1) of the video frame.</summary>
    public sealed class SensorRoi
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>Builds an area clamped into the frame: origin within 0..1, size not past the right or bottom edge.</summary>
        public static SensorRoi CreateNormalized(double x, double y, double width, double height)
        {
            x = Math.Clamp(x, 0, 1);
            y = Math.Clamp(y, 0, 1);
            return new SensorRoi
            {
                X = x,
                Y = y,
                Width = Math.Clamp(width, 0, 1 - x),
                Height = Math.Clamp(height, 0, 1 - y)
            };
        }
    }
}
