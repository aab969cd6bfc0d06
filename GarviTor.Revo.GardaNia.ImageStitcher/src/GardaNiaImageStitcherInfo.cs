/*
 * Supplies a constant tool title through a static read-only property that returns the same literal
 * on every call.
 */
using System;
namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    public static class GardaNiaImageStitcherInfo
    {
        #region Public Properties
        public static string ToolTitle
        { get { return "GardaNia Image Stitcher"; } }
        #endregion Public Properties
    }
}
