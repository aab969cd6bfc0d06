namespace GarviTor.WPF.DragDrop
{
    /// <summary>A view model that takes files or folders dropped on its view.</summary>
    public interface IFileDragDropTarget
    {
        void OnFileDrop(object sender, string[] filePaths);
    }
}
