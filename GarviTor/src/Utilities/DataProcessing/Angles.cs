/*
 * Folds an angle difference into ±180 with one 360 shift: 190 becomes -170.
 */
using System;

namespace GarviTor.Utilities.DataProcessing
{
    public static class Angles
    {
        public static double CoerceAngleTo180(double angle)
        {
            return !(Math.Abs(angle) > 180) ? angle : angle - (360 * Math.Sign(angle));
        }
    }
}
