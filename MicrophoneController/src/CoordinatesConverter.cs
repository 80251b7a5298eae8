/*
 * Converts a Cartesian talker position into spherical angles in degrees, then rounds them to
 * whole-degree azimuth and elevation in a TimedBeamWithPeak. Theta is measured from the +z axis,
 * and phi is moved into the range [0,360).
 */
using MicrophoneController.model;

namespace MicrophoneController
{
    using System;
    using Model;

    public class CoordinatesConverter
    {
        public static (double r, double theta, double phi) CartesianToSpherical(double x, double y, double z)
        {
            // For the origin, r is 0, so z / r and therefore theta are NaN.
            var r = Math.Sqrt(x*x + y*y + z*z);
            var theta = ConvertRadianToDegree(Math.Acos(z / r));
            // Example: (0,1,0) gives atan2 = 90, which the next line turns into 270; (0,-1,0)
            // gives -90, which becomes 90. Seen from +z, phi grows clockwise.
            var phi = ConvertRadianToDegree(Math.Atan2(y, x));
            phi = phi > 0 ? 360 - phi : phi * -1; // Change range for phi from [-180,180] to [0,360)
            return (r, theta, phi);
        }

        protected static double ConvertDegreeToRadian(double degree)
        {
            return degree * Math.PI / 180;
        }

        protected static double ConvertRadianToDegree(double radian)
        {
            return radian * 180 / Math.PI;
        }

        /// <summary>
        /// Azimuth comes from phi and elevation from theta; the distance is dropped and TimeStamp
        /// is left for the caller to set. Example: phi 269.5 becomes 270.
        /// </summary>
        public static TimedBeamWithPeak ConvertShureTalkerPositionToTimedBeam(ShureTalkerPosition talkerPosition)
        {
            var (_, theta, phi) = CartesianToSpherical(talkerPosition.X, talkerPosition.Y, talkerPosition.Z);
            return new TimedBeamWithPeak
            {
                // Rounding away from zero
                Azimuth = (int) Math.Round(phi, MidpointRounding.AwayFromZero),
                Elevation = (int) Math.Round(theta, MidpointRounding.AwayFromZero)
            };
        }
    }
}
