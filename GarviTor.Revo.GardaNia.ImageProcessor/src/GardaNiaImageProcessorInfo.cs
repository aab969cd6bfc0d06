/*
 * Supplies one fixed title string through a static property that allocates nothing.
 */
namespace GarviTor.Revo.GardaNia.ImageProcessor
{

    public static class GardaNiaImageProcessorInfo
    {
        public static string ToolTitle { get { return "GardaNia Image Processor"; } }
    }


}
