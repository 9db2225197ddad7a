// A small stand-in for ReactiveUI 6.x (view interfaces), written from its callers here. These are
// markers only; nothing in this stand-in activates views.
namespace ReactiveUI
{
    public interface IViewFor
    {
        object ViewModel { get; set; }
    }

    public interface IViewFor<T> : IViewFor where T : class
    {
        new T ViewModel { get; set; }
    }

    public interface IActivatable
    {
    }
}
