namespace Renvetec.Controls
{
    /// <summary>
    /// A window that adds its own entries (such as its device actions) to the context menus its
    /// parts register with it.
    /// </summary>
    public interface IHasContextMenus<T>
    {
        void RegisterContextMenu(T contextMenu);
    }
}
