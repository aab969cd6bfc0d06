/*
 * Supplies fixed window and dialogue titles, an exception-log prefix, and an application folder
 * path made by nesting the screen title under the group title.
 */
using GarviTor.WPF;
using System.IO;

namespace GarviTor.Revo.GardaNia.ImageProcessor
{
    public class ImageProcessorWindowsAppInfo : GarviTorWindowsAppInfo
    {
        public override string ApplicationScreenTitle => "GardaNia Image Processor";
        public override string ApplicationFolderPaths => Path.Combine(GardaNiaInfo.ApplicationGroupTitle, ApplicationScreenTitle);

        public override string ExceptionLogPrefix => "Image Processor";
        public override string DialogueTitle => "GardaNia Image Processor";
    }
}
